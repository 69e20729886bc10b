namespace CalneTo.Core.Challenges;

/// <summary>
/// What it comes to, to a player's face: the place they are in and how big
/// the thing is, in numbers.
///
/// Rank and SharedWith are null when that could not be known. HeldEveryDay
/// and People are null when they are not known either.
/// </summary>
public sealed record ChallengeResult(
    int Best,
    int Clean,
    int? Rank,
    int? SharedWith,
    int? HeldEveryDay,
    int? People);
