/*
 * Turns the fetched challenges into the challenges page. Model reads every challenge in the room's
 * zone and has Cards split the player's own into running, upcoming and ended cards. It adds
 * official ones the player is outside of as open cards, then picks the month's card, the recent
 * results and the tab's unread days. Cards and Results share RunOf, which turns the player's
 * streak spans into held days, slips and stretches over one challenge's window. Times are
 * millisecond counts, and days count from 1 within a window, clamped to its length.
 */
using CalneTo.Core.Kip;

namespace CalneTo.Core.Challenges;

// The rules that read the fetched challenges and lay them out the way the screens draw them:
// the cards, the month's card, the recent results and the days the tab has not shown yet.
public static class ChallengesLogic
{
    // How many days back a finished challenge still shows among the recent results.
    public const long RecentDays = 7L;

    // How many past days the tab reaches back at most.
    public const int TabDays = 5;

    // The page the shells draw.
    public static ChallengesModel Model(ChallengesFacts f, TimeZoneInfo zone)
    {
        var now = f.Now;
        // Every challenge read in the room's own zone, and the ones the player is in.
        var all = f.Challenges.Select(c => ChallengeWindow.Local(c, zone)).ToList();
        // Only challenges the player is in get running, upcoming or ended cards; outside ones can
        // only become open cards below.
        var mine = all.Where(c => c.Role != ChallengeRole.Outside).ToList();
        var (activeCards, upcomingCards, endedCards) = Cards(mine, f, zone);
        // The official challenges the player is not in that are not cancelled and not over yet.
        var openCards = all
            .Where(c => c.Official && c.Role == ChallengeRole.Outside && c.CancelledAt is null &&
                now < c.End)
            .OrderBy(c => c.Start)
            .Select(c =>
            {
                // The open card's day is clamped like Clamp does, to 1 through days, and is 0
                // before the challenge starts.
                var days = Days(c, zone);
                var started = now >= c.Start;
                return (ChallengeCard)new ChallengeCard.Open(
                    c, days, started, started ? Math.Min(Math.Max(ChallengeDays.DayOf(c.Start, now, zone), 1), days) : 0);
            })
            .ToList();
        // The month is the official challenge you are in that ends first, else an official one
        // already running.
        var month =
            activeCards.Where(a => a.Challenge.Official).OrderBy(a => a.Challenge.End).FirstOrDefault() ??
            openCards.FirstOrDefault(o => o is ChallengeCard.Open { Started: true });
        // What is starting soon: the official ones you joined and the official ones not started.
        var upcoming = upcomingCards
            .Where(u => u.Challenge.Official)
            .Concat(openCards.Where(o => o is ChallengeCard.Open { Started: false }))
            .OrderBy(c => c.Challenge.Start)
            .ToList();
        // The other cards: the running ones bar the month's own, then your own upcoming ones.
        var monthIsActive = month is ChallengeCard.Active;
        // The month's card is dropped from the rest only when it is a running card of the
        // player's; an open month card never sits in activeCards.
        var rest = activeCards
            .Where(a => a.Id != month?.Id || !monthIsActive)
            .OrderBy(a => a.Challenge.End)
            .Concat(upcomingCards.Where(c => !c.Challenge.Official).OrderBy(u => u.Challenge.Start))
            .ToList();
        // Latest finish first, so the recent results and the waiting card come from the newest
        // end.
        var held = endedCards.OrderByDescending(FinishedAt).ToList();
        // Seven days in milliseconds is 7 × 86,400,000 = 604,800,000, so a card that finished six
        // days ago stays and one from eight days ago drops. Of these, the waiting card is the
        // first Held or Best card, never a cancelled one, that has no finished note; when there
        // are no seen notes at all, the newest such card waits.
        var fortnight = held.Where(d => now - FinishedAt(d) < RecentDays * 24 * 60 * 60 * 1000).ToList();
        // The first recent result that ran its course and whose finish the player has not seen:
        // it is held back from the recent list to be revealed.
        var waiting = fortnight.FirstOrDefault(card =>
            card is not ChallengeCard.Ended &&
            (f.Seen is not { } seen ||
             !seen.TryGetValue(card.Id, out var note) || !note.Finished));
        // The current run in days.
        var current = ChallengePageLogic.CurrentDays(f.MyStreaks, now, zone);
        // The month's days the tab has not shown since the last one opened.
        TabMoment? tab = null;
        // The tab needs both a running month card and a record of tab days seen; a challenge
        // missing from that record gives a null day, and Moment then returns null.
        if (month is ChallengeCard.Active run && f.TabSeen is { } tabSeen)
        {
            var last = tabSeen.TryGetValue(month.Id, out var d) ? (int?)d : null;
            tab = Moment(run, last);
        }
        // The page is thin when signed out, or when the player is in no challenge and no month's
        // card was found. Results counts every ended card, not just the recent ones.
        return new ChallengesModel(
            FirstTime: !f.SignedIn || (mine.Count == 0 && month is null),
            Month: month,
            Yours: rest,
            NextUp: upcoming,
            Recent: fortnight.Where(r => r.Id != waiting?.Id).ToList(),
            Results: held.Count,
            StreakDay: current,
            Result: waiting,
            TabMoment: tab);
    }

