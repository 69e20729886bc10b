namespace CalneTo.Protection.Browsers;

/// <summary>What one pass over the browsers did -- numbers to log, whether anything changed, and whether it failed.</summary>
public readonly record struct BrowserPass(int Blocked, int Judged, bool Changed, bool Failed);
