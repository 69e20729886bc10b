/*
 * A scan outcome: either a match with no line, or a mismatch carrying the one line to show.
 */
namespace CalneTo.Core.Protect;

/// <summary>
/// What the camera saw: whether it is the line printed, or the one thing
/// that makes it wrong, worded by what it is in.
/// </summary>
public readonly record struct ScanVerdict(bool Match, string? Line)
{
    public static ScanVerdict Matches => new(true, null);
    public static ScanVerdict Wrong(string line) => new(false, line);
}
