/*
 * Builds the trail's geometry from an ordered list of stones and spacer bands. Layout makes one
 * pass to size each row and place each stone, then builds the path as a chain of legs in
 * whole-trail space. It then hands each row the legs that cross it, shifted into that row's own
 * space. X, Side and EmberAt turn a row's wave into points for a given lane width and place
 * today's figure beside its stone.
 */
namespace CalneTo.Core.Journey;

public static class TrailKinds
{
    public static bool IsGate(this TrailKind k) => k is TrailKind.Gate or TrailKind.GateDone;
    /// <summary>
    /// Gates count as round through IsGate, so GateDone is round as well as Gate.
    /// </summary>
    public static bool IsRound(this TrailKind k) => k is TrailKind.Chest or TrailKind.Badge || k.IsGate();
    public static bool IsBehind(this TrailKind k) => k is TrailKind.Past or TrailKind.Golden;

    /// <summary>
    /// The face footprint of each kind of stone.
    /// </summary>
    public static (double W, double H) Face(this TrailKind k) =>
        k switch
        {
            TrailKind.Past or TrailKind.Golden or TrailKind.Future => (52, 48),
            TrailKind.Today => (64, 60),
            _ => (60, 60),
        };

    /// <summary>
    /// The kind of stone a stop is drawn as on the trail.
    /// </summary>
    public static TrailKind Of(Stop s) =>
        s switch
        {
            Stop.Past => TrailKind.Past,
            Stop.Golden => TrailKind.Golden,
            Stop.Today => TrailKind.Today,
            Stop.Future => TrailKind.Future,
            Stop.Badge => TrailKind.Badge,
            Stop.Chest => TrailKind.Chest,
            Stop.Gate => TrailKind.Gate,
            _ => TrailKind.GateDone,
        };
}

/// <summary>
/// One row of the trail, in the order it appears. A band is a
/// stretch of road between two stones; <see cref="Gap"/> is how
/// far apart the stones sit, so the road can breathe between
/// them.
/// </summary>
public readonly record struct TrailEntry(
    bool IsBand,
    double Gap = 0,
    TrailKind Kind = TrailKind.Future,
    bool First = false,
    bool Last = false)
{
    /// <summary>
    /// A band carries only its gap; its kind, First and Last keep their defaults and are never read
    /// by Layout.
    /// </summary>
    public static TrailEntry Band(double gap) => new(true, gap);
    public static TrailEntry Stone(TrailKind kind, bool first, bool last) =>
        new(false, 0, kind, first, last);
}

/// <summary>
/// One straight leg of the road. In its own lane's coordinates;
/// <see cref="Shifted"/> moves it into a row.
/// </summary>
public readonly record struct TrailSegment(
    double A,
    double Y0,
    double B,
    double Y1,
    bool Passed,
    bool Straight)
{
    /// <summary>
    /// Only the heights move; A and B hold wave values, not points, so a shift leaves them as they
    /// are.
    /// </summary>
    public TrailSegment Shifted(double dy) => this with { Y0 = Y0 + dy, Y1 = Y1 + dy };
}

/// <summary>
/// For a band row, Center stays -1 and Wave stays 0, because only stones set them in Layout.
/// </summary>
public sealed record TrailRowGeo(
    double Height,
    double Center,
    double Wave,
    IReadOnlyList<TrailSegment> Segments);

/// <summary>
/// The trail's geometry as one set of measurements. All the
/// numbers the sizing, the position and the art share live
/// here.
/// </summary>
public static class TrailLayout
{
    public const double Gap = 82; // centre to centre
    public const double Half = Gap / 2;
    public const double Amp = 68; // how far the path swings
    public const double Band = 60; // the road under the swing
    public const double Lead = 20; // past the first stop
    public const double Tail = 12; // between the last and what it opens on
    public const double Ember = 26; // today's figure, on top of the gap
    public const double EmberFirst = 40; // today lit where the path opens
    public const double Says = 76; // the speech on today's figure
    public const double Enter = 70; // the path gathering in
    public const double RunOn = 53; // the path trailing off the last
    public const double EmberSize = 96, EmberUp = 80;

