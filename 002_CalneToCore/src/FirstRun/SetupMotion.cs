/*
 * Computes every animated value of the setup card from elapsed milliseconds alone, so any instant
 * can be asked for in any order and the same frame comes back. The timing constants are shared
 * marks that tie the phases together. SealFrame and SparkAt build on the same marks, and SealFrame
 * reuses HopAt. The row, check and passed helpers read those marks too, so moving one constant
 * retimes several phases at once. ClockText formats a running elapsed time as a clock readout.
 */
using System.Globalization;
using CalneTo.Core.Guard;
using CalneTo.Core.Journey;

namespace CalneTo.Core.FirstRun;

/// <summary>
/// The setup card's motion: the sealing shield, the spark, and the passed and check
/// phases, each as a pure function of elapsed milliseconds.
/// </summary>
public static class SetupMotion
{
    public const double ShieldScale = 1.4;

    /// <summary>
    /// Values are milliseconds from the phase start, except HopHeight, which is a vertical
    /// distance; several frames read the same marks, so changing one shifts more than one phase.
    /// </summary>
    public const double FillMs      = 350, Seal = 250, SealMs = 250, Words = 80, Look = 200,
                        Spark = 250, Land = 700, RippleMs = 450, SpecksMs = 320,
                        Hop = 720, HopEnd = 1060, HopHeight = 10, Flare = 780, FlareEnd = 1100,
                        Glow = 700, GlowEnd = 1200, Clock = 820, Tag = 1200, TagEnd = 1500,
                        Next = 1150, Settle = 1900, OnGuardEnd = 2100;

    public const double CheckFirst = 400, CheckLook = 300;
    /// <summary>
    /// RingMs is derived as 220 + 280 = 500 ms and bounds the seal ring in SealFrame.
    /// </summary>
    public const double Push = 200, Ring1 = 220, Ring2 = 320, RingMs = Ring1 + 280;
    public const double Proud = 760, Passed = 800, CheckFound = 700;

    /// <summary>A hop from <paramref name="from"/> to <paramref name="to"/>: a squash before, an arc of height h, a settle after.</summary>
    public static (double Drift, double Scale, double Grow) HopAt(double t, double from, double to, double h)
    {
        // Outside the window from 70 ms before takeoff to 80 ms (Words) after landing, the shield
        // is at rest: no drift and both scales at 1.
        if (t < from - 70 || t > to + Words) return (0, 1, 1);
        if (t < from)
        {
            // Anticipation before takeoff: scale rises by up to 0.06 while grow drops by up to
            // 0.07.
            var p = Time.Hump(Time.Span(t, from - 70, from));
            return (0, 1 + 0.06 * p, 1 - 0.07 * p);
        }
        if (t <= to)
        {
            var s = Time.Span(t, from, to);
            // The drift h·sin(π·s) is 0 at both ends of s in 0..1 and peaks at h halfway; for
            // SealFrame's hop (290 to 710, h 14), the peak of 14 comes at 500 ms.
            return (h * Math.Sin(Math.PI * s), 1 - 0.03 * Time.Hump(s * 2), 1 + 0.04 * Time.Hump(s * 2));
        }
        // Landing: the squash returns with slightly different weights for the 80 ms after
        // touchdown.
        var q = Time.Hump(Time.Span(t, to, to + Words));
        return (0, 1 + 0.05 * q, 1 - 0.06 * q);
    }

    /// <summary>
    /// The sealing shield at this instant; with no time, or a negative one, the resting pose.
    /// </summary>
    public static ShieldFrame SealFrame(double? t)
    {
        // A null or negative time yields this fixed resting frame rather than the start of the
        // timeline.
        if (t is not { } at || at < 0) return new(EmberMood.Happy, EmberPose.Idle, 0, 1, 1, 0, 0, 0, -1, 0, 0, 1);
        var (drift, scale, grow) = HopAt(at, 290, 710, 14);
        // From Seal (250 ms) on, the face turns Proud and the pose Reassure; before that it stays
        // Happy and Idle.
        var sealing = at >= Seal;
        return new(
            sealing ? EmberMood.Proud : EmberMood.Happy,
            sealing ? EmberPose.Reassure : EmberPose.Idle,
            drift, scale, grow, 0, 0,
            Curve.Std[Time.Span(at, Seal, RingMs)],
            Time.Open(Time.Span(at, FillMs, 850)),
            Time.PopAt(at, CheckFirst, 700),
            0, 1);
    }

    /// <summary>The shield shivers on failure.</summary>
    public static double FailShiver(double t) => Time.Wobble(t, 0, RippleMs, 2, HopHeight);

    /// <summary>Result rows rise one after another, in the order they sit on screen.</summary>
    public static (double Opacity, double Dy) RowIn(int i, double t)
    {
        // Row i starts at 150 + 300·i and eases over 400 ms, so row 2 runs from 750 to 1150; the
        // offset is 16·(1 − k), so it is 16 at k = 0 and 0 at k = 1.
        var k = Curve.Decel[Time.Span(t, 150 + 300 * i, 150 + 300 * i + 400)];
        return (k, 16 * (1 - k));
    }

