/*
 * Turns moment kinds and entries into lower-case enum names and maps five stored names back to
 * kinds.
 */
namespace CalneTo.Core.Moments;

/// <summary>The lower-case names moment kinds and entries are stored under.</summary>
public static class MomentNames
{
    /// <summary>
    /// Lower-cases with the invariant culture, so the stored name never depends on the device's
    /// language.
    /// </summary>
    public static string Name(this MomentKind k) => k.ToString().ToLowerInvariant();

    public static string Name(this MomentEntry e) => e.ToString().ToLowerInvariant();

    /// <summary>The kind a stored name stands for, or <c>null</c> when the name is unknown.</summary>
    public static MomentKind? KindOf(string name)
    {
        // Matching is exact and case-sensitive: "challenge" maps to Challenge, but "Challenge"
        // returns null.
        switch (name)
        {
            case "return":
                return MomentKind.Return;
            case "day":
                return MomentKind.Day;
            case "stage":
                return MomentKind.Stage;
            case "challenge":
                return MomentKind.Challenge;
            case "badge":
                return MomentKind.Badge;
            default:
                return null;
        }
    }
}
