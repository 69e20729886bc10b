/*
 * Turns the raw page facts into one page model by first localising the challenge into the viewer's
 * time zone and counting its days. The current time then fixes the stage: finished, upcoming or
 * active, where a cancellation counts as finishing. That stage sets the cutoff for measuring the
 * user's run. The run then feeds the personal card, the final result and the best clean hours, so
 * the stage must be settled before anything reads the run.
 */
namespace CalneTo.Core.Challenges;

public static class ChallengePageLogic
{
    public const int Named = 12;

    /// Folds every page fact into the model once.
    public static ChallengePageModel Model(PageFacts f, TimeZoneInfo zone)
    {
        var c = ChallengeWindow.Local(f.Challenge, zone);
        var days = ChallengesLogic.Days(c, zone);
        long endAt = f.Now;
        // A cancel time later than the scheduled end is capped at the end, so done never lies past
        // c.End; with no cancel it stays null.
        var done = c.CancelledAt is { } k ? Math.Min(k, c.End) : (long?)null;
        Stage stage;
        // Finished is tested first, so a cancelled challenge counts as finished even before its
        // start; Held needs no cancel and a run that held every day up to just before the end, and
        // EndedOnDay is set only for a cancel.
        if (done is not null || endAt >= c.End)
            stage = new Stage.Finished(done is null && ChallengesLogic.RunOf(c, days, f.MyStreaks, (done ?? c.End) - 1, zone).HeldEveryDay,
                                       done is { } cut ? ChallengesLogic.Clamp(ChallengeDays.DayOf(c.Start, cut, zone), days) : null);
        else if (endAt < c.Start)
            stage = new Stage.Upcoming(ChallengeDays.Between(endAt, c.Start, zone));
        else
        {
            int day = ChallengesLogic.Clamp(ChallengeDays.DayOf(c.Start, endAt, zone), days);
            // Days left is the length minus the clamped current day, so day 3 of 30 leaves 27.
            stage = new Stage.Active(day, days - day);
        }
        // The run is measured to one millisecond before the end or cancel, so that instant itself
        // is not counted; before the start it stops just short of the start.
        long until = stage is Stage.Finished ? (done ?? c.End) - 1
            : stage is Stage.Upcoming ? c.Start - 1
            : endAt;
        bool preview = stage is Stage.Upcoming;
        Run run = preview ? Run.None : ChallengesLogic.RunOf(c, days, f.MyStreaks, until, zone);     // none before the starting line
        bool joined = c.Role is not ChallengeRole.Outside;
        // The first matching case wins: no card for outsiders or finished challenges; before the
        // start, the open streak's days; no current run with protection off gives Off; a current
        // run after slips gives Seed; otherwise Standing, falling back to the best run and
        // flagging a streak still open when the challenge began.
        PageYou you = !joined || stage is Stage.Finished ? null
            : preview ? new PageYou.Ready(CurrentDays(f.MyStreaks, endAt, zone))
            : run.Current is null && !f.ProtectionOn ? new PageYou.Off()
            : run.Slips.Count > 0 && run.Current is { } current ? new PageYou.Seed(current, run.Best, c.Rank)
            : new PageYou.Standing(run.Current ?? run.Best, c.Rank, c.SharedWith,
                f.MyStreaks.Any(s => s.Start < c.Start && (s.End is null || s.End >= c.Start)));
        var cohort = f.Cohort;
        int? people = cohort?.Total ?? c.People;
        ChallengeResult result = stage is Stage.Finished
            ? new ChallengeResult(run.Best, run.CleanDays, c.Rank, c.SharedWith, f.Cohort?.Standing, people)
            : null;
        bool ours = stage is not Stage.Finished;
        var next = f.Next is { } n && c.Official && n.Challenge.Id != c.Id
            ? n with { Challenge = ChallengeWindow.Local(n.Challenge, zone) }
            : null;
        // SpotsLeft never goes below zero, so a cap of 10 with 12 people gives 0; a blank note
        // becomes null; MonthStarts stays empty up to 120 days; Solo treats a missing roster
        // as one person.
        return new ChallengePageModel(
            c, IsPublic: f.IsPublic ?? c.Official, days, stage, run,
            you, preview ? null : f.Cohort, result,
            Note: f.Note?.Trim() switch { { Length: > 0 } t => t, _ => null },
            CreatedAt: f.CreatedAt, Code: f.Code,
            SpotsLeft: c.Cap is { } cap && c.People is { } taken ? Math.Max(cap - taken, 0) : null,
            Mine: c.Role == ChallengeRole.Creator,
            CanLeave: joined && ours && c.Role is not ChallengeRole.Creator,
            CanInvite: joined && ours,
            MonthStarts: days <= 120 ? Array.Empty<int>() : ChallengesLogic.MonthStarts(c.Start, days, zone),
            Offline: f.Offline,
            FetchedAt: f.Offline ? f.FetchedAt : null,
            Outside: !joined && ours,
            Now: endAt,
            StreakDay: CurrentDays(f.MyStreaks, endAt, zone),
            BestHours: preview ? null : BestHours(c, f.MyStreaks, until),
            Solo: !c.Official && people is { } one && one <= 1
                && (f.Roster?.Count ?? 1) <= 1,
            f.Roster, next, people);
    }

    /// <summary>
    /// Ranking leads only while the challenge is active, and only for a viewer who is neither
    /// outside nor solo.
    /// </summary>
    public static bool RankingFirst(ChallengePageModel m) => !m.Outside && !m.Solo && m.Stage is Stage.Active;

    /// The longest stretch they went clean inside the challenge, in whole hours.
    public static int? BestHours(Challenge c, IReadOnlyList<Span> streaks, long until)
    {
        // The value -1 means no streak overlapped the window, which yields null; open streaks are
        // cut at until. For example, an open streak begun 2 hours before the start, with until 30
        // hours after the start, gives 30.
        long best = -1;
        foreach (var h in streaks)
        {
            long s = Math.Max(h.Start, c.Start), e = Math.Min(Math.Min(h.End ?? until, until), c.End);
            if (e > s) best = Math.Max(best, e - s);
        }
        return best >= 0 ? (int)(best / 3_600_000L) : null;
    }

    /// The unbroken stretch covering now, in days.
    public static int? CurrentDays(IReadOnlyList<Span> streaks, long now, TimeZoneInfo zone) =>
        streaks.LastOrDefault(s => s.End is null && s.Start <= now) is { Start: var start }
            ? ChallengeDays.Between(start, now, zone) : null;
}

public sealed record RibbonLabel(int Day, string Text, RibbonTone Tone = RibbonTone.Quiet);