    // The cards a set of the player's challenges draws as: running, upcoming and ended. A
    // cancelled one is ended at the moment it was cancelled.
    internal static (List<ChallengeCard> Active, List<ChallengeCard> Upcoming, List<ChallengeCard> Ended) Cards(
        IReadOnlyList<Challenge> mine, ChallengesFacts f, TimeZoneInfo zone)
    {
        var now = f.Now;
        var active = new List<ChallengeCard>();
        var upcoming = new List<ChallengeCard>();
        var ended = new List<ChallengeCard>();
        foreach (var c in mine)
        {
            var days = Days(c, zone);
            // A cancelled challenge always becomes an Ended card, even before its start or after
            // its end, and a cancellation after the end counts as the end.
            if (c.CancelledAt is { } stopped)
            {
                var whenStopped = Math.Min(stopped, c.End);
                // The run is measured only up to now when the cancellation still lies ahead.
                var run = RunOf(c, days, f.MyStreaks, Math.Min(now, whenStopped), zone);
                ended.Add(new ChallengeCard.Ended(c, Clamp(ChallengeDays.DayOf(c.Start, whenStopped, zone), days), run.Best));
            }
            else if (now < c.Start)
                upcoming.Add(new ChallengeCard.Upcoming(c, days, ChallengeDays.Between(now, c.Start, zone), c.End - 1));
            else if (now >= c.End)
            {
                // End is exclusive, so End - 1 is the last moment inside the window and the run
                // covers every day of it.
                var run = RunOf(c, days, f.MyStreaks, c.End - 1, zone);
                if (run.HeldEveryDay)
                    ended.Add(new ChallengeCard.Held(c, days));
                else
                    ended.Add(new ChallengeCard.Best(c, days, run.Best));
            }
            else
            {
                // The day a running card shows is clamped to 1 through days, and days - day is the
                // number of days left. Month marks are computed only for challenges longer than
                // 120 days.
                var day = Clamp(ChallengeDays.DayOf(c.Start, now, zone), days);
                var run = RunOf(c, days, f.MyStreaks, now, zone);
                active.Add(new ChallengeCard.Active(
                    c, day, days, days - day, run,
                    PeopleOf(c), YouOf(run, c, f.ProtectionOn),
                    days > 120 ? MonthStarts(c.Start, days, zone) : Array.Empty<int>()));
            }
        }
        return (active, upcoming, ended);
    }

    // The finished challenges, latest first, with how many were held and how many were made by
    // the player.
    public static ResultsModel Results(ChallengesFacts f, TimeZoneInfo zone)
    {
        // Results builds the same ended cards as Model, over the whole history rather than the
        // seven-day window.
        var cards = Cards(
                f.Challenges.Select(c => ChallengeWindow.Local(c, zone)).Where(c => c.Role != ChallengeRole.Outside).ToList(),
                f, zone)
            .Ended.OrderByDescending(FinishedAt).ToList();
        return new ResultsModel(
            cards,
            cards.Count(c => c is ChallengeCard.Held),
            cards.Count(c => c.Challenge.Role == ChallengeRole.Creator));
    }

