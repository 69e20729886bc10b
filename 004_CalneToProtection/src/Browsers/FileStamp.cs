namespace CalneTo.Protection.Browsers;

/// <summary>What a file looked like the last time it was read: when it was written and how long it was.</summary>
public readonly record struct FileStamp(DateTime Written, long Length);
