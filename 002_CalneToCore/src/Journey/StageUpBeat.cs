/*
 * Picks the Runner's face and flags for a moment of the climb, using the same beat boundaries as
 * StageUpMotion.Move at 350, 650, 1150 and 1550 ms.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey;

/// <summary>
/// What the beat says and what the Runner wears for it, at a moment of the climb.
///
/// The beat reads as a story. Happy as it gathers, surprised at the lift, determined as it runs
/// forward, excited through the two bursts, joy as it arrives and lands, then resting once the
/// climb ends — the face matching the body's state.
/// </summary>
public sealed record StageUpBeat(StageUpBeat.Face Look, bool Cheering, bool Grown, bool Resting)
{
    // Faces that exist in the composited runner, named by what they show
    public enum Face { Happy, Surprised, Determined, Excited, Joy }

    /// <summary>
    /// Arms are tested top down, so each covers the range from the previous bound. Cheering and
    /// Grown switch on at 1150 ms, and from 2600 ms the result equals Still.
    /// </summary>
    public static StageUpBeat At(double t) => t switch
    {
        < 350 => new StageUpBeat(Face.Happy, false, false, false),
        < 650 => new StageUpBeat(Face.Surprised, false, false, false),
        < 1150 => new StageUpBeat(Face.Determined, false, false, false),
        < 1550 => new StageUpBeat(Face.Excited, true, true, false),
        < 2600 => new StageUpBeat(Face.Joy, true, true, false),
        _ => new StageUpBeat(Face.Joy, false, true, true),
    };

    // Between the beats: still standing the way the run left it
    public static readonly StageUpBeat Still = new(Face.Joy, false, true, true);
}
