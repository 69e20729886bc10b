/*
 * Pure functions that map animation progress to scale, angle or opacity, plus the pot sheet's
 * millisecond timeline. EaseOut and Smooth clamp their input first, Pop and Stamp chain them
 * across sub-phases, and Roll inverts a cubic Bézier by bisection. None of them holds state, so a
 * view can call them once per frame in any order.
 */
namespace CalneTo.Core.Garden;

/// <summary>
///  The easings the garden's ceremony curves run on.
/// </summary>
public static class GardenMotion
{
    /// <summary>
    ///  Clamp a progress value to the unit range - the low guard the effect
    ///  functions all start with, lifted out so the views apply the same one.
    /// </summary>
    public static double Clamp(double x) => Math.Clamp(x, 0, 1);

    /// <summary>
    ///  Cubic ease-out over a clamped unit: 1 - (1 - x)^3.
    /// </summary>
    public static double EaseOut(double x)
    {
        // q is the distance left to the end, so the curve rises fast at first and flattens as x
        // nears 1.
        var q = 1 - Clamp(x);
        return 1 - q * q * q;
    }

    /// <summary>
    ///  smoothstep over a clamped unit: x^2 * (3 - 2x).
    /// </summary>
    public static double Smooth(double x)
    {
        // Smoothstep has zero slope at both ends, so motion eases in and out; 0.5 maps to 0.5.
        var q = Clamp(x);
        return q * q * (3 - 2 * q);
    }

    /// <summary>
    ///  The pot's ceremony pop scale: 0.6 up to full then past it and back to full,
    ///  over the pop phase q.
    /// </summary>
    public static double Pop(double q) => q < 0.4
        ? 0.6 + 0.62 * EaseOut(q / 0.4)
        : 1.22 - 0.22 * Smooth((q - 0.4) / 0.6);

    /// <summary>
    ///  The completion stamp: scale from 1.9 back to 1, a -12 deg settle, an opacity
    ///  fade - each a function of the stamp's progress p.
    /// </summary>
    public static (double Scale, double Rd, double Opacity) Stamp(double p) => (
        p < 0.6 ? 1.9 - 0.98 * (p / 0.6) : 0.92 + 0.08 * ((p - 0.6) / 0.4),
        -12 * (1 - p),
        Clamp(p / 0.3));

    /// <summary>
    ///  The dice-roll tumble's position: the CSS cubic-bezier (.4,.2,.2,1) evaluated
    ///  at time t.
    /// </summary>
    public static double Roll(double t)
    {
        // CSS cubic-bezier(.4,.2,.2,1): solve the time axis for x = t, evaluate the progress axis.
        static double Bez(double u, double p1, double p2) =>
            3 * (1 - u) * (1 - u) * u * p1 + 3 * (1 - u) * u * u * p2 + u * u * u;

        // Out-of-range times are clamped first, so the search always stays inside the unit
        // interval.
        t = Clamp(t);
        // lo and hi bracket the curve parameter; u starts at t as a first guess, and later guesses
        // are midpoints.
        double lo = 0, hi = 1, u = t;
        // After 24 halvings the bracket is about 6e-8 wide, well under the 1e-6 tolerance, so the
        // loop ends close to the target either way.
        for (var i = 0; i < 24; i++)
        {
            var x = Bez(u, 0.4, 0.2);
            if (Math.Abs(x - t) < 1e-6)
            {
                break;
            }
            // When the time axis is still short of t, the answer lies at a larger u, so the lower
            // bound moves up.
            if (x < t)
            {
                lo = u;
            }
            else
            {
                hi = u;
            }
            u = (lo + hi) / 2;
        }
        return Bez(u, 0, 1);
    }
}

/// <summary>
///  The pot sheet's timing constants, in milliseconds.
/// </summary>
public static class PotSheetTimes
{
    public const double GrowAt = 180;
    public const double GrowMs = 660;
    public const double PopAt = 543;
    public const double RingMs = 640;
    public const double BurstMs = 1100;
    /// <summary>
    /// Timeline dot i reaches full scale at LineAt + StepMs * i; for example, dot 2 lands at 820 +
    /// 240 = 1060 ms.
    /// </summary>
    public const double LineAt = 820;
    public const double StepMs = 120;
    public const double MarkMs = 380;
    public const double FactGap = 70;
    public const double FactMs = 380;
    public const double SwayUntil = 14000;
    public const double Settled = 1000000;

    /// <summary>
    ///  A timeline dot's full-scale moment.
    /// </summary>
    public static double LitAt(int i) => LineAt + StepMs * i;
}
