/*
 * Builds the summary ribbon from the path days. Each day becomes a mark, clean runs become bars,
 * and landmarks and stage become labels. The last-week landmark becomes a band reaching the final
 * day.
 */
namespace CalneTo.Core.Challenges;

public sealed record ChallengeRibbon(IReadOnlyList<RibbonMark> Marks, IReadOnlyList<RibbonLabel> Labels,
    IReadOnlyList<(int From, int To)> Runs, (int From, int To)? Band, int? EmberDay)
{
    public static ChallengeRibbon Of(ChallengePageModel m, TimeZoneInfo zone)
    {
        var days = ChallengePathLogic.Days(m, zone);
        int n = days.Count;
        int? day = m.Stage is Stage.Active a ? a.Day : null;
        bool preview = m.Stage is Stage.Upcoming;
        bool finished = m.Stage is Stage.Finished;
        bool inside = m.Challenge.Role != ChallengeRole.Outside;
        // Held needs a held finish, a viewer not flagged outside, and a role inside the challenge.
        bool held = m.Stage is Stage.Finished f && f.Held && !m.Outside && inside;

        // Today and Ahead are matched first, so outsiders still see them; every other look shows
        // as missed for outsiders.
        var marks = days.Select(d => d.Look switch
            {
                DayLook.Today => RibbonMark.Today,
                DayLook.Ahead => RibbonMark.Ahead,

                _ when !inside => RibbonMark.Missed,

                DayLook.Clean => RibbonMark.Kept,
                DayLook.Seed => RibbonMark.Seed,
                DayLook.Off => RibbonMark.Off,
                DayLook.Missed => RibbonMark.Missed,
                _ => RibbonMark.Missed
            }).ToList();

        var runs = new List<(int From, int To)>();
        if (inside)
        {
            foreach (var r in m.Run.Clean)
            {
                // Runs are clipped to the ribbon's days, from 1 to n.
                int from = Math.Max(r.Start, 1), to = Math.Min(r.End, n);
                // A run ending yesterday while a current run exists is stretched to today, so 2–6
                // on day 7 becomes 2–7.
                if (day is int today && to == today - 1 && m.Run.Current is not null)
                    to = today;   // a run still going reaches today
                // Single-day runs get no bar.
                if (to - from + 1 > 1)
                    runs.Add((from, to));
            }
        }

        // A preview's first label carries the start's weekday and date, marked in the today tone.
        var labels = new List<RibbonLabel>
        {
            preview ? new RibbonLabel(1, "Day 1 · " + ChallengeFormat.WeekdayDate(m.Challenge.Start, zone, year: false), RibbonTone.Today)
                    : new RibbonLabel(1, Languages.Lang.T("Day 1"))
        };

        var landmarks = ChallengePathLogic.Landmarks(m.Days);
        // Only Week and Half get labels, and only strictly between day 1 and the last day; the
        // last week appears as the band instead.
        foreach (var (d, l) in landmarks.OrderBy(kv => kv.Key))
            if (d > 1 && d < days.Count)
                if (l == Landmark.Week) labels.Add(new RibbonLabel(d, Languages.Lang.T("One week in")));
                else if (l == Landmark.Half) labels.Add(new RibbonLabel(d, Languages.Lang.T("Halfway")));

        if (day is int td) labels.Add(new RibbonLabel(td, Languages.Lang.T("Today"), RibbonTone.Today));
        if (m.Stage is Stage.Finished fin && fin.EndedOnDay is { } end && end < n)
            labels.Add(new RibbonLabel(end, Languages.Lang.T("Ended early")));
        // A one-day challenge gets no finish label, so day 1 is not labelled twice.
        if (n > 1)
            labels.Add(held ? new RibbonLabel(n, Languages.Lang.T("Held"), RibbonTone.Done)
                            : new RibbonLabel(n, Languages.Lang.T("Finish")));

        int? band = landmarks.Where(kv => kv.Value is Landmark.LastWeek).Select(kv => (int?)kv.Key).FirstOrDefault();
        // Labels are sorted by day; the ember sits on today while active, on day 1 before the
        // start, and is absent once finished.
        return new ChallengeRibbon(marks,
                   new List<RibbonLabel>(labels.OrderBy(l => l.Day)),
                   runs,
                   band is int b ? (b, n) : null,
                   finished ? null : day ?? 1);
    }
}
