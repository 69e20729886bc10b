/*
 * Lays out one dot per challenge day, giving each a look from the page model's stage and the
 * user's run, and places landmark days by the challenge length alone. The ribbon reuses both
 * results for its marks, labels and last-week band.
 */
namespace CalneTo.Core.Challenges;

public static class ChallengePathLogic
{
    /// <summary>
    /// For 30 days the landmarks are week 7, half 15 and last week 24; for 20 days only 7 and 10;
    /// under 14 days there are none.
    /// </summary>
    public static IReadOnlyDictionary<int, Landmark> Landmarks(int days)
    {
        var landmarks = new Dictionary<int, Landmark>();
        if (days >= 14) landmarks[7] = Landmark.Week;
        if (days >= 20) landmarks[(days + 1) / 2] = Landmark.Half;     // odd counts have no true middle
        if (days >= 21) landmarks[days - 6] = Landmark.LastWeek;
        return landmarks;
    }

    public static IReadOnlyList<PathDay> Days(ChallengePageModel m, TimeZoneInfo zone)
    {
        // Clean runs have inclusive ends, so a run from 3 to 5 adds days 3, 4 and 5.
        var kept = m.Run.Clean.SelectMany(r => Enumerable.Range(r.Start, r.End - r.Start + 1)).ToHashSet();
        var landmark = Landmarks(m.Days);
        int? day = m.Stage is Stage.Active a ? a.Day : null;
        int? ended = m.Stage is Stage.Finished f ? f.EndedOnDay : null;
        bool upcoming = m.Stage is Stage.Upcoming;
        // For the Off card, days go Off from the day after the last kept day up to today, or up to
        // the full length when not active. For example, kept through day 4 on day 9 gives Off from
        // 5; with nothing kept, Off starts at 1.
        int? stops = m.You is PageYou.Off ? kept.Where(d => d <= (day ?? m.Days)).DefaultIfEmpty(0).Max() + 1 : null;
        var date = ChallengeDays.LocalDate(m.Challenge.Start, zone);
        // At least one dot is drawn even when the length is zero.
        return [.. Enumerable.Range(1, Math.Max(m.Days, 1)).Select(d =>
        {
            // Order sets priority: days past a cancel show as missed before today is checked, and
            // a slip shows instead of clean on the same day.
            DayLook look = upcoming ? DayLook.Ahead
                : ended is int done && d > done ? DayLook.Missed   // the end date not drawn through as kept
                : d == day ? DayLook.Today
                : day is int t && d > t ? DayLook.Ahead  // don't know future days
                : m.Run.Slips.Contains(d) ? DayLook.Seed
                : kept.Contains(d) ? DayLook.Clean
                : stops is int stop && d >= stop ? DayLook.Off
                : DayLook.Missed;
            var next = new PathDay(d, ChallengeDays.StartOf(date, zone), look, landmark.TryGetValue(d, out var l) ? l : null, d == m.Days);
            date = date.AddDays(1);   // each dot sits on local midnight, also across DST changes
            return next;
        })];
    }
}
