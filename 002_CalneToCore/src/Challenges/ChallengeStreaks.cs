/*
 * Holds the player's streak spans and protection switch, with None as the empty set.
 */
using CalneTo.Core.Kip;

namespace CalneTo.Core.Challenges;

// The player's recorded streaks, and whether protection is on.
public sealed record ChallengeStreaks(IReadOnlyList<Span> Spans, bool ProtectionOn)
{
    public static readonly ChallengeStreaks None = new([], false);
}
