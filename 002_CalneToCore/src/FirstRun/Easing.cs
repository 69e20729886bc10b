/*
 * Supplies the shared motion primitives. Ease evaluates a cubic Bezier timing curve, Curve names
 * the ones in use, and Time turns a clock value into a 0..1 progress for the curves to shape.
 * PopKeys and HopKeys map milliseconds to one-shot keyframed values. Bob and Sparkle repeat
 * endlessly through a floor modulo, so negative times stay in phase.
 */
namespace CalneTo.Core.FirstRun;

/// <summary>A cubic Bezier timing curve: y for x in 0..1, found by Newton steps with a bisection fallback. 0 at 0, 1 at 1; y may overshoot in between.</summary>
public readonly record struct Ease(double X1, double Y1, double X2, double Y2)
{
    public double At(double x)
    {
        // Bez is the Bezier polynomial with end points 0 and 1 and inner control values i and k;
        // Slope is its derivative in t.
        static double Bez(double t, double i, double k)
        {
            var u = 1 - t;
            return 3 * u * u * t * i + 3 * u * t * t * k + t * t * t;
        }

        static double Slope(double t, double m, double n)
        {
            var u = 1 - t;
            return 3 * u * u * m + 6 * u * t * (n - m) + 3 * t * t * (1 - n);
        }

        if (x <= 0)
            return 0;
        if (x >= 1)
            return 1;

        // Newton's method solves Bez(u, X1, X2) = x for the curve parameter, starting at u = x,
        // for up to 8 passes. A flat slope or no convergence drops through to bisection.
        var u = x;
        for (var pass = 0; pass < 8; pass++)
        {
            var miss = Bez(u, X1, X2) - x;
            if (Math.Abs(miss) < 1e-6)
                return Bez(u, Y1, Y2);
            var slope = Slope(u, X1, X2);
            if (Math.Abs(slope) < 1e-6)
                break;
            u -= miss / slope;
        }

        // Bisection keeps the root between lo and hi for up to 40 halvings, stopping within 1e-7;
        // y is read at the parameter found.
        var lo = 0.0;
        var hi = 1.0;
        u = x;
        for (var pass = 0; pass < 40; pass++)
        {
            var at = Bez(u, X1, X2);
            if (Math.Abs(at - x) < 1e-7)
                break;
            if (at < x) lo = u;
            else hi = u;
            u = (lo + hi) / 2;
        }

        return Bez(u, Y1, Y2);
    }

    public double this[double x] => At(x);
}

/// <summary>The named timing curves the motion design uses.</summary>
public static class Curve
{
    /// <summary>Reveals - most new things appear this way.</summary>
    public static readonly Ease Emph = new(0.2, 0, 0, 1);

    /// <summary>Things that simply happen.</summary>
    public static readonly Ease Std = new(0.4, 0, 0.2, 1);

    /// <summary>The pop - overshoots before settling.</summary>
    public static readonly Ease Pop = new(0.34, 1.56, 0.64, 1);

    /// <summary>Swift start, long settle.</summary>
    public static readonly Ease Decel = new(0.05, 0.7, 0.1, 1);

    /// <summary>Symmetric ease in and out.</summary>
    public static readonly Ease InOut = new(0.42, 0, 0.58, 1);

    /// <summary>Leaving - accelerating away.</summary>
    public static readonly Ease Exit = new(0.3, 0, 0.8, 0.15);

    /// <summary>Ease out only.</summary>
    public static readonly Ease Out = new(0, 0, 0.58, 1);
}

public static class Time
{
    /// <summary>
    /// Progress of t through from..to, clamped to 0..1: Span(300, 60, 540) is 0.5. An empty or
    /// reversed span acts as a step, 1 from to onward.
    /// </summary>
    public static double Span(double t, double from, double to)
    {
        if (to <= from)
            return t >= to ? 1 : 0;
        return Math.Clamp((t - from) / (to - from), 0.0, 1.0);
    }

    /// <summary>
    /// A single sine arch, 0 at and outside both ends and 1 at p = 0.5.
    /// </summary>
    public static double Hump(double p) => p is <= 0 or >= 1 ? 0 : Math.Sin(Math.PI * p);

    public static double Lerp(double a, double b, double f) => a + (b - a) * f;

    /// <summary>
    /// 0 before from, then the pop curve, which can pass 1 before settling.
    /// </summary>
    public static double PopAt(double t, double from, double to) => t < from ? 0 : Curve.Pop[Span(t, from, to)];

