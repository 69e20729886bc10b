/*
 * An abstract base record holds the Challenge, and each nested sealed record is one state that
 * passes its C argument to that base, so Id and IsFinished work on any card without knowing its
 * state. Callers tell states apart by matching on the nested type. IsFinished is such a match: it
 * is true for the three terminal types and false for Active, Upcoming and Open. As records, two
 * cards are equal only when they are the same nested type with equal values, Challenge included.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Challenges;

/// <summary>
/// One row in the Challenges list. Each nested record is one state a
/// challenge can be in, carrying the values that state renders.
/// </summary>
public abstract record ChallengeCard(Challenge Challenge)
{
    /// <summary>
    /// Read from the wrapped Challenge, so cards for the same challenge report the same Id whatever
    /// state they are in.
    /// </summary>
    public string Id => Challenge.Id;

    /// <summary>
    /// True once the run has resolved to a terminal state
    /// (<see cref="Held"/>, <see cref="Best"/> or <see cref="Ended"/>).
    /// </summary>
    public bool IsFinished => this is Held or Best or Ended;

    /// <summary>
    /// Active run, with its current day, its length, the people and you
    /// panes, and the days on which each month starts.
    /// </summary>
    public sealed record Active(
        Challenge C,
        int Day,
        int Days,
        int Left,
        Run Run,
        ChallengePeople People,
        ChallengeYou You,
        IReadOnlyList<int> MonthStarts) : ChallengeCard(C);

    /// <summary>
    /// Invited but not yet started. <see cref="InDays"/> is the number of
    /// days until it starts.
    /// </summary>
    public sealed record Upcoming(
        Challenge C,
        int Days,
        int InDays,
        long LastDay) : ChallengeCard(C);

    /// <summary>
    /// Open-join challenge with no run yet. <see cref="Day"/> is rendered
    /// once <see cref="Started"/> is true.
    /// </summary>
    public sealed record Open(
        Challenge C,
        int Days,
        bool Started,
        int Day) : ChallengeCard(C);

    /// <summary>
    /// Haltday consumed. Terminal.
    /// </summary>
    public sealed record Held(Challenge C, int Days) : ChallengeCard(C);

    /// <summary>
    /// Completed with a medal. Terminal.
    /// <see cref="BestRun"/> is the personal best for this challenge.
    /// </summary>
    public sealed record Best(Challenge C, int Days, int BestRun) : ChallengeCard(C);

    /// <summary>
    /// Finished without a medal. Terminal.
    /// </summary>
    public sealed record Ended(
        Challenge C,
        int OnDay,
        int RunDays) : ChallengeCard(C);
}