    /// <summary>
    /// Any filter other than Held or Made returns the list unchanged.
    /// </summary>
    public static IReadOnlyList<ChallengeCard> Filter(IReadOnlyList<ChallengeCard> cards, ResultsFilter filter) =>
        filter switch
        {
            ResultsFilter.Held => cards.Where(c => c is ChallengeCard.Held).ToList(),
            ResultsFilter.Made => cards.Where(c => c.Challenge.Role == ChallengeRole.Creator).ToList(),
            _ => cards,
        };

    // The tab's unread days of a running card, or null: only while the run is still going and
    // nothing has slipped since the day last seen, reaching back at most the tab's days.
    public static TabMoment? Moment(ChallengeCard card, int? seenDay)
    {
        if (card is not ChallengeCard.Active run || seenDay is not { } seen)
            return null;
        // Examples: a seen day of 0 or of today returns null; so does a run with no open streak,
        // or a slip on or after the seen day.
        if (seen < 1 || seen >= run.Day || run.Run.Current is null || run.Run.Slips.Any(s => s >= seen))
            return null;
        // The unread span runs from the seen day to today, but at most TabDays back: if day 3 was
        // seen and today is day 10, it runs from day 5 (max of 3 and 10 - 5) to day 10.
        return new TabMoment(run.Id, Math.Max(seen, run.Day - TabDays), run.Day);
    }

    // The start of the whole month a card is, when it is one: an official challenge that opens
    // at midnight on the first of a month and closes at the start of the next.
    public static long? WholeMonth(Challenge c, TimeZoneInfo zone)
    {
        // Only official challenges can be whole months.
        if (!c.Official)
            return null;
        var live = ChallengeWindow.Local(c, zone);
        var opened = ChallengeDays.LocalDate(live.Start, zone);
        // The window must open exactly at local midnight on the 1st; for example, 1 March 00:00
        // qualifies when End is the start of 1 April in the same zone.
        if (opened.Day != 1 || ChallengeDays.Midnight(live.Start, zone) != live.Start)
            return null;
        if (ChallengeDays.StartOf(opened.AddMonths(1), zone) != live.End)
            return null;
        return live.Start;
    }

    // When a challenge finished: the moment it was cancelled, or its window's end when it never
    // was.
    public static long FinishedAt(ChallengeCard card)
    {
        var c = card.Challenge;
        // A cancellation after the window's end counts as the end.
        return c.CancelledAt is { } stopped ? Math.Min(stopped, c.End) : c.End;
    }

    // How many days a challenge runs over, measured in the room's own zone, at least one.
    public static int Days(Challenge c, TimeZoneInfo zone) =>
        Math.Max(ChallengeDays.DayOf(c.Start, c.End - 1, zone), 1);

    // Days clamp to the challenge's own length, since a clock offset past the last day would
    // otherwise read as a day that never existed.
    internal static int Clamp(int day, int days) => Math.Min(Math.Max(day, 1), days);

