/*
 * Holds the garden's deterministic building blocks: a port of java.util.Random, sprite-size
 * ladders, a shelf packer, and alpha blending on BGRA byte buffers. JavaRandom keeps all its state
 * in one 48-bit seed, so output matches the site only when draws are consumed in the same order.
 * FieldSprites maps a wanted pixel size onto a limited set of rungs and gives each packed size a
 * Cell with its page index and position. FieldPixels lays a premultiplied source over a target,
 * either at native size (Stamp) or box-averaged down to a smaller width (Shrink).
 */
namespace CalneTo.Core.Garden;

/// <summary>
/// Java's java.util.Random, ported so the garden's runs land where they do on the site. It is the faithful
/// 48-bit seed, not the arithmetic C# shortcuts to, and <c>Shuffle</c> is Fisher-Yates from the top exactly as
/// java.util lists it: <c>for (i = len; i &gt; 1; i--) swap(list, i - 1, nextInt(i))</c>.
/// </summary>
public struct JavaRandom
{
    /// <summary>
    /// java.util's LCG multiplier; Mask keeps the state to its low 48 bits after every step.
    /// </summary>
    private const long Multiplier = 0x5DEECE66DL;
    private const long Mask = (1L << 48) - 1;

    /// <summary>
    /// The whole generator state. Because JavaRandom is a struct, a copy carries its own seed, and
    /// draws taken from a copy do not advance the original.
    /// </summary>
    private long seed;

    /// <summary>java.util seeds by XOR with the multiplier, kept to 48 bits.</summary>
    public JavaRandom(long seed) => this.seed = (seed ^ Multiplier) & Mask;

    public int Next(int bits)
    {
        // The product may overflow 64 bits, but unchecked wrapping leaves the low 48 bits exact,
        // which is all the mask keeps.
        seed = (seed * Multiplier + 0xBL) & Mask;
        // Returns the top `bits` of the 48-bit state. With 32 bits the cast keeps bit 47 as the
        // sign, so NextInt() can be negative; with 31 bits the result is never negative.
        return (int)(seed >> (48 - bits));
    }

    /// <summary>java.util's <c>nextInt()</c>: 32 bits straight off the 48-bit state.</summary>
    public int NextInt() => Next(32);

    /// <summary>java.util's <c>nextFloat()</c>: the top 24 bits of the stream over 2²⁴.</summary>
    public float NextFloat() => Next(24) / 16777216f;

    /// <summary>
    /// java.util's <c>nextInt(int bound)</c>. A power of two takes the high bits; any other bound redraws
    /// until the draw is clear of the ragged tail.
    /// </summary>
    public int NextInt(int bound)
    {
        var r = Next(31);
        var m = bound - 1;

        // Tests for a power of two. A bound of 0 also passes this test and yields 0.
        if ((bound & m) == 0)
        {
            // Scales the 31-bit draw by the bound, keeping its high bits. For example, bound 8
            // with r = 2^30 gives (8·2^30)>>31 = 4.
            return (int)((bound * (long)r) >> 31);
        }

        // u − (u % bound) is the start of u's block of bound values. If adding m wraps past
        // int.MaxValue, the block is incomplete and the draw is rejected. With bound 3, the draws
        // 2147483646 and 2147483647 both wrap and force a redraw.
        for (var u = r; (u - (r = u % bound) + m) < 0; u = Next(31))
        {
            // Resample while the draw falls in the ragged tail — the only way to be uniform mod a bound.
        }

        return r;
    }

    /// <summary>Collections.shuffle, exactly as java.util runs it.</summary>
    public void Shuffle<T>(IList<T> list)
    {
        // Consumes exactly Count − 1 draws, and none for an empty or one-element list. Draw count
        // and order must match the site for later draws to line up.
        for (var i = list.Count; i > 1; i--)
        {
            // j can equal i − 1; the self-swap still uses up a draw.
            var j = NextInt(i);
            (list[i - 1], list[j]) = (list[j], list[i - 1]);
        }
    }
}

/// <summary>
/// Sprite sizes and their layout. Instead of one bitmap and a matrix, we keep a small ladder of sizes and
/// let each screen be served a rung: whole pixels at the small end, geometric steps above it, and a
/// separate ladder for the lens's filtered sprites. The rungs are packed onto shared pages.
/// </summary>
public static class FieldSprites
{
    /// <summary>Up to this height every whole pixel size is its own rung; above it the rungs step geometrically.</summary>
    public const int Exact = 32;

    /// <summary>Scale factor between adjacent rungs.</summary>
    public const double Step = 1.06;

