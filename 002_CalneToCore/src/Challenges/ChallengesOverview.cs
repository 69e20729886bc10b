/*
 * Shapes the challenge lists: one compact row per challenge, the four lists together with the
 * member's sign-in state, and a merged view that drops repeats.
 */
namespace CalneTo.Core.Challenges;

/// <summary>One challenge as the list compares them: enough to sort and to read, no more.</summary>
public sealed record PublicChallenge(
    string Id,
    string Title,
    string CreatorName,
    string StartTime,
    string EndTime,
    int Joined,
    int? Standing,
    bool Official,
    bool Cancelled,
    IReadOnlyList<string> Faces,
    string? CancelledAt,
    string? UserStatus,
    int? YourRank,
    int? RankSharedWith);

/// <summary>The challenge lists side by side, with the member's own beside them.</summary>
public sealed record ChallengesOverview(
    IReadOnlyList<PublicChallenge> Active,
    IReadOnlyList<PublicChallenge> Upcoming,
    IReadOnlyList<PublicChallenge> Recent,
    IReadOnlyList<PublicChallenge> Yours,
    bool? Authenticated)
{
    /// <summary>
    /// Starting value, with every list empty and Authenticated unknown.
    /// </summary>
    public static readonly ChallengesOverview Empty = new([], [], [], [], null);

    /// <summary>Yours first then every list, each challenge once by id.</summary>
    public IEnumerable<PublicChallenge> All()
    {
        var seen = new HashSet<string>();
        // seen.Add returns false for an id already taken, so the earliest list wins. A challenge
        // in both Yours and Active appears once, as its Yours row.
        return Yours.Concat(Active).Concat(Upcoming).Concat(Recent).Where(r => seen.Add(r.Id)).ToList();
    }
}