    // The user's run over a challenge's span: the days they held, the days they slipped on,
    // the current open stretch, the best stretch and whether every day was held.
    public static Run RunOf(
        Challenge c,
        int days,
        IReadOnlyList<Span> streaks,
        long until,
        TimeZoneInfo zone)
    {
        // Held collects the day numbers with a streak on them; covered collects the slip days,
        // which are removed from held afterwards.
        var held = new HashSet<int>();
        var covered = new HashSet<int>();
        // Spans are walked in start order so each one can look at the span after it to decide on a
        // slip.
        var ordered = streaks.OrderBy(s => s.Start).ToList();
        // An open streak runs to `until`; a streak that ended before another began marks its
        // last day as a slip.
        int? open = null;
        for (var i = 0; i < ordered.Count; i++)
        {
            var span = ordered[i];
            // A span with no end is still going, so it is taken to reach `until`. Each span is
            // then cut to the window and to `until`, whichever ends first.
            var spanEnd = span.End ?? until;
            var lo = Math.Max(span.Start, c.Start);
            var hi = Math.Min(Math.Min(spanEnd, until), c.End - 1);
            if (lo <= hi)
            {
                var loDay = Clamp(ChallengeDays.DayOf(c.Start, lo, zone), days);
                var hiDay = Clamp(ChallengeDays.DayOf(c.Start, hi, zone), days);
                foreach (var d in Enumerable.Range(loDay, hiDay - loDay + 1))
                    held.Add(d);
                var next = i + 1 < ordered.Count ? ordered[i + 1] : null;
                // A slip is marked only when the span ended inside the reach and another span
                // follows that starts by `until`; a last span that simply ended marks no slip.
                if (span.End is { } ended && ended < until && ended >= c.Start && next is { } ns && ns.Start <= until)
                    covered.Add(Clamp(ChallengeDays.DayOf(c.Start, ended, zone), days));
                // The open stretch's length comes from the span still going; if several have no
                // end, the last in start order wins.
                if (span.End is null)
                    open = hiDay - loDay + 1;
            }
        }
        // Example over 10 days: a span over days 2–4 followed by an open one from day 6 holds {2,
        // 3, 4, 6, …}, slips on 4, and leaves stretches (2, 3) and (6, …).
        held.ExceptWith(covered);
        var stretches = Stretches(held);
        var best = stretches.Count == 0 ? 0 : stretches.Max(r => r.Item2 - r.Item1 + 1);
        // Every day is held only with no slips and one stretch that runs exactly from day 1 to the
        // last day.
        var every = covered.Count == 0 && stretches.Count == 1 && stretches[0].Item1 == 1 && stretches[0].Item2 == days;
        return new Run(stretches, covered, open, best, every);
    }

    // The days as inclusive runs: [4, 5, 6, 9] is [(4, 6), (9, 9)].
    internal static List<(int, int)> Stretches(IEnumerable<int> days)
    {
        var out_ = new List<(int, int)>();
        // A lo of -1 marks that no stretch has begun; the days RunOf passes in are at least 1
        // after Clamp.
        int lo = -1, hi = -1;
        foreach (var d in days.OrderBy(x => x))
        {
            if (lo < 0)
                lo = d;
            else if (d != hi + 1)
            {
                out_.Add((lo, hi));
                lo = d;
            }
            hi = d;
        }
        // The last stretch is still open when the loop ends, so it is added here; no days gives an
        // empty list.
        if (lo >= 0)
            out_.Add((lo, hi));
        return out_;
    }

    // The standing figure: where the player stands and how many are in the challenge. A
    // challenge that is not official and has no one else in it shows none.
    internal static ChallengePeople PeopleOf(Challenge c) =>
        !c.Official && c.People.GetValueOrDefault() <= 1 ? new ChallengePeople.Unknown()
        : c.Standing is { } rank ? new ChallengePeople.Standing(rank, c.People)
        : c.People is > 0 ? new ChallengePeople.Total(c.People.Value)
        : new ChallengePeople.Unknown();

    /// <summary>
    /// With no open streak and protection off the player shows Off. With slips and an open streak
    /// they show Seed, carrying the streak's length and rank. Otherwise they show Standing, with
    /// the rank and whether it is shared by more than one.
    /// </summary>
    internal static ChallengeYou YouOf(Run run, Challenge c, bool protectionOn) =>
        run.Current is null && !protectionOn ? new ChallengeYou.Off()
        : run.Slips.Count > 0 && run.Current is { } now ? new ChallengeYou.Seed(now, c.Rank)
        : new ChallengeYou.Standing(c.Rank, c.SharedWith > 1);

    // The first day of each month the span's window reaches into, as month indexes the marks
    // use.
    public static IReadOnlyList<int> MonthStarts(long start, int days, TimeZoneInfo zone)
    {
        var indexes = new List<int>();
        var d = ChallengeDays.LocalDate(start, zone);
        // Offsets count from the start's local date, and the loop starts at 1, so the start day
        // itself is never listed. A start on 30 January puts 1 February at index 2.
        for (var i = 1; i < days; i++)
        {
            d = d.AddDays(1);
            if (d.Day == 1)
                indexes.Add(i);
        }
        return indexes;
    }
}
