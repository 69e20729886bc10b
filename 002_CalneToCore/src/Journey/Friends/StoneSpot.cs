/*
 * Places a row of spark stones beside a laid-out trail. Of measures the trail's centre, the side
 * the stones go on and the free room there, and Fits turns that room into a count. Group, Face and
 * Center then lay n stones out Step apart, so stones of Size overlap.
 */
namespace CalneTo.Core.Journey.Friends;

/// <summary>
/// Where a trail's spark stones can stand: a laid-out trail width decides how many stones
/// fit beside the trail, and each app hands the result to its own canvas.
/// </summary>
public readonly record struct StoneSpot(double X, double Cy, double Half, double Out, double Room)
{
    /// <summary>The stones' size and the gap they step by.</summary>
    public const double Size = 44.0, Step = 17.0;

    /// <summary>The spot for the trail as it is laid out right now.</summary>
    public static StoneSpot Of(TrailRowGeo geo, double width, TrailKind kind)
    {
        var X = TrailLayout.X(geo, width);
        var side = -TrailLayout.Side(geo, width);
        var half = TrailKinds.Face(kind).W / 2.0;
        // Out is the negated side. A positive Out puts the stones right of the trail, with Room
        // running from its right edge to width; otherwise Room runs from 0 to its left edge.
        // Example for Fits: Room 100 gives (100 − 8 − 44) / 17 = 2.8, which truncates to 2, plus 1
        // makes 3.
        return new StoneSpot(X, geo.Center, half, side, side > 0 ? width - (X + half) : X - half);
    }

    /// <summary>Most stones that fit next to the trail, at least one and at most max.</summary>
    public int Fits(int max) => Math.Min(Math.Max((int)((Room - 8 - Size) / Step) + 1, 1), max);

    /// <summary>The strip the stones of n stand on: left, top and width.</summary>
    public (double X, double Y, double W) Group(int n)
    {
        // Example: n = 3 gives w = 44 + 2 × 17 = 78; n of 0 or less still gives one stone's width.
        var w = Size + (Step * Math.Max(n - 1, 0));
        // The strip starts 6 past the trail's right edge, or ends 6 before its left edge; its top
        // sits 28 above Cy.
        return (Out > 0 ? X + Half + 6 : X - Half - 6 - w, Cy - 22 - 6, w);
    }

    /// <summary>Where stone i of n stands: left and top.</summary>
    /// <param name="i">The stone's position across.</param>
    /// <param name="n">How many stones the strip holds, for its width.</param>
    public (double X, double Y) Face(int i, int n)
    {
        var (left, top, w) = Group(n);
        // On the left side stones count from the strip's right end, so stone 0 is nearest the
        // trail. Example: n = 3 and w = 78 put stone 0 at x = 34 and stone 2 at x = 0.
        var x = Out > 0 ? Step * i : w - Size - (Step * i);
        return (left + x, top);
    }

    /// <summary>The centre of stone i of n.</summary>
    /// <param name="i">The stone's position across.</param>
    /// <param name="n">How many stones the strip holds.</param>
    public (double X, double Y) Center(int i, int n)
    {
        var (X, Y) = Face(i, n);
        return (X + (Size / 2.0), Y + (Size / 2.0));
    }
}