    public static IReadOnlyList<TrailRowGeo> Layout(
        IReadOnlyList<TrailEntry> entries, bool says = false)
    {
        var n = entries.Count;
        // The index counts stones only, so bands do not shift it. With no Today stone IndexOf
        // gives -1, which becomes 0.
        var from = Math.Max(
            entries.Where(e => !e.IsBand).Select(e => e.Kind).ToList().IndexOf(TrailKind.Today),
            0);

        // The path's sway, phased so that today's stone sits at
        // the top of the swing.
        var phase = Math.PI / 2 - from * .95;

        // Pass one: how tall is each row, and where do the stones
        // sit?
        var tops = new double[n];
        // f holds each row's height; tops, filled later, holds each row's running start.
        var f = new double[n];
        var centers = new double[n];
        var waves = new double[n];
        Array.Fill(centers, -1d);

        // The stones in order, carrying what the row needs from
        // them — the wave the swing is read off, and whether
        // there is a stone between.
        var stops = new List<int>();
        TrailKind? before = null;
        for (var i = 0; i < n; i++)
        {
            var e = entries[i];
            if (e.IsBand) { f[i] = e.Gap + Band; continue; }
            var today = e.Kind == TrailKind.Today;
            // For example, a Today stone that is not first and follows a gate gets a lift of 26 +
            // 10 = 36. Its row is then 36 + 82 = 118 tall, with the stone's centre at 36 + 41 =
            // 77.
            var lift = e.First && today
                ? EmberFirst + (says ? Says : 0)
                : e.First ? Lead
                : today ? Ember + (before is { } b && b.IsGate() ? 10 : 0)
                : 0d;
            f[i] = lift + Gap + (e.Last ? Tail : 0);
            centers[i] = lift + Half;
            // The wave steps by .95 per stone. Because of the phase, the stone at index from reads
            // sin(π/2) = 1, which is the furthest swing to the right in X.
            waves[i] = Math.Sin(stops.Count * .95 + phase);
            stops.Add(i);
            before = e.Kind;
        }

        // Rows stack with no overlap, so each top is the sum of every earlier row's height.
        for (var i = 1; i < n; i++) tops[i] = tops[i - 1] + f[i - 1];

        double W(int s) => waves[stops[s]];
        double Y(int s) => tops[stops[s]] + centers[stops[s]];

        var segs = new List<TrailSegment>();
        if (stops.Count > 0)
        {
            // The straight lead-in above the first stone is added only when today is not the first
            // stone, and it always counts as passed.
            if (from > 0)
                segs.Add(new(W(0), Y(0) - Enter, W(0), Y(0), true, true));
            for (var s = 0; s < stops.Count - 1; s++)
                segs.Add(new(W(s), Y(s), W(s + 1), Y(s + 1), s + 1 <= from, false));
            var l = stops.Count - 1;
            // The run-on below the last stone is always ahead and straight.
            segs.Add(new(W(l), Y(l), W(l), Y(l) + RunOn, false, true));
        }

        // Each row keeps only the bit of the path that runs
        // through it, moved to row space.
        var all = new List<TrailRowGeo>(n);
        var k = 0;
        for (var i = 0; i < n; i++)
        {
            var top = tops[i];
            var bot = top + f[i];
            while (k < segs.Count && segs[k].Y1 <= top) k++;
            var mine = new List<TrailSegment>();
            for (var j = k; j < segs.Count && segs[j].Y0 < bot; j++)
                if (segs[j].Y1 > top) mine.Add(segs[j].Shifted(-top));
            all.Add(new(f[i], centers[i], waves[i], mine));
        }
        return all;
    }

    /// <summary>Where a stone sits across a lane measured in
    /// points — the swing in points.</summary>
    public static double X(TrailRowGeo geo, double width) => width / 2 + Amp * geo.Wave;

    /// <summary>The side the speech opens towards: into the road.
    /// -1 is the left.</summary>
    public static double Side(TrailRowGeo geo, double width) =>
        X(geo, width) > width / 2 ? -1 : 1;

    /// <summary>Today's figure, where it stands: its speech into
    /// the road and the ember's middle.</summary>
    public static (double Left, double Y) EmberAt(TrailRowGeo geo, double width, TrailKind kind)
    {
        var x = X(geo, width);
        // Only the face width is used; it keeps the figure clear of the stone's edge.
        var (faceW, _) = TrailKinds.Face(kind);
        // The figure's box is EmberSize wide and sits 10 clear of the face, on the side Side
        // picks. With width 360 and Wave 1, x is 248; the side is left, so Left is 248 − 32 − 10 −
        // 96 = 110.
        return (
            Side(geo, width) < 0 ? x - faceW / 2 - 10 - EmberSize : x + faceW / 2 + 10,
            geo.Center - EmberUp);
    }
}
