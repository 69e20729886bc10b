/*
 * Holds the crop editor's state as a Placement in frame-relative units and turns each gesture into
 * a new Placement. Pan, ZoomTo, Turn and FromSlider each build a candidate and pass it through
 * Clamp, so every placement they return keeps the square window inside the picture. Box repeats
 * that clamp and converts the window into fractions of the turned picture for the server. Every
 * method takes the picture's unturned width and height, and Turned swaps them for odd turns so the
 * limits follow the spun picture.
 */
namespace CalneTo.Core.Me;

/// <summary>
/// Where the picture sits in its frame, in relative units that survive any
/// resize: zoom 1 shows the whole picture, X/Y move it by that share of the
/// frame, Turns are quarter spins.
/// </summary>
public readonly record struct Placement(double Zoom = 1, double X = 0, double Y = 0, int Turns = 0)
{
    /// <summary>
    /// Without this constructor, new Placement() on a struct would zero every field and give zoom
    /// 0, ignoring the parameter defaults; this one gives zoom 1.
    /// </summary>
    public Placement() : this(1, 0, 0, 0)
    {
    }
}

/// <summary>
/// The square part of the picture on screen, in the turned picture's 0..1
/// coordinates — exactly the region the server crops to. Left is measured
/// across the picture's width, Top down its height, Turns it were spun first.
/// </summary>
public readonly record struct CropBox(int Turns, double Left, double Top, double Width, double Height);

/// <summary>
/// Pure geometry of the crop editor: where the square window sits in a frame
/// of given aspect and zoom, and what a finger's pan, a pinch, a quarter turn
/// and the slider mean. Values outside the ranges are clamped, never thrown,
/// so a half-applied gesture can't wedge the editor.
/// </summary>
public static class CropMath
{
    /// <summary>The stop the slider and a pinch both stop at.</summary>
    public const double MaxZoom = 5;

    // Euclidean modulo on ints: %'s remainder takes the numerator's sign.
    static int FloorMod(int a, int b) => ((a % b) + b) % b;

    /// <summary>The width and height a picture seems to have once moved a quarter turn.</summary>
    public static (double W, double H) Turned(double w, double h, int turns) =>
        FloorMod(turns, 4) % 2 == 1 ? (h, w) : (w, h);

    /// <summary>
    /// A placement folded into ranges that hold whatever the frame looks like,
    /// so a stale or hand-made Placement can't leave the square window hanging
    /// past the picture's edge. Zoom is clamped to 1..MaxZoom, Turns to 0..3 —
    /// as is every other number, non-finite ones set back — then both offsets
    /// get the smallest range that keeps the window inside the picture:
    /// |X| &lt;= (Zoom*w/s - 1)/2 where s is the smaller frame edge.
    /// </summary>
    public static Placement Clamp(Placement p, double w, double h)
    {
        // Turns of any sign fold into 0..3, so -1 becomes ((-1 % 4) + 4) % 4 = 3, the same as
        // three turns forward.
        int turns = FloorMod(p.Turns, 4);
        // A NaN or infinite zoom falls back to 1, the whole picture.
        double zoom = double.IsFinite(p.Zoom) ? Math.Clamp(p.Zoom, 1, MaxZoom) : 1;
        (double tw, double th) = Turned(w, h, turns);
        // The shorter turned side fills the frame's square at zoom 1, so it is the unit that X and
        // Y are counted in.
        double shorter = Math.Min(tw, th);

        // A frame that has no size has nothing to centre; keep the whole turn.
        if (shorter <= 0)
            return new Placement(zoom, 0, 0, turns);

        // These are the offset limits in window sides. For a 200x100 picture at zoom 2, rx =
        // (2*200/100 - 1)/2 = 1.5 and ry = (2*100/100 - 1)/2 = 0.5. At zoom 1 the same picture can
        // only slide sideways, by up to 0.5.
        double rx = Math.Max(0, (zoom * tw / shorter - 1) / 2);
        double ry = Math.Max(0, (zoom * th / shorter - 1) / 2);

        // Non-finite offsets are set back to the centre before they are clamped.
        return new Placement(zoom,
            Math.Clamp(double.IsFinite(p.X) ? p.X : 0, -rx, rx),
            Math.Clamp(double.IsFinite(p.Y) ? p.Y : 0, -ry, ry),
            turns);
    }

