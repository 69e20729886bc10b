/*
 * Records describing a streak history and, through the nested cases of two abstract bases, a
 * person's challenge state and the count of participants.
 */
namespace CalneTo.Core.Challenges;

public sealed record Run(IReadOnlyList<(int Start, int End)> Clean, IReadOnlySet<int> Slips, int? Current, int Best,
    bool HeldEveryDay)
{
    /// <summary>
    /// Empty history with no current run.
    /// </summary>
    public static readonly Run None = new([], new HashSet<int>(), null, 0, false);
    /// <summary>
    /// Ranges include both ends, so (3, 5) adds 3 days; an empty list gives 0.
    /// </summary>
    public int CleanDays => Clean.Sum(r => r.End - r.Start + 1);
}

public abstract record ChallengeYou
{
    public sealed record Standing(int? Rank, bool Shared) : ChallengeYou;
    public sealed record Seed(int Day, int? Rank) : ChallengeYou;
    public sealed record Off : ChallengeYou;
}

public abstract record ChallengePeople
{
    public sealed record Standing(int Count, int? Of) : ChallengePeople;
    public sealed record Total(int Count) : ChallengePeople;
    public sealed record Unknown : ChallengePeople;
}
