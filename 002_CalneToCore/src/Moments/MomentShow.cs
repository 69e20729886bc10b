/*
 * Collects one open's scenes and derives from them alone the badges, challenge keys and rekindle
 * keys to record once played.
 */
namespace CalneTo.Core.Moments;

using System.Collections.Generic;
using System.Linq;

/// <summary>The voiced show for one open: its scenes plus the
/// after-state the hosts hand back to
/// <see cref="MomentsPlanner.MarkPlayed"/>.</summary>
public sealed record MomentShow(
    IReadOnlyList<MomentScene> Scenes,
    bool Holdout,
    int Deferred)
{
    /// <summary>
    /// A Badge scene gives its own moment and any other scene gives its rider; OfType drops null
    /// riders, so Rekindled scenes add nothing.
    /// </summary>
    public IReadOnlyList<BadgeMoment> Badges =>
        [.. Scenes.Select(s => s is MomentScene.Badge b ? b.Moment : s.Riding)
            .OfType<BadgeMoment>()];

    public IReadOnlyList<string> ChallengeKeys =>
        [.. Scenes.OfType<MomentScene.Challenge>().Select(c => c.Finish.Key)];

    public IReadOnlyList<string> RekindleKeys =>
        [.. Scenes.OfType<MomentScene.Rekindled>()
            .Select(r => MomentsPlanner.RekindleKey(r.StreakStart))];
}
