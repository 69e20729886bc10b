/*
 * Lays out a fixed set of placeholder chat rows shown while messages load, plus a clock that
 * places the shimmer band over them. Rows is the template, and Width and Gap are read per row
 * index to size each row and space it. ShimmerClock keeps no state: the caller passes elapsed
 * seconds and the span to cover.
 */
namespace CalneTo.Core.Community;

public static class CommunitySkeleton
{
    public enum Kind
    {
        Day,
        Theirs,
        Yours
    }

    /// <summary>
    /// First marks the row that starts a new cluster, which Gap uses to choose the larger spacing.
    /// </summary>
    public sealed record Row(Kind Kind, double? Name, double Width, double Height, bool First, bool Last);

    /// <summary>
    /// Width scales non-day rows by min(1, maxBubble / 380): with maxBubble 190 the 340-wide row
    /// becomes 170, a maxBubble below 1 counts as 1, and 380 or more leaves every row at its
    /// template width.
    /// </summary>
    public const double Widest = 380;

    // Short lines stay short; long text is capped to what the chat body will fit.
    public static double Width(Row row, double maxBubble) =>
        row.Kind == Kind.Day ? row.Width : Math.Round(row.Width * Math.Min(1, Math.Max(maxBubble, 1) / Widest));

    // A new cluster starts fourteen points down, lines inside one cluster four.
    public static double Gap(int index) => index == 0 ? 0 : Rows[index].First ? 14 : 4;

    /// <summary>
    /// Gap indexes this list, so its argument must be a valid row index; the first row gets no gap
    /// whatever its First flag says.
    /// </summary>
    public static readonly IReadOnlyList<Row> Rows =
    [
        new Row(Kind.Day, null, 64, 20, First: true, Last: true),
        new Row(Kind.Theirs, 84, 340, 58, First: true, Last: false),
        new Row(Kind.Theirs, null, 220, 40, First: false, Last: true),
        new Row(Kind.Yours, null, 260, 40, First: true, Last: true),
        new Row(Kind.Theirs, 64, 380, 76, First: true, Last: true),
        new Row(Kind.Yours, null, 180, 40, First: true, Last: false),
        new Row(Kind.Yours, null, 300, 58, First: false, Last: true),
        new Row(Kind.Theirs, 96, 240, 40, First: true, Last: true)
    ];
}

// The band sweeps across during the first part of each period, then rests past the far edge.
public static class ShimmerClock
{
    /// <summary>
    /// Each cycle lasts 1.8 seconds: the band moves for the first 72 percent, about 1.3 seconds,
    /// and rests for the remaining half second.
    /// </summary>
    public const double Period = 1.8;
    public const double TravelShare = 0.72;

    /// <summary>
    /// The sweep starts at -Band, so the band begins off the near edge by this distance.
    /// </summary>
    public const double Band = 700;

    public static double BandX(double seconds, double span)
    {
        // Modulo then division gives the fraction of the current period, from 0 up to just under
        // 1.
        var local = seconds % Period / Period;

        // Past the travel share the band is parked at span, beyond the far edge, until the next
        // period starts.
        if (local >= TravelShare)
        {
            return span;
        }

        var t = local / TravelShare;
        // Smoothstep easing starts and ends slowly; at 0.9 seconds local is 0.5, t is about 0.694
        // and eased about 0.777, so with span 1000 the band sits near x = 621.
        var eased = t * t * (3 - 2 * t);

        return -Band + (span + Band) * eased;
    }
}
