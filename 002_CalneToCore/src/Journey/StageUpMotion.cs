/*
 * Computes the Runner's transform for each frame of the climb from elapsed time alone, so calls
 * can come in any order and can repeat. Move splits time into five beats, each built from Keys
 * cosine key-frames, parabolic arcs or OutCurve easing, and returns Rest from 1800 ms onward.
 * Burst, Jolt, Arrive, Slam and BounceUp each give a separate time-based value for other parts of
 * the climb.
 */
using System;
using CalneTo.Core.FirstRun;

namespace CalneTo.Core.Journey;

/// <summary>
/// The scale, offset, sway and fade of the Runner as it climbs the stage for the stop. Times are
/// in milliseconds within the 2600 ms of the climb.
///
/// The run is broken into beats and each beat is its own curve, so the motion changes character
/// between the crouch, the run in, the settle and the wait instead of having one shape applied
/// throughout. Because every curve here is derived from time, the run is always complete: stopping
/// the animation at any point would still hand over a Runner that is correctly on the stage.
/// </summary>
public static class StageUpMotion
{
    /// <summary>
    /// Shared easing used by the crouch, the run and Arrive.
    /// </summary>
    public static readonly Ease OutCurve = new(0.2, 0.8, 0.3, 1.0);

    // How far the Runner drops into the crouch before leaping, as a fraction of its height.
    public const double Crouch = 0.84;

    /// <summary>The whole body's motion over the climb.</summary>
    public static StageUpMove Move(double t)
    {
        // The scale pops from 0.40 past 1.10 and settles at 1.0. Dy eases from 22 to 0 over the
        // beat, and Alpha fades in over the first 120 ms, so t=60 gives 0.5.
        if (t < 350)                    // crouch : it gathers, and leans into the run
        {
            double k = Keys(t, (0, 0.40), (200, 1.10), (280, 0.96), (350, 1.0));
            return new StageUpMove(k, k, 0, 22 * (1 - OutCurve.At(Clamp(t / 350))), 0, Clamp(t / 120));
        }

        if (t < 650)                    // the lift : it springs and stretches with the step
        {
            // b runs from 0 to 1 over 220 ms and holds at 1 from 570 ms. So arc = 4b(1−b) peaks at
            // 1 at 460 ms and is back to 0 for the last 80 ms of the beat.
            double b = Clamp((t - 350) / 220);
            double arc = 4 * b * (1 - b);

            return new StageUpMove(1 - 0.02 * arc, 1 + 0.03 * arc, 0, -10 * arc, 0, 1);
        }

        if (t < 1150)                   // the run : squash and stretch and lean, travelling
        {
            // u eases to 1 within 260 ms. At u=1 the scale is (1.10, Crouch), which matches the
            // first keys of the next beat, so there is no jump at 1150 ms.
            var u = OutCurve.At(Clamp((t - 650) / 260));
            // ride stays below 1 only because t < 1150. The sway amplitude grows from 0.4 to 2.6
            // and the rotation from 0 to 1.8.
            double ride = (t - 650) / 500;  // travel ramps up as the run takes hold

            return new StageUpMove(
                1 + 0.10 * u,
                1 - (1 - Crouch) * u,
                Math.Sin(t * 0.11) * (0.4 + 2.2 * ride),
                0,
                Math.Sin(t * 0.13) * 1.8 * ride,
                1);
        }

        if (t < 1550)                   // the two bursts : the stride drops to its lowest note,
        {                               // then recovers for the finish
            // dip runs from 0 to 1 over 400 ms. −256·dip·(1−dip) reaches −64 at 1350 ms (dip 0.5)
            // and returns to 0 at 1550 ms.
            double dip = (t - 1150) / 400;
            double x = Keys(t,
                (1150, 1.10), (1230, 0.86), (1370, 1.0), (1490, 0.97), (1550, 0.97));
            double y = Keys(t,
                (1150, Crouch), (1230, 1.20), (1370, 1.0), (1490, 1.05), (1550, 1.05));

            return new StageUpMove(x, y, 0, -256 * dip * (1 - dip), 0, 1);
        }

        if (t < 1800)                   // arrives : the landing swells past its size
        {                               // then settles
            // The landing widens to 1.14 and flattens to 0.86, overshoots, and ends exactly at (1,
            // 1) at 1800 ms, matching Rest.
            double x = Keys(t,
                (1550, 1.14), (1650, 0.97), (1730, 1.01), (1800, 1.0));
            double y = Keys(t,
                (1550, 0.86), (1650, 1.05), (1730, 0.99), (1800, 1.0));

            return new StageUpMove(x, y, 0, 0, 0, 1);
        }

        // Covers every t from 1800 ms, including times past 2600 ms.
        return StageUpMove.Rest;        // rests the way the run left it
    }