    /// <summary>
    /// Passes p through only strictly inside 0..1; at or beyond the ends it gives -1.
    /// </summary>
    public static double Open(double p) => p is > 0 and < 1 ? p : -1;

    /// <summary>
    /// turns half-waves of sine over ms, shrinking linearly to 0 at the end; 0 outside the window.
    /// </summary>
    public static double Wobble(double t, double from, double ms, double amp, double turns)
    {
        var p = Span(t, from, from + ms);
        return p is > 0 and < 1 ? amp * Math.Sin(p * Math.PI * turns) * (1 - p) : 0;
    }

    /// <summary>
    /// A 300 ms reveal on the Emph curve.
    /// </summary>
    public static double Rise(double t, double from) => Curve.Emph[Span(t, from, from + 300)];
}

public static class PopKeys
{
    /// <summary>
    /// A 420 ms pop, hidden at scale 0.4 before 0. The first 252 ms grow to 1.12, with opacity
    /// following the curve but clamped since Pop overshoots. The last 168 ms settle to 1, the
    /// overshoot briefly dipping scale under 1.
    /// </summary>
    public static (double Scale, double Opacity) At(double t)
    {
        if (t < 0)
            return (0.4, 0);
        const double total = 420;
        if (t >= total)
            return (1, 1);
        var fraction = t / total;
        if (fraction < 0.6)
        {
            var h = Curve.Pop[fraction / 0.6];
            return (Time.Lerp(0.4, 1.12, h), Math.Clamp(h, 0, 1));
        }

        return (Time.Lerp(1.12, 1, Curve.Pop[(fraction - 0.6) / 0.4]), 1);
    }
}

public static class HopKeys
{
    // Keyframes: time fraction, lift, scale and width.
    private static readonly (double T, double Y, double Scale, double Width)[] Stops =
    {
        (0, 0, 1, 1), (0.35, -14, 0.97, 1.03), (0.65, 0, 1.04, 0.96), (1, 0, 1, 1),
    };

    private static readonly Ease Ease = new(0.3, 0.7, 0.4, 1);

    /// <summary>
    /// A 700 ms hop. u finds the segment between two stops, and its eased fraction lerps lift,
    /// scale and width: 122.5 ms is u 0.175, halfway into the first segment before easing. Outside
    /// 0..700 it rests at (0, 1, 1).
    /// </summary>
    public static (double Y, double Scale, double Width) At(double t)
    {
        if (t < 0 || t >= 700)
            return (0, 1, 1);
        var u = t / 700;
        for (var i = 1; i < Stops.Length; i++)
            if (u <= Stops[i].T)
            {
                var a = Stops[i - 1];
                var b = Stops[i];
                var e = Ease[(u - a.T) / (b.T - a.T)];
                return (Time.Lerp(a.Y, b.Y, e), Time.Lerp(a.Scale, b.Scale, e), Time.Lerp(a.Width, b.Width, e));
            }

        return (0, 1, 1);
    }
}

public static class Bob
{
    /// <summary>
    /// Rest: a 3200 ms cycle, easing up in its first half and back down in its second.
    /// </summary>
    public static double Lift(double ms)
    {
        // Lift runs 0 to 1 at 1600 ms and back to 0 at 3200.
        var p = Modulo(ms, 3200) / 3200;
        return p < 0.5 ? Curve.InOut[p / 0.5] : 1 - Curve.InOut[(p - 0.5) / 0.5];
    }

    /// <summary>
    /// C# % keeps the dividend's sign: floor-mod keeps phases in 0..b, whatever the elapsed time.
    /// </summary>
    public static double Modulo(double a, double b) => a - b * Math.Floor(a / b);
}

public static class Sparkle
{
    /// <summary>A 2400 ms pulse whose opacity eases between 25% and 100%; full before it starts.</summary>
    public static double Alpha(double ms)
    {
        if (ms < 0)
            return 1;
        var p = Bob.Modulo(ms, 2400) / 2400;
        var glow = p < 0.5 ? Curve.InOut[p / 0.5] : 1 - Curve.InOut[(p - 0.5) / 0.5];
        return 0.25 + 0.75 * glow;
    }

    /// <summary>The star outline over its own 24x24 frame, closed back on its first point.</summary>
    public static readonly (double X, double Y)[] Star =
    {
        (12, 1), (13, 8), (16, 11), (23, 12), (16, 13), (13, 16), (12, 23), (11, 16), (8, 13), (1, 12), (8, 11), (11, 8), (12, 1),
    };
}
