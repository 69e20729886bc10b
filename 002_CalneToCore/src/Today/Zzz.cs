/*
 * Places the three sleep letters, each looping over a 3.3 s cycle. Phase turns seconds into a
 * letter's place in its cycle, offset by a third of a cycle per letter. At turns that place into
 * size, position and opacity.
 */
namespace CalneTo.Core.Today;

/// <summary>
/// The letters of sleep's "z z Z": where each one is, how big, and how visible, at a point in its
/// loop of <see cref="Cycle"/> seconds.
/// </summary>
public static class Zzz
{
    /// <summary>How long one letter takes to rise and go, in seconds.</summary>
    public const double Cycle = 3.3;

    /// <summary>How many letters.</summary>
    public const int Count = 3;

    /// <summary>The size of the box the letters are drawn in.</summary>
    public const double FrameWidth = 60, FrameHeight = 80;

    /// <summary>The colour of the letters.</summary>
    public const uint MoonColor = 0xFFD76Au;

    /// <summary>A letter's size, position and opacity <paramref name="p"/> of the way round its cycle.</summary>
    public static Z At(double p)
    {
        // The letter fades in over the first 15% of its cycle and then out along (1 - p) × 1.1;
        // p=0.5 gives 0.55 and p=1 gives 0, and the clamp keeps it between 0 and 1.
        double fade = p < 0.15 ? p / 0.15 : (1 - p) * 1.1;

        // Size grows from 11 to 20. X drifts right by 26 with a sine wobble of ±5, and Y rises to
        // -64 by the end of the cycle.
        return new(11 + 9 * p, 26 * p + 5 * Math.Sin(p * 6.2), -64 * p, Math.Clamp(fade, 0, 1));
    }

    /// <summary>How far round its cycle letter <paramref name="index"/> is, <paramref name="seconds"/> into the loop.</summary>
    public static double Phase(double seconds, int index)
    {
        // Example: 1.1 s for letter 1 is 1.1/3.3 + 1/3, giving about 0.667.
        double p = (seconds / Cycle + index / 3.0) % 1;

        // The % of a negative number is negative, so negative time is folded back into 0 to 1.
        return p < 0 ? p + 1 : p;
    }

    /// <summary>One letter, drawn where its clock says.</summary>
    public readonly record struct Z(double Size, double X, double Y, double Opacity);
}
