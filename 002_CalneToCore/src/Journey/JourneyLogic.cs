/*
 * Turns a day's JourneyFacts into the pre-cut JourneyModel the map renders, and derives the rest
 * from that model. Model places the streak day on the chapter and stage ladders, then calls
 * StripOf for the daily step and coins. ChapterSheet reads only a finished model, so it needs the
 * model for the day it shows. The date helpers turn "yyyy-MM-dd" strings and epoch milliseconds
 * into day counts for marking bonus days.
 */
namespace CalneTo.Core.Journey;

public static partial class JourneyLogic
{
    /// <summary>The map's backbone and strip: chapters as state rows, the day's strip,
    /// and the coins badge.</summary>
    public static JourneyModel Model(JourneyFacts f)
    {
        int day = f.StreakDay.GetValueOrDefault();
        Chapter chapter = Chapters.Of(day);
        EmberStage stage = EmberStages.ForDay(day);
        EmberStage? next = EmberStages.Next(stage);
        // Measures how far the day is from this stage's first day to the next stage's first day.
        // With gates at 3 and 7, day 5 gives 2/4 = 0.5. The final stage counts as full.
        double progress = next is { } upcoming
            ? (double)(day - EmberStages.FromDay(stage)) / (EmberStages.FromDay(upcoming) - EmberStages.FromDay(stage))
            : 1d;
        int end = End(day);
        (EmberStage, int)? nextStage = next is { } gate ? (gate, EmberStages.FromDay(gate)) : null;
        // Keeps only chapters that begin by the map's end. Each is Now, Locked if it starts after
        // today, or Done, with its days-to-open floored at zero.
        List<ChapterRow> rows = Chapters.All
            .Where(c => Chapters.First(c) <= end)
            .Select(c => new ChapterRow(
                c,
                c == chapter ? ChapterState.Now : Chapters.First(c) > day ? ChapterState.Locked : ChapterState.Done,
                Math.Max(0, Chapters.First(c) - day)))
            .ToList();
        // The best streak shows ahead only while it beats today and the streak is under a week
        // old.
        int? bestAhead = f.Best > day && day < 7 && f.StreakDay.HasValue ? f.Best : null;
        int? bestAbove = f.Best > day && f.StreakDay.HasValue ? f.Best : null;
        return new JourneyModel(day, stage, chapter, nextStage, Math.Clamp(progress, 0d, 1d), StripOf(f),
            Nodes(day, f), rows, bestAhead, f.Coins, f.Dailies, bestAbove);
    }

    /// <summary>The sheet a chapter's detail shows: the seal's facts plus the ladder the map
    /// lists, as <paramref name="model"/> was cut for that day.</summary>
    public static ChapterSheetModel ChapterSheet(JourneyModel model, Chapter chapter)
    {
        int day = model.Day;
        // A chapter past the map's end has no row, so one is rebuilt here. For a model from Model
        // it comes out Locked, since End always exceeds the day.
        ChapterRow row = model.Chapters.FirstOrDefault(r => r.Chapter == chapter)
            ?? new ChapterRow(
                chapter,
                Chapters.First(chapter) > day ? ChapterState.Locked : ChapterState.Done,
                Math.Max(0, Chapters.First(chapter) - day));
        bool now = row.State == ChapterState.Now;
        bool locked = row.State == ChapterState.Locked;
        EmberStage before = (EmberStage)Math.Max((int)Chapters.Stage(chapter) - 1, 0);
        double progress = now ? model.Progress : locked ? 0 : 1;
        EmberStage? nextStage = now && model.NextStage is { } upcoming ? upcoming.Item1 : null;
        int? nextIn = now && model.NextStage is { } gate ? gate.Item2 - day : null;
        // The best streak marks this sheet only when it falls inside the chapter's days.
        int? best = model.BestAhead is { } b && b >= Chapters.First(chapter) && b <= Chapters.Last(chapter) ? b : null;
        // A locked sheet starts from today's stage and day. Any other sheet starts from the
        // preceding stage and the day before the chapter opens.
        return new ChapterSheetModel(chapter, row.State, day, row.OpensIn, progress, nextStage, nextIn, best,
            model.Chapters,
            locked ? model.Stage : before,
            locked ? day : Math.Max(0, Chapters.First(chapter) - 1));
    }

    /// <summary>Whether the strip asks about today's check-in: not while the check-in is still
    /// ahead.</summary>
    public static bool CheckInAsk(Strip strip) => strip.CheckIn != Slot.Later;

    /// <summary>The moment stamped on today's check-in: the opening moment when it fell on
    /// another date than now, else now.</summary>
    public static DateTimeOffset CheckInMoment(DateTimeOffset opened, DateTimeOffset now) =>
        opened.Date != now.Date ? opened : now;

    /// <summary>The map's last day: the year boundary past the streak, at least one year.</summary>
    public static int End(int day) => day >= 365 ? (day / 365 + 1) * 365 : 365;

