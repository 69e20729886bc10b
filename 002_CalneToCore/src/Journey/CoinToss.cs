/*
 * Times and shapes the animation of coins thrown into the jar, all as pure functions of elapsed
 * milliseconds t since the toss began. Count picks how many coins, and LaunchOf staggers their
 * starts. At places one coin along its arc, and LandedBy counts the coins that have finished their
 * arcs. Balance, Bump and SparkProgress all key off those landings, so the number, the jar's swell
 * and the spark stay in step with the coins. Every timing method takes the same optional launch
 * offset, and callers must pass the same value everywhere for the pieces to line up.
 */
using System;
using System.Linq;

namespace CalneTo.Core.Journey;

/// <summary>
/// The coin toss shown when coins are paid into the jar: a few coins thrown
/// one after another in an arc, with the balance counting up as they land.
/// </summary>
public static class CoinToss
{
    /// <summary>When the first coin leaves the pocket.</summary>
    public const long Launch = 300;
    /// <summary>Between coins.</summary>
    public const long Gap = 70;
    /// <summary>One coin's arc.</summary>
    public const long Fly = 560;
    /// <summary>How long the spark after the last landing lasts.</summary>
    public const long Spark = 500;
    /// <summary>
    /// Length of the jar's swell in Bump, starting from the last landing.
    /// </summary>
    public const long BumpMs = 360;
    /// <summary>The whole toss's length.</summary>
    public const long Length = 1800;
    /// <summary>How far above the higher end the arc peaks.</summary>
    public const double Overshoot = 34;
    /// <summary>The coin's drawn size.</summary>
    public const double CoinSize = 24;
    public const long Reduced = 200;

    /// <summary>
    /// How many coins a collect throws: five under fifty, eight otherwise.
    /// </summary>
    public static int Count(int amount)
    {
        // Amounts of zero or below also get five coins.
        if (amount < 50)
        {
            return 5;
        }
        return 8;
    }

    /// <summary>When coin <paramref name="i"/> leaves the pocket.</summary>
    public static long LaunchOf(int i, long launch = Launch)
    {
        // With the defaults, coin 3 leaves at 300 + 70·3 = 510.
        return launch + (Gap * i);
    }

    /// <summary>When the last coin lands.</summary>
    public static long Landed(int count, long launch = Launch)
    {
        // Five coins land last at 300 + 70·4 + 560 = 1140.
        return LaunchOf(count - 1, launch) + Fly;
    }

    /// <summary>How many of the arcs have landed by <paramref name="t"/>.</summary>
    public static int LandedBy(long t, int count, long launch = Launch)
    {
        // Coin i lands at launch + 70i + 560, so at t = 1000 with five coins only coins 0 and 1
        // have landed.
        return Enumerable.Range(0, count).Count(i => t >= (LaunchOf(i, launch) + Fly));
    }

    /// <summary>
    /// The running total: it stays on <paramref name="from"/> until the first
    /// coin lands, steps up with each landing and reaches <paramref name="to"/>
    /// with the last.  A balance that does not rise is shown at once.
    /// </summary>
    public static int Balance(long t, int from, int to, int count, long launch = Launch)
    {
        if (to <= from)
        {
            return to;
        }
        var landed = LandedBy(t, count, launch);
        // Each landing adds an equal share, using integer division: from 10 to 30 over five coins,
        // two landings show 10 + 20·2/5 = 18.
        return landed < count ? from + ((to - from) * landed / count) : to;
    }

    /// <summary>
    /// The jar's scale: it swells once the last coin lands and settles back
    /// after <see cref="BumpMs"/>.
    /// </summary>
    public static double Bump(long t, int count, long launch = Launch)
    {
        var since = t - Landed(count, launch);
        if (since < 0 || since > BumpMs)
        {
            return 1;
        }
        // Half a sine wave, so the scale is 1 at both ends and peaks at 1.14 when since is 180.
        return 1 + (0.14 * Math.Sin(Math.PI * since / BumpMs));
    }

    /// <summary>The last landing's spark's grow and fade, 0..1; null before and after.</summary>
    public static double? SparkProgress(long t, int count, long launch = Launch)
    {
        var since = t - Landed(count, launch);
        return since < 0 || since > Spark ? null : since / (double)Spark;
    }

    public readonly record struct Coin(double X, double Y, double FlipX, double Scale, double Alpha);

    /// <summary>
    /// Coin <paramref name="i"/> in flight at <paramref name="t"/>, or null
    /// before it leaves and once it has landed.  It moves across with an
    /// ease-in-out, rises on an ease-out to a peak above both ends and then
    /// drops on an ease-in into the jar.
    /// </summary>
    public static Coin? At(int i, long t, (double X, double Y) from, (double X, double Y) to, long launch = Launch)
    {
        // p is this coin's progress through its 560 ms arc, from 0 to 1.
        var p = (t - LaunchOf(i, launch)) / (double)Fly;
        if (p < 0 || p >= 1)
        {
            return null;
        }
        var x = from.X + ((to.X - from.X) * EaseInOut(p));
        // Smaller Y is higher on screen, so the peak sits 34 above whichever end is higher.
        var peak = Math.Min(to.Y, from.Y) - Overshoot;
        double y;
        if (p < Rise)
        {
            var r = p / Rise;
            y = from.Y + ((peak - from.Y) * (1 - ((1 - r) * (1 - r))));
        }
        else
        {
            // The fall takes the remaining 0.26 of the flight, so r runs from 0 to 1 and the coin
            // ends exactly on to.Y.
            var r = (p - Rise) / 0.26;
            y = peak + ((to.Y - peak) * r * r);
        }
        // FlipX makes one full turn per flight, the coin shrinks to 0.88 of its size, and it fades
        // in over the first 8%, about 45 ms.
        return new Coin(x, y, Math.Cos(2 * Math.PI * p), 1 - (0.12 * p), Math.Clamp(p / 0.08, 0, 1));
    }

    /// <summary>
    /// The coin spends 74% of its flight rising to the peak.
    /// </summary>
    const double Rise = 0.74;

    static double EaseInOut(double p)
    {
        // Symmetric quadratic easing: 0.25 maps to 0.125 and 0.75 maps to 0.875.
        return p < 0.5 ? 2 * p * p : 1 - (Math.Pow((-2 * p) + 2, 2) / 2);
    }
}
