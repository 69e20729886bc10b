/*
 * Turns one narrated beat's timing into pointer progress. Played maps a clock time to a 0..1
 * fraction: for example, with Start 1000, End 2000, Skip 500 and now 1500, it gives (1500 - 1000 +
 * 500) / 2000 = 0.5. Full, or an End of zero or less, pins progress at 1, and in that case FullAt
 * is null. Nudge is a separate, stateless overshoot curve that depends only on elapsed ms and the
 * two shared constants.
 */
namespace CalneTo.Core.FirstRun;

using CalneTo.Core.Journey;

/// <summary>
/// How far the shield's own voice has carried, in milliseconds of the script's timeline.
/// <para>
/// The tour used to keep its own second copy of the schedule, and what ended each
/// passage lived inside that copy — only the words could be cut short, never the
/// pointing. <see cref="Start"/> and <see cref="End"/> are the first copy's own
/// times, so the cut is made against the same clock the words are announced from
/// rather than against a reconstruction of it.
/// </para>
/// </summary>
/// <remarks>
/// <see cref="Skip"/> is the ms not being said: <c>Said</c>'s <c>t</c> for a beat
/// reads where its <i>earliest</i> passage began, so a target narrated again after a
/// schedule pause has started speaking later than <paramref name="Start"/>; without
/// this the whole schedule drifts later at every such beat and the indicator
/// outruns the voice — see <see cref="Played"/>.
/// </remarks>
/// <param name="Start">The beat's <c>t</c> in ms — when the indicator begins travelling.</param>
/// <param name="End">The beat's <c>hold</c> ms — when it arrives.</param>
/// <param name="Skip">Ms of the beat not said — see Remarks.</param>
/// <param name="Full">Uncued — <see cref="Start"/> is a proceed token, not a moment.</param>
public readonly record struct BeatPlayback(double Start, double End, double Skip = 0, bool Full = false)
{
    /// <summary>The announcement already ran — the parked second copy, and what the progressions test against.</summary>
    public static readonly BeatPlayback Done = new(double.MinValue, 0, 0, true);

    /// <summary>
    /// Where the indicator is — 0.0 at its start, 1.0 once nothing more is pointed at.
    /// Everything played for the audio is accounted for within <see cref="End"/>;
    /// everything played only for the listener sits out past it, and the indicator
    /// waits there rather than anticipating it (<see cref="Nudge"/>).
    /// </summary>
    public double Played(double now) => Full || End <= 0 ? 1 : Math.Clamp((now - Start + Skip) / End, 0, 1);

    /// <summary>When the beat is <i>fully</i> told — a proceed token past its hold on the
    /// voice's own clock, ungated.</summary>
    public double? FullAt => Full || End <= 0 ? null : End - Skip;

    /// <summary>
    /// How far the indicator points past the announced frontier, in ellipse-diameters.
    /// Zero while the words run, and back to zero by <see cref="End"/>: the tail is for
    /// the beat's own completion frame, and may never reach the next beat.
    /// </summary>
    public static double Nudge(double ms)
    {
        // Scales elapsed ms to a 0..1 span over NudgeMs, so 250 ms gives u = 0.25.
        var u = ms / NudgeMs;
        // The sine completes two periods across the span, and Math.Max keeps only its positive
        // lobes, at u in (0, 0.25) and (0.5, 0.75). The factor (1 - u) then damps them. For
        // example, u = 0.125 gives 7 * 1 * 0.875 = 6.125, u = 0.625 gives 7 * 0.375 = 2.625, and u
        // = 0.375 gives 0.
        return u is <= 0 or >= 1 ? 0 : NudgeSize * Math.Max(0, Math.Sin(2 * Math.PI * u / 0.5)) * (1 - u);
    }

    /// <summary>The one shared duration of every cue's nudge.</summary>
    public const double NudgeMs = 1000;

    /// <summary>
    /// This is a multiplier rather than the reached peak, because the (1 - u) damping keeps every
    /// output below 7.
    /// </summary>
    public const double NudgeSize = 7;
}