    /// <summary>The strip's next consequence (decision table) + earnable today.</summary>
    public static Strip StripOf(JourneyFacts f)
    {
        CoinRules rules = f.RulesInForce;
        // Clock minutes since midnight in Now's own offset, compared against the rules' minute
        // thresholds.
        int minute = f.Now.Hour * 60 + f.Now.Minute;
        bool open = minute >= rules.CheckInOpensMin;
        // The checks run in order. All three done is Golden. A missing pledge comes first, then an
        // open unfinished check-in (late past LateMin), then reading. Otherwise it is CheckInLater,
        // e.g. pledged and read before check-in opens.
        Next next = f.Pledged && f.CheckedIn && f.ReadToday ? Next.Golden
            : !f.Pledged ? Next.Pledge
            : open && !f.CheckedIn ? (minute >= rules.LateMin ? Next.CheckInLate : Next.CheckIn)
            : !f.ReadToday ? Next.Read
            : Next.CheckInLater;
        bool checkInNext = next is Next.CheckIn or Next.CheckInLate;
        // The golden bonus counts only once all three are done.
        int earned = (f.Pledged ? rules.Pledge : 0) + (f.CheckedIn ? rules.CheckIn : 0)
            + (f.ReadToday ? rules.Read : 0) + (next == Next.Golden ? rules.Golden : 0);
        // Golden shows the day's whole total. Check-in, late check-in and CheckInLater all show the
        // check-in reward.
        int earnable = next switch
        {
            Next.Pledge => rules.Pledge,
            Next.Read => rules.Read,
            Next.Golden => earned,
            _ => rules.CheckIn,
        };
        // The check-in slot reads Later only while it is undone and its window is not yet open.
        return new Strip(next,
            SlotOf(f.Pledged, next == Next.Pledge),
            SlotOf(f.CheckedIn, checkInNext, !open),
            SlotOf(f.ReadToday, next == Next.Read),
            earned, earnable, rules.CheckInOpensMin);
    }

    /// <summary>The next paid chapter (first unowned pay-per node) for the header glance; null
    /// when there are no coins.</summary>
    public static Node? NextPay(JourneyModel model) =>
        model.Coins.HasValue ? model.Nodes.FirstOrDefault(n => IsNextPay(model, n)) : null;

    /// <summary>Whether <paramref name="n"/> is a stop ahead of today that still pays coins.</summary>
    public static bool IsNextPay(JourneyModel model, Node n) => n.Day > model.Day && n.Coins is > 0;

    /// <summary>The trail's stops, one per day from day 0 to the map's end: days behind are Past
    /// (Golden on a golden day, GateDone on a gate), today is Today, and days ahead are a Gate, a
    /// Badge, a Chest or Future. A stop ahead carries the coins it will still pay (per
    /// <see cref="TrailPay"/>) and the best streak's day is marked while today is under it.</summary>
    public static IReadOnlyList<Node> Nodes(int day, JourneyFacts f)
    {
        CoinRules rules = f.RulesInForce;
        TrailPay pay = f.TrailPay ?? new TrailPay();
        int? best = f.Best > day && f.StreakDay.HasValue ? f.Best : null;
        var nodes = new List<Node>();
        for (int d = 0; d <= End(day); d++)
        {
            EmberStage? gate = GateStages.TryGetValue(d, out EmberStage s) ? s : null;
            if (d < day)
            {
                Stop behind = gate is not null ? Stop.GateDone : f.GoldenDays?.Contains(d) == true ? Stop.Golden : Stop.Past;
                nodes.Add(new Node(d, behind, gate));
                continue;
            }
            if (d == day)
            {
                nodes.Add(new Node(d, Stop.Today, gate));
                continue;
            }
            // A day ahead pays what each of its wins has not paid yet: a gate day that is also a
            // badge day pays both.
            int coins = (pay.GateWillPay(d, rules) ? rules.Gate(d) : 0)
                + (pay.BadgeWillPay(d, rules) ? rules.Badge(d) : 0)
                + (pay.ChestWillPay(d) ? rules.Chest(d) : 0);
            Stop ahead = gate is not null ? Stop.Gate
                : rules.Badges.ContainsKey(d) ? Stop.Badge
                : rules.Chest(d) > 0 ? Stop.Chest
                : Stop.Future;
            nodes.Add(new Node(d, ahead, gate, coins > 0 ? coins : null, d == best));
        }
        return nodes;
    }

    /// <summary>Days since the epoch for a "yyyy-MM-dd" date; null when it does not parse.</summary>
    public static int? DayNumber(string day) =>
        DateOnly.TryParseExact(day, "yyyy-MM-dd", out DateOnly date)
            ? date.DayNumber - DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber
            : null;

    /// <summary>The streak days the given dates fall on, taking each date's local noon against
    /// the streak start; empty when there is no start.</summary>
    public static IReadOnlySet<int> GoldenDays(IEnumerable<string> dates, long? startMs, int offsetMin)
    {
        // Without a start there is no streak, so no date is marked.
        if (startMs is not { } start)
            return new HashSet<int>();
        var days = new HashSet<int>();
        foreach (string date in dates)
        {
            if (DayNumber(date) is { } number)
            {
                // Takes the date's epoch midnight, moves it back by offsetMin minutes, adds twelve
                // hours and subtracts the start. A noon 12 hours after start gives day 0 and 36
                // hours gives day 1. Dates before the start are dropped.
                long since = number * 86400000L - offsetMin * 60000L + 43200000L - start;
                if (since >= 0L)
                    days.Add((int)(since / 86400000L));
            }
        }
        return days;
    }

    /// <summary>Whole days from the epoch, clamped at day zero.</summary>
    public static int Days(long ms) => (int)(Math.Max(ms, 0) / 86400000L);

    /// <summary>The stage each gate opens, keyed by its first day.</summary>
    public static readonly IReadOnlyDictionary<int, EmberStage> GateStages =
        Enum.GetValues<EmberStage>().Where(s => EmberStages.FromDay(s) > 0).ToDictionary(s => EmberStages.FromDay(s), s => s);

    /// <summary>
    /// Done outranks next, and next outranks later. Anything else is Open.
    /// </summary>
    internal static Slot SlotOf(bool done, bool isNext, bool later = false) =>
        done ? Slot.Done : isNext ? Slot.Next : later ? Slot.Later : Slot.Open;
}