    /// <summary>
    /// The Runner's scale and offset during the two bursts, settling back to full size and no
    /// offset by 1580 ms.
    /// </summary>
    public static (double X, double Y) Burst(double t) => t < 1150
        ? (1, 0)
        : (Keys(t,
            (1150, 0.90), (1300, 1.12), (1410, 0.96), (1500, 1.03), (1580, 1.0)),
           Keys(t,
            (1150, -5), (1300, 4), (1410, -2.5), (1500, 1.2), (1580, 0)));

    /// <summary>
    /// The small vertical jolt of the foot planting at 1150 ms, dying away over 260 ms.
    /// </summary>
    public static double Jolt(double t)
    {
        // lp covers the 260 ms window. sin(6π·lp) makes three full oscillations whose 5 px
        // amplitude shrinks linearly to zero, and outside the window the result is 0.
        var lp = (t - 1150) / 260;
        return lp is >= 0 and <= 1 ? Math.Sin(lp * 6 * Math.PI) * 5 * (1 - lp) : 0;
    }

    /// <summary>
    /// How far into the arrival the Runner has travelled, 0 at it entering out in the distance and
    /// 1 now it is planting in the room.
    /// </summary>
    public static double Arrive(double t, double at) => OutCurve.At(Clamp((t - at) / 300));

    /// <summary>The Runner's scale and height at the landing, past 1700 ms.</summary>
    public static (double Scale, double J) Slam(double t)
    {
        // Before 1700 ms Keys holds the scale at 2.0 and j is 0. The scale shrinks to 0.94,
        // rebounds to 1.04 and rests at 1.0 at 2040 ms, while j ramps to 1 over 90 ms.
        var lt = t - 1700;
        var scale = Keys(lt, (0, 2.0), (160, 0.94), (260, 1.04), (340, 1.0));
        var j = Clamp(lt / 90);

        return (scale, j);
    }

    /// <summary>
    /// The bounce of the small beat past 2300 ms: down from 80 px, a little past the floor and
    /// back, with its squash.
    /// </summary>
    public static (double Rise, double Squash, double J) BounceUp(double t)
    {
        // Before 2300 ms Rise is 80 and J is 0. Rise falls to −8 at 2520 ms and reaches 0 at 2620
        // ms, while Squash goes 0.9, 1.02, 1.
        var lt = t - 2300;
        var s = Keys(lt, (0, 80), (220, -8), (320, 0));
        var q = Keys(lt, (0, 0.9), (220, 1.02), (320, 1));
        var j = Clamp(lt / 100);

        return (s, q, j);
    }

    // Shared key-frame interpolation curve (0.5 − 0.5·cos)
    public static double Keys(double t, params (double T, double V)[] k)
    {
        // Keys must be in ascending time order. An empty list gives 0, and a time before the first
        // key or after the last holds that key's value.
        if (k.Length == 0) return 0;

        if (t <= k[0].T) return k[0].V;

        for (var i = 1; i < k.Length; i++)
        {
            // The first key at or after t brackets t together with the key before it.
            if (t > k[i].T) continue;

            var (pt, pv) = k[i - 1];
            var (ct, cv) = k[i];
            // Two keys with equal times give f = 1 instead of a division by zero, so the value
            // steps straight to the later key.
            var f = ct > pt ? (t - pt) / (ct - pt) : 1.0;

            // The cosine blend has zero slope at each key. For keys (0, 0) and (200, 10), t=100
            // gives 5 and t=50 gives about 1.46.
            return pv + (cv - pv) * (0.5 - 0.5 * Math.Cos(Math.PI * f));
        }

        return k[^1].V;
    }

    /// <summary>
    /// Clamping holds each ramp at 0 before it starts and at 1 after it ends.
    /// </summary>
    static double Clamp(double v) => Math.Clamp(v, 0, 1);
}
