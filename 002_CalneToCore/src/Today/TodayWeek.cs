/*
 * Builds the seven-day strip ending today in the given time zone, with a status, a letter and a
 * spoken label for each day. Past runs and the current streak become millisecond spans, and the
 * current one is left open-ended. A past day is clean only when a single span covers it from local
 * midnight to the next. Today is never judged clean and shows as protected or plain today.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Streak;

namespace CalneTo.Core.Today;

/// <summary>The seven-day strip under the flame: a day is clean if a streak covers it whole.</summary>
public sealed record TodayWeekStrip(
    IReadOnlyList<WeekDay> Days, IReadOnlyList<string> Letters, string Spoken);

public static class TodayWeek
{
    // Used for English; other languages take the current culture's names.
    private static readonly string[] Letters =
        ["S", "M", "T", "W", "T", "F", "S"];
    private static readonly string[] Names =
        ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

    /// <summary>
    /// Index 0 is Sunday, which matches the DayOfWeek cast in Week.
    /// </summary>
    public static string Letter(int weekday)
        => Lang.Current == "en"
            ? Letters[weekday]
            : System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortestDayNames[weekday];

    public static string Name(int weekday)
        => Lang.Current == "en"
            ? Names[weekday]
            : System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.DayNames[weekday];

    /// <summary>A day covered by a run or the current streak reads as clean.</summary>
    public static TodayWeekStrip Week(
        DateTimeOffset? streakStart, IReadOnlyList<PastStreak> past,
        bool isProtected, DateTimeOffset now, TimeZoneInfo zone)
    {
        var spans = (past ?? [])
            .Select(p => (p.StartMs, p.EndMs)).ToList();
        // long.MaxValue leaves the current streak open, so it covers every day since it began.
        if (streakStart is { } s) spans.Add((s.ToUnixTimeMilliseconds(), long.MaxValue));
        var local = TimeZoneInfo.ConvertTime(now, zone);
        var today = local.Date;
        var days = new List<WeekDay>(7);
        var letters = new List<string>(7);
        var spoken = new List<string>(7);
        for (var i = 6; i >= 0; i--)
        {
            var day = today.AddDays(-i);
            var weekday = (int)day.DayOfWeek;
            letters.Add(Letter(weekday));
            if (i == 0)
            {
                days.Add(isProtected ? WeekDay.Today : WeekDay.TodayOff);
                spoken.Add(Lang.T("Today"));
            }
            else
            {
                var from = Midnight(day, zone);
                var to = Midnight(day.AddDays(1), zone);
                // Two back-to-back runs that each cover half a day don't make the day clean,
                // because one span must hold both ends.
                var clean = spans.Any(sp => sp.Item1 <= from && sp.Item2 >= to);
                days.Add(clean ? WeekDay.Clean : WeekDay.Slip);
                spoken.Add(clean ? Lang.F("{0}, clean", Name(weekday)) : Name(weekday));
            }
        }
        return new(days, letters, string.Join(", ", spoken));
    }

    /// <summary>
    /// Takes the zone's offset on that date, so a day that crosses a clock change spans 23 or 25
    /// hours.
    /// </summary>
    private static long Midnight(DateTime day, TimeZoneInfo zone)
        => new DateTimeOffset(day, zone.GetUtcOffset(day)).ToUnixTimeMilliseconds();

    public static string Open(string spoken) => Lang.F("{0}. Open your streak", spoken);
}
