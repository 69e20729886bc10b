/*
 * Maps a time to a fraction of the breath cycle, then to a value by walking a sorted list of
 * (position, value) stops. Between neighbouring stops it moves on an ease-in-out curve. The ring
 * and the ember's two axes share this one walker, and the position comes from SosLogic.FloorMod so
 * it matches BreathingIn. The ring peaks at 0.40, the same point where InMs ends the in-breath.
 */
namespace CalneTo.Core.Sos;

/// <summary>
/// The two things that move while you breathe, told once: the ring the sit
/// stands in, and the small shape that breathes in it. A stop is how far the
/// thing is along the cycle and the value there.
/// </summary>
public static class SosBreath
{
    /// <summary>Held still, not dropped.</summary>
    public const double Still = 0.9;

    /// <summary>
    /// The ring, over a ten-second cycle. Out from 0.78, held out, back in
    /// over the tail.
    /// </summary>
    public static double Ring(long t) => Stops(t, RingStops);

    /// <summary>
    /// The ember, the small shape that breathes in the middle: it swells and
    /// then wanes back. Tall and wide each follow their own stops.
    /// </summary>
    public static (double Wide, double Tall) Ember(long t) =>
        (Stops(t, WideStops), Stops(t, TallStops));

    /// <summary>
    /// The stops must be sorted by x, start at x = 0 and end at x = 1, since x is taken as a
    /// fraction from 0 up to but not including 1.
    /// </summary>
    internal static double Stops(long t, (double x, double y)[] k)
    {
        // At t = 13,000 this gives x = 0.3.
        double x = SosLogic.FloorMod(t, SosLogic.BreathMs) / (double)SosLogic.BreathMs;
        // Each run of stops moves on one eased arc from its low stop to its
        // high one; the join of two runs is one of those stops, and an arc
        // ends gently, so the lift into the in-breath and the hold into the
        // out-breath are the same curve there's no new one to read.
        for (int i = 1; i < k.Length; i++)
        {
            // The first stop at or past x closes the segment that x lies in. For the ring at x =
            // 0.3 that is the (0.40, 1.0) stop.
            if (x <= k[i].x)
            {
                var (x0, a) = k[i - 1];
                var (x1, b) = k[i];
                // A zero-width segment jumps straight to its end value instead of dividing by
                // zero.
                double f = x1 > x0 ? (x - x0) / (x1 - x0) : 1;
                // For the ring at x = 0.2 the fraction is f = 0.5. The curve is symmetric, so the
                // ease gives 0.5 and the value is 0.78 + 0.22 × 0.5 = 0.89.
                return a + (b - a) * EaseInOut(f);
            }
        }
        // This is reached only if x lies past the last stop. The arrays here end at 1.0, so the
        // loop always returns first.
        return k[^1].y;
    }

    /// <summary>
    /// An ease-in-out, the cubic that SwiftUI names <c>.easeInOut</c>, with
    /// control points at (0.42, 0) and (0.58, 1), which gives slow off each
    /// stop, the fastest part at the middle of the move, and a soft arrival.
    /// </summary>
    internal static double EaseInOut(double x)
    {
        // One coordinate of a cubic Bézier with end points 0 and 1 and control values f and g.
        double Bez(double t, double f, double g) =>
            3 * (1 - t) * (1 - t) * t * f + 3 * (1 - t) * t * t * g + t * t * t;

        if (x <= 0) return 0;
        if (x >= 1) return 1;
        // For the x on offer: bisect its t, for Bez(t, 0.42, 0.58) to land on
        // x. Forty halvings narrow the bracket far past the tolerance; ending
        // early the moment x is reached keeps the usual runs short.
        double lo = 0, hi = 1, t = x;
        // Bez(t, 0.42, 0.58) rises steadily from 0 to 1, so halving the bracket toward x finds the
        // t whose horizontal position is x.
        for (int i = 0; i < 40; i++)
        {
            double v = Bez(t, 0.42, 0.58);
            if (Math.Abs(v - x) < 1e-7) break;
            if (v < x) lo = t; else hi = t;
            t = (lo + hi) / 2;
        }
        // The same t, run through the vertical control values 0 and 1, gives the eased output.
        return Bez(t, 0, 1);
    }

    // A held stretch between the two moves, so the change of direction is
    // seen as well as felt.
    private static readonly (double x, double y)[] RingStops =
        [(0, 0.78), (0.40, 1.0), (0.55, 1.0), (1.0, 0.78)];
    /// <summary>
    /// Wide grows by 8% and tall by 10%, each held from 0.45 to 0.55 of the cycle.
    /// </summary>
    private static readonly (double x, double y)[] WideStops =
        [(0, 1.0), (0.45, 1.08), (0.55, 1.08), (1.0, 1.0)];
    private static readonly (double x, double y)[] TallStops =
        [(0, 1.0), (0.45, 1.10), (0.55, 1.10), (1.0, 1.0)];
}
