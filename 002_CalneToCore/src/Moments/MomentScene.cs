/*
 * Defines the closed set of scene kinds and maps each one to a MomentKind and to the badge it
 * carries unvoiced.
 */
namespace CalneTo.Core.Moments;

/// <summary>One scene of a moment; the riding badge is what scenes do
/// not voice.</summary>
public abstract record MomentScene
{
    /// <summary>
    /// Rekindled shares MomentKind.Day with Day; the discard arm catches Badge and any other
    /// subtype.
    /// </summary>
    public MomentKind Kind => this switch
    {
        Back => MomentKind.Return,
        Day or Rekindled => MomentKind.Day,
        Stage => MomentKind.Stage,
        Challenge => MomentKind.Challenge,
        _ => MomentKind.Badge
    };

    /// <summary>
    /// Badge and Rekindled scenes carry no rider; a Badge scene's own moment is read through Moment
    /// instead.
    /// </summary>
    public BadgeMoment? Riding => this switch
    {
        Back x => x.Rider,
        Day x => x.Rider,
        Stage x => x.Rider,
        Challenge x => x.Rider,
        _ => null
    };

    public sealed record Back(
        int AwayDays,
        ReturnStreak Streak,
        int? StageDay,
        BadgeMoment? Rider) : MomentScene;

    public sealed record Day(int N, bool Big, BadgeMoment? Rider, int? Since = null) : MomentScene;

    public sealed record Stage(int FromDay, int ToDay, BadgeMoment? Rider) : MomentScene;

    public sealed record Challenge(ChallengeFinish Finish, BadgeMoment? Rider) : MomentScene;

    public sealed record Badge(BadgeMoment Moment) : MomentScene;

    public sealed record Rekindled(long StreakStart) : MomentScene;
}