    /// <summary>A drag: the picture follows the finger by dx,dy, and clamps.</summary>
    public static Placement Pan(Placement p, double dx, double dy, double w, double h) =>
        Clamp(p with { X = p.X + dx, Y = p.Y + dy }, w, h);

    /// <summary>
    /// A pinch or the slider: the picture grows to <paramref name="zoom"/>
    /// around the point fx,fy, measured like X and Y with 0,0 at the middle,
    /// so the spot under the fingers stays under them.
    /// </summary>
    public static Placement ZoomTo(Placement p, double zoom, double fx, double fy, double w, double h)
    {
        double z = double.IsFinite(zoom) ? Math.Clamp(zoom, 1, MaxZoom) : p.Zoom;
        double k = z / p.Zoom;
        return Clamp(new Placement(
            z,
            fx - (fx - p.X) * k,
            fy - (fy - p.Y) * k,
            p.Turns), w, h);
    }

    /// <summary>
    /// A quarter turn: the picture keeps its zoom, the window keeps its place
    /// and size — the same pixels, reread across again. On a square frame
    /// that is a plain spin; otherwise what sat left and right of the window
    /// now sits over and under it, which is why this clamps against the
    /// turned frame.
    /// </summary>
    public static Placement Turn(Placement p, double w, double h) =>
        Clamp(new Placement(p.Zoom, -p.Y, p.X, p.Turns + 1), w, h);

    /// <summary>The slider's place for a zoom: 0 at 1x, 1 at MaxZoom, on a log scale.</summary>
    public static double Slider(Placement p) =>
        Math.Clamp(Math.Log(Math.Clamp(p.Zoom, 1, MaxZoom)) / Math.Log(MaxZoom), 0, 1);

    /// <summary>The placement a slider position asks for, holding the middle.</summary>
    public static Placement FromSlider(Placement p, double at, double w, double h) =>
        ZoomTo(p, Math.Pow(MaxZoom, Math.Clamp(at, 0, 1)), 0, 0, w, h);

    /// <summary>
    /// The part of the turned picture the window covers, for the server's
    /// crop: the window's side comes from dividing the smaller turned side by
    /// the zoom, put at the picture's middle less the offsets, and halved to
    /// where it begins. Non-finite offsets never reach here because a
    /// placement is clamped first.
    /// </summary>
    public static CropBox Box(Placement p, double w, double h)
    {
        // Clamping first keeps Turns in 0..3 and Zoom at least 1, which the divisions below rely
        // on.
        Placement c = Clamp(p, w, h);
        var (tw, th) = Turned(w, h, c.Turns);
        double shorter = Math.Min(tw, th);
        // With a frame of no size, the whole picture is returned unchanged.
        if (shorter <= 0)
            return new CropBox(c.Turns, 0, 0, 1, 1);

        // Worked through for a 200x100 picture at zoom 2 with X 1.5 and Y 0: side = 50, cx = 100 -
        // 75 = 25, cy = 50. That gives width 0.25, height 0.5, left (25 - 25)/200 = 0 and top (50
        // - 25)/100 = 0.25.
        double side = shorter / c.Zoom;
        double cx = tw / 2 - c.X * side;
        double cy = th / 2 - c.Y * side;
        // The side is never longer than the shorter edge, so these fractions stay at or below 1.
        // The Min also absorbs rounding.
        double width = Math.Min(side / tw, 1);
        double height = Math.Min(side / th, 1);
        // Left and top are clamped to 0..1-size so the box cannot stick out of the picture, even
        // after rounding.
        double left = Math.Clamp((cx - side / 2) / tw, 0, 1 - width);
        double top = Math.Clamp((cy - side / 2) / th, 0, 1 - height);
        return new CropBox(c.Turns, left, top, width, height);
    }
}
