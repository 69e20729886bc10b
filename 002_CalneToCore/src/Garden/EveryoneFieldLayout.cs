/*
 * Turns per-participant plant counts into an immutable layout of bed spans across the field width,
 * plant rectangles on a grid, and the rectangle of the viewer's own plant. Make first splits the
 * width with BedsFor and caps the counts with Scaled, then sizes a grid of cells whose rows grow
 * taller down the field. Each bed keeps its lowest-priority cells, and those cells are offset by
 * per-cell hash values into plants. YouPlant then picks one of those plants for the viewer's bed.
 * Cell positions, priorities and jitter depend only on bed, row and column indices and the
 * geometry, so identical inputs always give an equal layout.
 */
namespace CalneTo.Core.Garden;

/// <summary>
/// The communal meadow: every mind's plants in one field, one bed for each mind.
///
/// The layout is <b>deterministic</b> and <b>order-independent</b>. A plant's place comes from its bed
/// and its cell, hashed, so it sits in the same spot whoever else has carved while you watched. The
/// layout <b>is</b> the callers' cache key: it is an <b>immutable value</b>, compared by what it holds.
/// </summary>
public sealed record EveryoneFieldLayout(double Width, double Height,
    IReadOnlyList<BedSpan> Beds, IReadOnlyList<EveryoneFieldLayout.Plant> Plants, FieldRect? You)
{
    /// <summary>The rim between two minds' beds.</summary>
    public const double Gap = 6.0;
    /// <summary>No mind gets a sliver even in the busiest garden.</summary>
    public const double MinBed = 56.0;
    /// <summary>Above this many plants in all, each bed's count is scaled down in proportion.</summary>
    public const int MaxDrawn = 60_000;

    /// <summary>
    /// The record's own equality would compare the two lists by reference, so this compares their
    /// elements in order.
    /// </summary>
    public bool Equals(EveryoneFieldLayout? other) =>
        other is not null && Width == other.Width && Height == other.Height && You == other.You
        && Beds.SequenceEqual(other.Beds) && Plants.SequenceEqual(other.Plants);

    /// <summary>
    /// Only the list counts are hashed, which keeps equal layouts hashing alike without walking
    /// every plant.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Width, Height, Beds.Count, Plants.Count);

    /// <summary>
    /// Divide the field's width among the beds: each gets <see cref="MinBed"/> plus a share of what is
    /// left in proportion to its count, with <see cref="Gap"/> between them, scaled to fill the width.
    /// </summary>
    public static IReadOnlyList<BedSpan> BedsFor(IReadOnlyList<int> counts, double width)
    {
        if (counts.Count == 0 || width <= 0) return [];
        // Negative counts count as zero, and the total is at least 1, so the division below never
        // divides by zero even when no bed has plants.
        var total = Math.Max(counts.Sum(c => Math.Max(c, 0)), 1);
        // When the minimum widths and gaps overflow the field, free is zero, every bed starts at
        // MinBed and the factor below shrinks them all alike.
        var free = Math.Max(width - Gap * (counts.Count - 1) - MinBed * counts.Count, 0);
        // For counts [1, 3] and width 200: free = 200 - 6 - 112 = 82, raw = [76.5, 117.5], drawn =
        // 200, factor 1, beds [0, 76.5] and [82.5, 200].
        var raw = counts.Select(c => MinBed + free * Math.Max(c, 0) / total).ToList();
        var drawn = raw.Sum() + Gap * (counts.Count - 1);
        // Scaling both widths and gaps by width / drawn makes the last bed's upper edge land on
        // the width.
        var factor = drawn > 0 ? width / drawn : 1.0;
        double lower = 0;
        List<BedSpan> beds = new(raw.Count);
        foreach (var w in raw)
        {
            beds.Add(new BedSpan(lower, lower + w * factor));
            // The next bed starts one scaled gap past this one's upper edge.
            lower += (w + Gap) * factor;
        }

        return beds;
    }

    public static EveryoneFieldLayout Make(
        IReadOnlyList<int> counts, double width, double height, int? you)
    {
        var beds = BedsFor(counts, width);
        // Too small a field, or no positive count, still yields the bed spans but no plants and no
        // viewer rectangle.
        if (width <= 40 || height <= 40 || !counts.Any(c => c > 0))
            return new EveryoneFieldLayout(width, height, beds, [], null);

        var drawn = Scaled(counts);
        double h = height;

        // Start from the scale at which each bed's cells would just hold its plants with a little room
        // to spare, then shrink the grid until every bed has a cell for each plant it draws.
        var room = Capacity(Grid(1.0));
        var cellHeight = 3.0;
        for (var b = 0; b < drawn.Length; b++)
            if (drawn[b] > 0)
                cellHeight = Math.Min(cellHeight, Math.Sqrt(room[b] / (drawn[b] * 1.06)));
        cellHeight = Math.Max(cellHeight, 0.2);

        var grid = Grid(cellHeight);
        var capacity = Capacity(grid);
        // At most 12 passes of 4% shrinking each; a bed still short of cells afterwards simply
        // draws fewer plants, because Take stops at the cells it has.
        for (var pass = 0; pass < 12 && Enumerable.Range(0, drawn.Length).Any(i => capacity[i] < drawn[i]); pass++)
        {
            cellHeight *= 0.96;
            grid = Grid(cellHeight);
            capacity = Capacity(grid);
        }

        // Each bed keeps its cells of lowest priority hash, as many as it draws; the field is then
        // ordered top to bottom, left to right.
        var perBed = new List<int>[counts.Count];
        for (var b = 0; b < perBed.Length; b++) perBed[b] = [];
        for (var i = 0; i < grid.Count; i++) perBed[grid[i].Bed].Add(i);
        // Sorting by hash priority picks a stable, scattered subset of each bed's cells instead of
        // filling the top rows first.
        List<int> chosen = new(drawn.Sum());
        for (var b = 0; b < perBed.Length; b++)
            chosen.AddRange(perBed[b]
                .OrderBy(i => grid[i].Priority)
                .Take(drawn[b]));
        // The result lists plants row by row from the top, with plants further down the field
        // later in the list.
        chosen = chosen.OrderBy(i => grid[i].Y).ThenBy(i => grid[i].X).ToList();
        List<Plant> plants = new(chosen.Count);
        foreach (var i in chosen)
        {
            var a = grid[i];
            // Horizontal jitter is within plus or minus 0.35 of a column step, and vertical jitter
            // within 0.09 of the size times the scale, so neighbours rarely land on each other.
            var x = a.X + (a.Jitter(1) - 0.5) * a.Step * 0.7;
            var y = a.Y + (a.Jitter(2) - 0.5) * a.Size * 0.18 * cellHeight;
            var spanY = a.Size * 132.0 / 124.0;
            // The rectangle is the row size wide, spanY tall, and its bottom edge sits at the
            // jittered y.
            plants.Add(new Plant(a.Bed, new FieldRect(x - a.Size / 2, y - spanY, a.Size, spanY)));
        }

        return new EveryoneFieldLayout(width, height, beds, plants,
            you is { } youBed ? YouPlant(youBed, plants, beds, h) : null);

        // Plants grow larger towards the foot of the field.
        double RowHeight(double top) =>
            h * (0.0157 + 0.0523 * Math.Pow(Math.Clamp(top / h, 0, 1), 1.25));

        // Builds rows from 2 to h - 2, laying columns across every bed that draws plants, with the
        // row advance shrinking as the scale does.
        List<Cell> Grid(double scale)
        {
            List<Cell> cells = new((int)(drawn.Sum() * 1.3));
            double top = 2;
            var row = 0;
            while (top < h - 2)
            {
                var size = RowHeight(top);
                var step = size * 0.56 * scale;
                for (var bed = 0; bed < beds.Count; bed++)
                {
                    if (drawn[bed] <= 0) continue;
                    var left = beds[bed].Lower + step / 2;
                    var col = 0;
                    // A column is added only while more than a quarter step of the bed remains
                    // past its centre.
                    while (left < beds[bed].Upper - step / 4)
                    {
                        cells.Add(new Cell(top, left, size, step, bed, row, col));
                        left += step;
                        col++;
                    }
                }

                top += size * 0.3 * scale;
                row++;
            }

            return cells;
        }

        // Counts the cells falling in each bed, indexed like counts.
        int[] Capacity(List<Cell> cells)
        {
            var perBedCount = new int[counts.Count];
            foreach (var cell in cells) perBedCount[cell.Bed]++;
            return perBedCount;
        }
    }

    /// <summary>Each bed's plant count, scaled down in proportion when the total exceeds
    /// <see cref="MaxDrawn"/>; a bed with any plants keeps at least one.</summary>
    static int[] Scaled(IReadOnlyList<int> counts)
    {
        // Summing as long keeps very large counts from overflowing.
        var total = counts.Sum(c => (long)Math.Max(c, 0));
        if (total <= MaxDrawn) return counts.Select(c => Math.Max(c, 0)).ToArray();
        // Counts [90000, 30000] give total 120000 and become [45000, 15000]; rounding and the
        // minimum of 1 can push the sum slightly above MaxDrawn.
        return counts.Select(c => c <= 0 ? 0 : Math.Max(1, (int)Math.Round(c * (double)MaxDrawn / total,
            MidpointRounding.AwayFromZero))).ToArray();
    }

    /// <summary>Where the viewer's plant is: the one in their own bed nearest its middle, preferring
    /// those standing in the band near the foot of the field. <c>null</c> when the bed is not in the
    /// view or holds no plant.</summary>
    static FieldRect? YouPlant(int bed, List<Plant> plants, IReadOnlyList<BedSpan> beds, double h)
    {
        if (bed < 0 || bed >= beds.Count) return null;
        var mid = (beds[bed].Lower + beds[bed].Upper) / 2;
        var own = plants.Where(p => p.Bed == bed).ToList();
        // The band holds plants whose bottom edge lies between 78% and 92% of the field height;
        // without any there, every plant in the bed is a candidate.
        var under = own.Where(p => p.Rect.MaxY > h * 0.78 && p.Rect.MaxY < h * 0.92).ToList();
        var rows = under.Count > 0 ? under : own;
        return rows.Count == 0 ? null : rows.MinBy(p => Math.Abs(p.Rect.MidX - mid))!.Rect;
    }

    /// <summary>A mind's seated plant: its bed and where it stands.</summary>
    public readonly record struct Plant(int Bed, FieldRect Rect);

    /// <summary>One place on the grid a plant may take.</summary>
    private readonly record struct Cell(double Y, double X, double Size, double Step, int Bed, int Row, int Col)
    {
        /// <summary>The order in which a bed's cells are filled.</summary>
        public double Priority => Hash(0);

        /// <summary>
        /// Salt 0 is used for priority and salts 1 and 2 for the x and y jitter, so the three
        /// values vary independently.
        /// </summary>
        public double Jitter(ulong salt) => Hash(salt);

        /// <summary>A uniform value in [0, 1) from the cell's bed, row and column.</summary>
        double Hash(ulong salt)
        {
            // The multiplications are meant to wrap around on overflow.
            unchecked
            {
                var mixed = Bed * -7046029254386353131L ^ Row * -4658895280553007687L
                    ^ Col * -7723592293110705685L ^ (long)salt * -2960836687051489901L;
                mixed = (mixed ^ mixed >>> 30) * -4658895280553007687L;
                mixed = (mixed ^ mixed >>> 27) * -7723592293110705685L;
                // The top 53 bits divided by 2^53 give a double in [0, 1) with no rounding up to
                // 1.
                return (ulong)((mixed ^ mixed >>> 31) >>> 11) / (double)(1UL << 53);
            }
        }
    }
}