    /// <summary>
    /// One timeline for the whole spark: it gathers in, flares as it lands, and the
    /// rings and the tag follow.
    /// </summary>
    public static SparkFrame SparkAt(double t)
    {
        var gather = Time.Span(t, Spark, Land);
        var done = t >= Land;
        // Before landing, the spark starts up to 150 units off, and the offset shrinks with the
        // square of gather; from Land (700 ms) it is 0.
        var start = done ? 0 : -150 * (1 - gather * gather);
        // The settle swell starts at 1.8 and eases to 1 between 640 ms and Clock (820 ms); it
        // multiplies both flare scales below.
        var swell = 1 + 0.8 * (1 - Curve.Std[Time.Span(t, 250 + 390, Clock)]);
        // flare is 0 before Land; below, it widens x by up to 25% and narrows y by up to 20%.
        var flare = done ? 1 - Curve.Emph[Time.Span(t, Land, 840)] : 0;
        // Moods in order: Happy until 200 ms, Explain until 700, Proud until 1900, then Happy
        // again.
        var mood = t < Look ? EmberMood.Happy : t < Land ? EmberMood.Explain : t < Settle ? EmberMood.Proud : EmberMood.Happy;
        var hop = HopHeight * Time.Hump(Time.Span(t, Hop, HopEnd));

        return new(mood, (1 - Curve.Emph[Time.Span(t, 0, CheckLook)]) * HopHeight - hop,
            Curve.Emph[Time.Span(t, 0, Ring1)], start, -200 * (1 - Curve.Emph[gather]),
            swell * (1 + 0.25 * flare), swell * (1 - 0.2 * flare),
            Time.Span(t, Spark, Spark + 80) * (1 - Time.Span(t, Proud, Proud + 140)),
            0.6 * Time.Span(t, FillMs, FillMs + 140) * (1 - Time.Span(t, 640, 740)),
            Time.PopAt(t, Flare, FlareEnd), Time.Open(Time.Span(t, Land, Next)),
            Time.Open(Time.Span(t, Land, 1020)), Curve.Emph[Time.Span(t, Land, GlowEnd)],
            Time.PopAt(t, Tag, TagEnd), Curve.Emph[Time.Span(t, Tag, 1400)]);
    }

    /// <summary>
    /// part is clamped to 0..3: part 0 rises at 80 ms, parts 1 and 2 both at 820, and 3 or more at
    /// 1150; a negative part counts as 0.
    /// </summary>
    public static double GuardRise(int part, double t) => Time.Rise(t, Math.Clamp(part, 0, 3) switch { 0 => Words, 1 => Clock, 2 => Clock, _ => Next });

    public static PassedFrame PassedAt(double t)
    {
        // The face switches from Relieved to Triumphant, and the pose from Explain to Idle, at
        // Proud (760 ms).
        var arrived = t >= Proud;
        var settled = Curve.Emph[Time.Span(t, Clock, HopEnd)];
        return new(
            arrived ? EmberMood.Triumphant : EmberMood.Relieved,
            arrived ? EmberPose.Idle : EmberPose.Explain,
            6 * Curve.Emph[Time.Span(t, Push, 280)] - 6 * Curve.Std[Time.Span(t, 280, 480)],
            (1 - Curve.Emph[Time.Span(t, 0, CheckLook)]) * 14,
            Curve.Emph[Time.Span(t, 0, Ring1)],
            Time.Open(Time.Span(t, Ring1, Hop)), Time.Open(Time.Span(t, Ring2, Clock)),
            Time.PopAt(t, Passed, FlareEnd),
            settled, (1 - settled) * -6);
    }

    /// <summary>Verdicts rise in list order.</summary>
    public static double PassedItem(int i, double t) => Time.Rise(t, Math.Clamp(i, 0, 3) switch { 0 => 100, 1 => 160, 2 => CheckLook, _ => CheckFirst });

    /// <summary>The shield while the check runs, and once it has found its result.</summary>
    public static ShieldFrame CheckAt(double t)
    {
        // Until CheckFound (700 ms) the shield is Thinking with the Inspect pose, then Pleased and
        // Idle; the wobble also starts at that mark.
        var arrived = t >= CheckFound;
        return new(
            arrived ? EmberMood.Pleased : EmberMood.Thinking,
            arrived ? EmberPose.Idle : EmberPose.Inspect,
            (Curve.Emph[Time.Span(t, 60, 360)] - 1) * HopHeight,
            1, 1, Time.Wobble(t, CheckFound, RippleMs, 2, HopHeight), 1, 1, -1, 1,
            Time.PopAt(t, Proud, HopEnd),
            Curve.Emph[Time.Span(t, 60, 240)]);
    }

    /// <summary>The first check item rises at 420ms, the others a beat later.</summary>
    public static double CheckItem(int i, double t) => Time.Rise(t, i == 0 ? 420 : 500);

    /// <summary>Elapsed milliseconds as hours, minutes and seconds, never below zero.</summary>
    public static string ClockText(double elapsed)
    {
        // Negative input clamps to zero seconds, and hours are not wrapped: 3,725,400 ms reads
        // 01:02:05, and 100 hours reads 100:00:00. The invariant culture keeps the digits the same
        // in every locale.
        var seconds = Math.Max((long)(elapsed / 1000), 0L);
        return string.Create(CultureInfo.InvariantCulture, $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}");
    }
}
