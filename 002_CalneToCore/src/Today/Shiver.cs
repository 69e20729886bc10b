/*
 * Gives the shiver's sideways offset at a time into the spell by straight-line interpolation. It
 * runs through six alternating keyframes at 144, 288, 432, 576, 720 and 864 ms, then ramps back to
 * zero at 1104 ms.
 */
namespace CalneTo.Core.Today;

/// <summary>
/// The shiver as an offset over time: six sideways swings of <see cref="Swing"/> pixels, alternating
/// left and right, then back to rest by <see cref="Settle"/>.
/// </summary>
public static class Shiver
{
    /// <summary>The whole spell, in milliseconds.</summary>
    public const double Length = 2400;

    /// <summary>Amplitude in pixels, left and right of the true position.</summary>
    public const double Swing = 2.5;

    /// <summary>Keyframe times in milliseconds: 6% to 36% of <see cref="Length"/>.</summary>
    public static readonly IReadOnlyList<double> Swings = [.. new[] { 0.06, 0.12, 0.18, 0.24, 0.30, 0.36 }
        .Select(f => f * Length)];

    /// <summary>The moment it settles, 46% of <see cref="Length"/>.</summary>
    public const double Settle = 1104;

    /// <summary>
    /// His offset in pixels <paramref name="ms"/> milliseconds into a shiver: a straight line through
    /// the keyframe points, zero before the spell and from <see cref="Settle"/> on.
    /// </summary>
    public static double OffsetAt(double ms)
    {
        // Outside the spell, and from the settle point on, he stays at his true position.
        if (ms <= 0 || ms >= Settle) return 0;

        // The first segment starts from rest at time zero.
        double t = 0, y = 0;
        for (int i = 0; i < Swings.Count; i++)
        {
            // Even keyframes swing left (-2.5) and odd ones right (+2.5); ms=72 lies halfway to
            // the first, giving -1.25.
            double u = Swings[i], v = i % 2 == 0 ? -Swing : Swing;
            if (ms <= u) return y + (v - y) * (ms - t) / (u - t);
            (y, t) = (v, u);
        }

        // Past the last keyframe the segment runs from +2.5 at 864 ms to 0 at 1104 ms; ms=984
        // gives 1.25.
        return y + (0 - y) * (ms - t) / (Settle - t);
    }
}