    /// <summary>The smallest size of the ladder the lens serves its filter effects from.</summary>
    public const int LensLeast = 16;

    /// <summary>
    /// The top lens rung. LensLadder clamps every step to it and stops once it is reached.
    /// </summary>
    public const int LensMost = 256;

    /// <summary>Scale factor between adjacent lens rungs.</summary>
    public const double LensStep = 1.25;

    /// <summary>The default edge of a packed page.</summary>
    public const int Page = 2048;

    /// <summary>
    /// The rung nearest the wanted size: the rounded size up to <see cref="Exact"/>, the nearest geometric
    /// step above it, and zero below 1.5 px.
    /// </summary>
    public static int Size(double pixels)
    {
        // The negated test also sends NaN to 0.
        if (!(pixels >= 1.5))
        {
            return 0;
        }

        if (pixels <= Exact)
        {
            // Halves round up, so 2.5 becomes 3.
            return (int)Math.Round(pixels, MidpointRounding.AwayFromZero);
        }

        // n is the number of Step factors above Exact, rounded. For 40 px: ln(1.25)/ln(1.06) ≈
        // 3.83, so n = 4, and 32·1.06^4 ≈ 40.4, which rounds to 40. Anything just above 32 gives n
        // = 0 and returns 32.
        var n = Math.Round(Math.Log(pixels / Exact) / Math.Log(Step), MidpointRounding.AwayFromZero);

        return (int)Math.Round(Exact * Math.Pow(Step, n), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Fine scans this ladder in order, so it must stay ascending.
    /// </summary>
    private static readonly int[] s_fine = [4, 6, 8, 11, 16, 23, 32, 45, 64, 91];

    private static readonly int[] s_lens = LensLadder();

    /// <summary>
    /// Grows x by LensStep from LensLeast and takes ceilings: 16, 20, 25, 32 (from 31.25), 40, 49,
    /// 62, 77, 96, 120, 150, 187, 233, then 291 clamps to 256 and ends the loop. Consecutive
    /// repeats are dropped.
    /// </summary>
    private static int[] LensLadder()
    {
        var sizes = new List<int>();

        for (var x = (double)LensLeast; ; x *= LensStep)
        {
            var n = Math.Min((int)Math.Ceiling(x), LensMost);

            if (sizes.Count == 0 || sizes[^1] != n)
            {
                sizes.Add(n);
            }

            if (LensMost <= n)
            {
                return [.. sizes];
            }
        }
    }

    /// <summary>The lens's rungs, from <see cref="LensLeast"/> up to <see cref="LensMost"/>.</summary>
    public static IReadOnlyList<int> LensSizes => s_lens;

    /// <summary>
    /// The rung a pixel height lands on: nearest from above, and beyond the top rung every height draws
    /// the top rung.
    /// </summary>
    public static int LensSize(double pixels)
    {
        // The first rung not below the height, so heights round up. For example, 33 gives 40, and
        // zero or negative heights give 16. NaN fails every comparison and falls through to the
        // top rung.
        foreach (var size in s_lens)
        {
            if (pixels <= size)
            {
                return size;
            }
        }

        return s_lens[^1];
    }

    /// <summary>
    /// Shelf-packs every size onto pages <paramref name="page"/> pixels across: left to right, down a new
    /// shelf when the row is full, and onto a new page when the shelves are. Tallest first, then widest.
    /// Each page comes back as the extent it used.
    /// </summary>
    public static (IReadOnlyList<Cell> Cells, IReadOnlyList<(int Width, int Height)> Pages) Pack(
        IReadOnlyList<(int Width, int Height)> sizes,
        int page = Page,
        int pad = 2)
    {
        var cells = new Cell[sizes.Count];
        var pages = new List<(int, int)>();
        var x = pad;
        var y = pad;
        var row = 0;
        var used = 0;
        var tops = 0;

        // Indices are sorted by size, but each cell is written back at its original index, so
        // cells line up with the input. Because heights never increase, a page break can only
        // follow a shelf wrap, so y already sits below the last shelf plus pad when the page is
        // recorded.
        foreach (var size in Enumerable.Range(0, sizes.Count).OrderByDescending(i => sizes[i].Height).ThenByDescending(i => sizes[i].Width))
        {
            // Zero or negative sizes still take a 1 px cell.
            var w = Math.Max(sizes[size].Width, 1);
            var h = Math.Max(sizes[size].Height, 1);

            // Wraps only when the row already holds something. A single item wider than the page
            // is still placed and overruns the edge.
            if (pad < x && (page < x + w + pad))
            {
                x = pad;
                y += row + pad;
                row = 0;
            }

            // Likewise, the first shelf of a page is never pushed to a new page, even when it is
            // too tall.
            if (pad < y && (page < y + h + pad))
            {
                pages.Add((used, y));
                tops++;
                used = 0;
                x = pad;
                y = pad;
                row = 0;
            }

            cells[size] = new Cell(tops, x, y, w, h);
            x += w + pad;
            row = Math.Max(row, h);
            // x already includes the trailing pad, so page widths include the right margin. For
            // example, three 1000×100 items on 2048 px with pad 2 land at (2,2), (1004,2) and
            // (2,104), and the page comes back as (2006, 206).
            used = Math.Max(used, x);
        }

        // An empty input returns no cells and no pages.
        if (0 < sizes.Count)
        {
            pages.Add((used, y + row + pad));
        }

        return (cells, pages);
    }

    /// <summary>
    /// An anchor at root point (<paramref name="rootX"/>, <paramref name="rootY"/>) in a shrunk canvas whose
    /// scale from root px is <paramref name="scale"/>: centered horizontally on the sprite's width, and
    /// raised by <paramref name="rootUnits"/> art units of <c>width / 120</c> px each.
    /// </summary>
    public static (int X, int Y) Place(double rootX, double rootY, double scale, int width, double rootUnits) =>
        ((int)Math.Round((rootX * scale) - (width / 2.0), MidpointRounding.AwayFromZero), (int)Math.Round((rootY * scale) - (rootUnits * width / 120.0), MidpointRounding.AwayFromZero));

    /// <summary>A drawn stroke's bitmap width: the points at this canvas scale, rounded half away from zero.</summary>
    public static int Pixels(double points, double scale) =>
        (int)Math.Round(points * scale, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The smallest fine rung at least twice the wanted size, or the largest rung when none is.
    /// </summary>
    public static int Fine(double pixels)
    {
        foreach (var size in s_fine)
        {
            // Wants at least double the size: 5 px gives 11, and anything over 45.5 px falls
            // through to the top rung.
            if (2 * pixels <= size)
            {
                return size;
            }
        }

        return s_fine[^1];
    }

    /// <summary>Where a rung's art sits in the packed bitmap.</summary>
    public readonly record struct Cell(int Page, int X, int Y, int Width, int Height);
}

/// <summary>
/// Pixel work on BGRA8 buffers with premultiplied alpha: a source pixel lays over a target as
/// <c>src + (1 − α)·to</c>, so a clear pixel leaves the target as it was.
/// </summary>
public static class FieldPixels
{
    /// <summary>
    /// The premultiplied source laid over the target at (<paramref name="x"/>, <paramref name="y"/>), clipped
    /// to the target; fully clear source pixels are skipped.
    /// </summary>
    public static void Stamp(byte[] src, int sw, int sh, byte[] to, int toWidth, int toHeight, int x, int y)
    {
        // Clips the source rectangle to the target. A negative x or y skips the source's leading
        // columns or rows; a source entirely outside leaves both loops empty.
        var fromX = Math.Max(x, 0);
        var fromY = Math.Max(y, 0);
        var until = Math.Min(x + sw, toWidth);
        var below = Math.Min(y + sh, toHeight);

        for (var into = fromY; into < below; into++)
        {
            // Assumes tightly packed rows of 4 bytes per pixel with no stride padding in either
            // buffer.
            var s = (((into - y) * sw) + (fromX - x)) * 4;
            var p = ((into * toWidth) + fromX) * 4;

            for (var ix = fromX; ix < until; ix++)
            {
                var a = src[s + 3];
                if (a != 0)
                {
                    var inv = 255 - a;
                    for (var c = 0; c < 3; c++)
                    {
                        // Adding 127 before dividing rounds to nearest. For example, a target of
                        // 100 under alpha 128 keeps (100·127 + 127)/255 = 50. An opaque pixel (inv
                        // 0) replaces the target. Min guards channels above alpha.
                        to[p + c] = (byte)Math.Min(src[s + c] + (((to[p + c] * inv) + 127) / 255), 255);
                    }

                    to[p + 3] = (byte)Math.Min(a + (((to[p + 3] * inv) + 127) / 255), 255);
                }

                s += 4;
                p += 4;
            }
        }
    }

    /// <summary>
    /// The whole source box-averaged onto the target with its left edge at <paramref name="x"/>, its top at
    /// <paramref name="y"/>, <paramref name="w"/> pixels wide and its height in proportion.
    /// </summary>
    public static void Shrink(
        byte[] src,
        int sw,
        int sh,
        byte[] to,
        int toWidth,
        int toHeight,
        double x,
        double y,
        double w)
    {
        // Only shrinks: w must be positive and no wider than the source. NaN fails the first test.
        if (!(w > 0) || w > sw)
        {
            return;
        }

        // k is source pixels per target pixel, at least 1. For a 100×50 source drawn 25 wide, k =
        // 4 and the drawn height is 12.5.
        var k = sw / w;
        var ratio = sh / k;

        var l = Math.Max((int)Math.Floor(x), 0);
        var d = Math.Max((int)Math.Floor(y), 0);
        var r = Math.Min((int)Math.Ceiling(x + w), toWidth);
        var b = Math.Min((int)Math.Ceiling(y + ratio), toHeight);
        if (r <= l || b <= d)
        {
            return;
        }

        // Coverage is separable, so per-column and per-row taps are computed once and reused for
        // every pixel.
        var byColumn = Taps(l, r, x, k, sw);
        var byRow = Taps(d, b, y, k, sh);

        // The weights behind a full target pixel sum to k², so this turns the sums into averages.
        var inv = 1d / (k * k);

        for (var o = d; o < b; o++)
        {
            (int top, var rows) = byRow[o - d];

            if (rows.Length == 0)
            {
                continue;
            }

            for (var u = l; u < r; u++)
            {
                (int left, var cols) = byColumn[u - l];

                if (cols.Length == 0)
                {
                    continue;
                }

                double sb = 0, sg = 0, sr = 0, sa = 0;

                for (var j = 0; j < rows.Length; j++)
                {
                    var row = (((top + j) * sw) + left) * 4;

                    for (var i = 0; i < cols.Length; i++)
                    {
                        // Edge pixels that the drawn box only partly covers get smaller weight
                        // sums. They therefore end up partly transparent and blend with the
                        // target.
                        var weight = rows[j] * cols[i];
                        var s = row + (i * 4);
                        sb += src[s] * weight;
                        sg += src[s + 1] * weight;
                        sr += src[s + 2] * weight;
                        sa += src[s + 3] * weight;
                    }
                }

                sa *= inv;

                // An averaged alpha under 0.5 would round to 0.
                if (sa < 0.5)
                {
                    // Nothing of the source here: the pixel stands as it was.
                    continue;
                }

                var clear = 1d - (sa / 255d);
                var p = ((o * toWidth) + u) * 4;

                // Math.Round here rounds halves to even, unlike Stamp's integer rounding.
                to[p] = (byte)Math.Clamp(Math.Round((sb * inv) + (to[p] * clear)), 0, 255);
                to[p + 1] = (byte)Math.Clamp(Math.Round((sg * inv) + (to[p + 1] * clear)), 0, 255);
                to[p + 2] = (byte)Math.Clamp(Math.Round((sr * inv) + (to[p + 2] * clear)), 0, 255);
                to[p + 3] = (byte)Math.Clamp(Math.Round(sa + (to[p + 3] * clear)), 0, 255);
            }
        }
    }

    /// <summary>
    /// For each target pixel in [<paramref name="from"/>, <paramref name="until"/>): the first source pixel
    /// it spans and how much of each source pixel it covers, a full target pixel spanning <paramref name="k"/>.
    /// </summary>
    private static (int First, double[] Weights)[] Taps(int from, int until, double origin, double k, int size)
    {
        var taps = new (int, double[])[until - from];

        for (var o = from; o < until; o++)
        {
            // Target pixel o spans source [(o − origin)·k, (o + 1 − origin)·k), clipped to the
            // source. With origin 10.5 and k 4, pixel 10 covers [0, 2) with weights [1, 1], and
            // pixel 11 covers [2, 6) with four weights of 1.
            var a = Math.Max((o - origin) * k, 0);
            var b = Math.Min((o + 1 - origin) * k, size);

            if (b <= a)
            {
                taps[o - from] = (0, []);
                continue;
            }

            var first = (int)Math.Floor(a);
            var last = Math.Min((int)Math.Ceiling(b), size) - 1;
            var weights = new double[last - first + 1];

            for (var i = first; i <= last; i++)
            {
                // The overlap of source pixel [i, i + 1) with [a, b), so only the end weights can
                // be fractional.
                weights[i - first] = Math.Min(b, (double)i + 1) - Math.Max(a, i);
            }

            taps[o - from] = (first, weights);
        }

        return taps;
    }
}
