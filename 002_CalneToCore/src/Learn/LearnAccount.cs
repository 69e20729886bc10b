namespace CalneTo.Core.Learn;

/// <summary>
/// Who is signed in on this device.
/// </summary>
public sealed record LearnAccount(string Id, bool Guest);
