namespace CalneTo.Core.FirstRun;

using CalneTo.Core.Journey;

/// <summary>
/// Every figure the brand mark is drawn from, at one instant: the pose (step 00) and the
/// expression (step 01). The mark redraws exactly that — nothing the engine does not
/// compute; <see cref="ShieldEngine.Mark(CalneTo.Core.Journey.EmberMood)"/> pins one at rest.
/// <para>
/// Every figure defaults to the mark's <i>restored</i> state rather than zero, so the
/// axes that do not animate leave the mark's note hanging the way it is drawn, and an
/// instant with no cue scheduled lands exactly on it.
/// </para>
/// </summary>
public record struct ShieldFrame(
    EmberMood Face,
    EmberPose Gesture = EmberPose.Idle,
    double Hop = 0,
    double SquashX = 1,
    double SquashY = 1,
    double Shake = 0,
    double Fill = 0,
    double Solid = 0,
    double Shine = -1,
    double Seal = 0,
    double Badge = 0,
    double KipAlpha = 1);
