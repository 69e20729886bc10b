/*
 * Turns a habit's streak spans into a grid of local days for one rolling or calendar year. Grid
 * clips and merges the spans through Merge. It then walks day by day from the first day of week on
 * or before the start, measuring each day's overlap with the merged spans and grading it through
 * Level. Years runs the same Merge to pick which past calendar years to offer. RecentStart gives
 * both the same left edge of the rolling year.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalneTo.Core.Community.People;

namespace CalneTo.Core.Me;

/// <summary>
/// The streak calendar as the page draws one: fixed seven-day columns, leading blanks
/// up to the start of week, each cell a bucket of local time carrying what little
/// presentation needs. These types keep the maths free of UI; the page renders.
/// </summary>
public sealed record CalendarGrid(
    IReadOnlyList<CalendarDay[]> Columns,
    IReadOnlyList<(int Column, DateTime First)> Months,
    DateTime From,
    DateTime To,
    int StreakDays,
    int Focus);

/// <summary>
/// How much of a local day a streak filled, bucketed five ways. Thresholds read like
/// the four-quarter picture of a day; data stays honest, the image presentation does
/// not.
/// </summary>
public static class CalendarLogic
{
    public const int Levels = 5;

    /// <summary>
    /// Grades covered time against the day's own length, so a day the clock shortens or lengthens
    /// is measured against its real length. On a 24-hour day, 6 hours gives 1, 12 gives 2, 18 gives
    /// 3 and 19 gives 4. Multiplying rather than dividing keeps the quarter boundaries exact, and
    /// each boundary belongs to the lower level.
    /// </summary>
    public static int Level(TimeSpan covered, TimeSpan length)
    {
        if (covered <= TimeSpan.Zero || length <= TimeSpan.Zero) return 0;
        if (covered * 4 <= length) return 1;
        if (covered * 2 <= length) return 2;
        if (covered * 4 <= length * 3) return 3;
        return 4;
    }

    /// <summary>
    /// Clips at now — a streak still running paints up to the present, never over
    /// time that hasn't happened — then orders the spans and merges those that
    /// overlap or touch.
    /// </summary>
    public static IReadOnlyList<StreakSpan> Merge(IEnumerable<StreakSpan> spans, DateTimeOffset now)
    {
        var ordered = spans
            .Select(s => new StreakSpan(s.Start, s.End < now ? s.End : now))
            .Where(s => s.End > s.Start)
            .OrderBy(s => s.Start);
        var merged = new List<StreakSpan>();
        foreach (var s in ordered)
        {
            // Touching counts as overlapping, so spans that end and start at the same instant
            // become one; a span wholly inside the last one leaves its end unchanged.
            if (merged.Count > 0 && s.Start <= merged[^1].End)
                merged[^1] = new StreakSpan(merged[^1].Start, s.End > merged[^1].End ? s.End : merged[^1].End);
            else
                merged.Add(s);
        }
        return merged;
    }

    // The rolling year ends at the local day itself; the left edge is the first day
    // of the month eleven earlier.
    public static DateTime RecentStart(DateTime today) => new DateTime(today.Year, today.Month, 1).AddMonths(-11);

    /// <summary>
    /// The grid. <paramref name="year"/> is null for the rolling year or a calendar
    /// year number, clamped to today at the right edge. Columns begin on the
    /// user's first day of week, so no column is ragged.
    /// </summary>
    public static CalendarGrid Grid(IEnumerable<StreakSpan> spans, DateTimeOffset now, TimeZoneInfo zone,
        DayOfWeek firstDay, int? year = null)
    {
        // Local instants through the zone's offset at that instant, stepping past a
        // time the clock skips instead of letting the day vanish.
        DateTimeOffset Instant(DateTime localDay)
        {
            var at = DateTime.SpecifyKind(localDay, DateTimeKind.Unspecified);
            // Steps in half-hour jumps until the local time exists, so a day whose midnight the
            // clock skips starts at the first valid moment after it.
            for (; zone.IsInvalidTime(at); at = at.AddMinutes(30)) { }
            return new DateTimeOffset(at, zone.GetUtcOffset(at));
        }

        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var from = year.HasValue ? new DateTime(year.Value, 1, 1) : RecentStart(today);
        var to = year.HasValue ? Min(today, new DateTime(year.Value, 12, 31)) : today;
        if (from > today) { from = RecentStart(today); to = today; } // a year that has not begun yet
        var merged = Merge(spans, now);

        // Backs up to the first day of week so every column starts on it; the days before from are
        // skipped below and stay at the array default.
        var cursor = from;
        while (cursor.DayOfWeek != firstDay) cursor = cursor.AddDays(-1);
        var columns = new List<CalendarDay[]>();
        var months = new List<(int, DateTime)>();
        int active = 0, focus = -1, index = 0;
        while (cursor <= to)
        {
            var column = new CalendarDay[7];
            for (var i = 0; i < 7; i++, cursor = cursor.AddDays(1))
            {
                if (cursor < from || cursor > to) continue; // leading blanks and the closing week
                if (cursor.Day == 1) months.Add((columns.Count, cursor)); // every month with a day in view
                // Each day's bounds are consecutive local midnights, so length is the real span of
                // that local day.
                var start = Instant(cursor);
                var end = Instant(cursor.AddDays(1));
                while (index < merged.Count && merged[index].End <= start) index++;
                // index only moves forward, which holds because days ascend and merged is sorted
                // and disjoint; spans ending at or before this day's start are never looked at
                // again. The loop adds each later span's part inside the day.
                var covered = TimeSpan.Zero;
                for (var j = index; j < merged.Count && merged[j].Start < end; j++)
                    covered += (merged[j].End < end ? merged[j].End : end)
                             - (merged[j].Start > start ? merged[j].Start : start);
                var length = end - start;
                // Keeps covered between zero and the day's length, the range Level grades.
                if (covered < TimeSpan.Zero) covered = TimeSpan.Zero;
                if (covered > length) covered = length;
                // StreakDays counts every day with any coverage, and focus ends on the last column
                // that had one.
                if (covered > TimeSpan.Zero) { active++; focus = columns.Count; }
                column[i] = new CalendarDay(start, length, covered, Level(covered, length), cursor == today);
            }
            columns.Add(column);
        }
        // With no covered day in view, focus falls to the last column, or zero for an empty grid.
        return new CalendarGrid(columns, months, from, to, active, focus >= 0 ? focus : Math.Max(columns.Count - 1, 0));
    }

    static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    /// <summary>
    /// The calendar-year choices, current year first: every year a span reaches into
    /// on the device's clock, up to ten back — a span can straddle a year boundary,
    /// so a single span may open two choices. Empty when the device has never timed
    /// a span before the rolling year the grid already shows.
    /// </summary>
    public static IReadOnlyList<int> Years(IEnumerable<StreakSpan> spans, DateTimeOffset now, TimeZoneInfo zone)
    {
        var merged = Merge(spans, now);
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        // Empty when there are no spans or the earliest starts on or after the rolling year's
        // first day, since the recent grid already shows all of them.
        if (merged.Count == 0 || TimeZoneInfo.ConvertTime(merged[0].Start, zone).DateTime >= RecentStart(today))
            return Array.Empty<int>();
        var years = new SortedSet<int>(); // descending when read backwards
        foreach (var s in merged)
        {
            var first = TimeZoneInfo.ConvertTime(s.Start, zone).Year;
            // One tick before the end keeps a span that stops exactly at a year's first midnight
            // from opening that year; years after today's are never added.
            var last = TimeZoneInfo.ConvertTime(s.End.AddTicks(-1), zone).Year;
            for (var y = first; y <= last && y <= today.Year; y++) years.Add(y);
        }
        // Reading the ascending set backwards gives newest first, and Take keeps the ten most
        // recent.
        return years.Reverse().Take(10).ToArray();
    }
}
