/*
 * Turns the current time, the user's settings, streak inputs and a ReminderMemory into two weeks
 * of planned reminders, with no platform calls. Plan walks each local day and enabled moment,
 * drops fires already past or already sent, and asks Decide, which either posts a line or names a
 * skip. Reconcile, Sent and Opened fold fired reminders and app opens back into the memory, whose
 * counters the next Plan reads. All day math runs in the given time zone.
 */
namespace CalneTo.Core.Reminders;

/// <summary>The one decider for what the app says next. Pure: time in, values out, no OS here.</summary>
public static class ReminderLogic
{
    public static readonly TimeSpan Day = TimeSpan.FromDays(1);
    public static readonly TimeSpan Hour = TimeSpan.FromHours(1);

    /// <summary>An Evening reminder this soon after opening the app is skipped.</summary>
    public static readonly TimeSpan JustOpened = TimeSpan.FromHours(2);

    /// <summary>Sparse Off cadence: at most one every this long, three in a row.</summary>
    public static readonly TimeSpan OffEvery = TimeSpan.FromHours(60);
    /// <summary>
    /// Ascending milestone days; Decide relies on this order to find the next milestone.
    /// </summary>
    public static readonly IReadOnlyList<int> StageDays = [7, 14, 30, 60, 90, 180, 365];
    public const int OffMax = 3;

    /// <summary>
    /// Linear whole days since the epoch in `zone`. A day is twenty-four hours from local midnight,
    /// including the zone's offset, so a DST-jump day comes out 1.
    /// </summary>
    public static int LocalDay(DateTimeOffset date, TimeZoneInfo zone)
    {
        // Dividing by 1000 gives Unix seconds, and adding the zone's offset at that instant gives
        // local wall-clock seconds, so 23:00 UTC at +02:00 floors into the following day's number.
        var millis = date.ToUnixTimeMilliseconds() / 1000.0;
        var localSeconds = millis + zone.GetUtcOffset(date).TotalSeconds;
        return (int)Math.Floor(localSeconds / 86400.0);
    }

    public static DateOnly LocalDate(DateTimeOffset date, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(date, zone).DateTime);

    public static bool SameDay(DateTimeOffset a, DateTimeOffset b, TimeZoneInfo zone)
        => LocalDate(a, zone) == LocalDate(b, zone);

    /// <summary>Local `minute` of `date` in `zone` as an absolute instant. Nonexistent → next real minute; ambiguous → earlier.</summary>
    public static DateTimeOffset At(DateOnly date, int minute, TimeZoneInfo zone)
    {
        // Minutes past 1439 roll onto later dates, since AddMinutes carries over.
        var wall = date.ToDateTime(TimeOnly.MinValue).AddMinutes(minute);
        // if the asked minute does not exist (spring-forward gap), take the next minute that does
        for (var i = 0; i < 1440 && zone.IsInvalidTime(wall); i++) wall = wall.AddMinutes(1);
        // an ambiguous time (fall-back) takes the larger offset, the earlier of the two instants
        var offset = zone.IsAmbiguousTime(wall)
            ? zone.GetAmbiguousTimeOffsets(wall).Max()
            : zone.GetUtcOffset(wall);
        return new DateTimeOffset(wall, offset);
    }

    public static DateTimeOffset StartOfDay(DateTimeOffset date, TimeZoneInfo zone)
        => At(LocalDate(date, zone), 0, zone);

    /// <summary>The OS replaces a same-id notification, so replanning cannot stack.</summary>
    public static string Id(ReminderMoment moment, DateTimeOffset date, TimeZoneInfo zone)
        => $"ember.day.{ReminderMoments.Key(moment)}.{LocalDay(date, zone)}";

    /// <summary>All ids any plan made since yesterday can hold: 16 days × each moment.</summary>
    public static IReadOnlyList<string> PossibleIds(DateTimeOffset now, TimeZoneInfo zone)
    {
        var today = LocalDate(now, zone);
        var ids = new List<string>();
        // Covers day -1 through 14, one day past Plan's range of 0 to 13 at each end.
        for (var d = -1; d <= HorizonDays; d++)
        {
            var date = At(today.AddDays(d), 0, zone);
            foreach (var moment in ReminderMoments.All)
                ids.Add(Id(moment, date, zone));
        }
        return ids;
    }

    public const int HorizonDays = 14;
    public const int BankSize = 4;

    /// <summary>
    /// Null starts the bank at 0 and the count wraps: a last index of 3 gives 0 with BankSize 4.
    /// </summary>
    public static int NextIndex(int? last) => ((last ?? -1) + 1) % BankSize;

    public static DateTimeOffset Occurrence(DateTimeOffset now, int minute, TimeZoneInfo zone)
    {
        var today = LocalDate(now, zone);
        var todayAt = At(today, minute, zone);
        // The result is always strictly later than now: with minute 1200 and now exactly 20:00
        // local, it is tomorrow at 20:00.
        return todayAt > now ? todayAt : At(today.AddDays(1), minute, zone);
    }

    public static ReminderMemory Reconcile(ReminderMemory m, DateTimeOffset now, TimeZoneInfo zone)
    {
        var memory = m.Copy();
        // Overdue entries are applied oldest first, so LastIndex ends at the latest sent index and
        // OffLastAt at the latest Off fire.
        foreach (var r in m.Plan.OrderBy(r => r.FireAt).Where(r => r.FireAt <= now))
            memory = Sent(memory, r, zone);
        // Only entries still in the future remain planned.
        return memory with { Plan = m.Plan.Where(r => r.FireAt > now).ToList() };
    }

    public static ReminderMemory Sent(ReminderMemory m, PlannedReminder r, TimeZoneInfo zone)
    {
        var memory = m.Copy();
        // Plan reads this local day number to avoid planning the same moment again that day.
        memory.SentDay[r.Moment] = LocalDay(r.FireAt, zone);
        // Usual indexes feed the NextIndex rotation; Off sends count toward OffMax and the
        // OffEvery spacing.
        if (r.Line == ReminderLine.Usual) memory.LastIndex[r.Moment] = r.Index;
        if (r.Line == ReminderLine.Off)
            memory = memory with { OffSent = memory.OffSent + 1, OffLastAt = r.FireAt };
        return memory;
    }

    /// <summary>
    /// Folds in what already fired, then records the open for the away and JustOpened checks and
    /// resets OffSent so the Off cadence can send up to OffMax again.
    /// </summary>
    public static ReminderMemory Opened(ReminderMemory m, DateTimeOffset now, TimeZoneInfo zone)
        => Reconcile(m, now, zone) with { LastOpenAt = now, OffSent = 0 };

    /// <summary>Every reminder to post from now through the horizon.</summary>
    public static List<PlannedReminder> Plan(
        ReminderSettings settings, ReminderInputs inputs, ReminderMemory memory,
        DateTimeOffset now, TimeZoneInfo zone)
    {
        var posted = new List<PlannedReminder>();
        // Working copies, so Plan's own picks advance the rotation and Off cadence for later days
        // without changing the memory passed in.
        var lastIndex = new Dictionary<ReminderMoment, int>(memory.LastIndex);
        var offSent = memory.OffSent;
        var offLastAt = memory.OffLastAt;
        var today = LocalDate(now, zone);

        for (var dayOffset = 0; dayOffset < HorizonDays; dayOffset++)
        {
            var date = today.AddDays(dayOffset);
            foreach (var moment in ReminderMoments.All.Where(settings.IsOn))
            {
                var fire = At(date, settings.At(moment), zone);
                // A nonexistent time shifted past midnight lands on the next date and is dropped
                // for this one.
                if (LocalDate(fire, zone) != date) continue;
                if (fire <= now) continue;
                // Skips a moment already sent on this local day or a later one.
                if (memory.SentDay.TryGetValue(moment, out var sent) && sent >= LocalDay(fire, zone)) continue;

                lastIndex.TryGetValue(moment, out var momentLastIndex);
                // An absent key becomes null so NextIndex starts at 0, while a stored 0 passes
                // through and gives 1.
                var decision = Decide(
                    moment, fire, isToday: dayOffset == 0,
                    inputs, settings, memory.LastOpenAt,
                    offSent, offLastAt, momentLastIndex == 0 && !lastIndex.ContainsKey(moment) ? null : momentLastIndex,
                    zone);
                if (decision.Post is not { } r) continue;
                if (r.Line == ReminderLine.Usual) lastIndex[moment] = r.Index;
                if (r.Line == ReminderLine.Off) { offSent += 1; offLastAt = fire; }
                posted.Add(r);
            }
        }
        return posted;
    }

    /// <summary>
    /// The two factories set exactly one of Post or Skip.
    /// </summary>
    public readonly record struct Decision(PlannedReminder? Post, ReminderSkip? Skip)
    {
        public static Decision Posted(PlannedReminder r) => new(r, null);
        public static Decision Skipped(ReminderSkip s) => new(null, s);
    }

    public static Decision Decide(
        ReminderMoment moment, DateTimeOffset fire, bool isToday, ReminderInputs inputs,
        ReminderSettings settings, DateTimeOffset? lastOpenAt, int offSent, DateTimeOffset? offLastAt,
        int? lastIndex, TimeZoneInfo zone)
    {
        // Lost power outranks every other rule.
        if (inputs.PowerLost) return Decision.Skipped(ReminderSkip.PowerLost);

        // the periphery quiets when the user stopped opening the app
        if (settings.GoQuietWhenAway && lastOpenAt is { } seen)
        {
            // Whole days from the last open to the fire time: 8.5 days gives 8, so from 7 on only
            // a Morning on a local day divisible by 3 is sent, from 3 on only Mornings, and from
            // 14 nothing.
            var away = (int)Math.Floor((fire - seen).TotalSeconds / Day.TotalSeconds);
            if (away >= HorizonDays) return Decision.Skipped(ReminderSkip.Away);
            if (away >= 7 && (moment != ReminderMoment.Morning || Mod(LocalDay(fire, zone), 3) != 0))
                return Decision.Skipped(ReminderSkip.Away);
            if (away >= 3 && moment != ReminderMoment.Morning) return Decision.Skipped(ReminderSkip.Away);
        }

        int? streakDay = null;
        // A streak exists only with protection on and a start time; a fire before the start is
        // clamped to 0 ms and counts as day 0.
        if (inputs.ProtectionOn && inputs.StreakStart is { } startedAt)
            streakDay = CalneTo.Core.Streak.StreakMath.Days(Math.Max(fire.ToUnixTimeMilliseconds() - startedAt.ToUnixTimeMilliseconds(), 0));

        if (streakDay is null)
        {
            // nobody in flight: only the bounded Off cadence. offSent=0 still arrives
            if (moment != ReminderMoment.Morning) return Decision.Skipped(ReminderSkip.NotOn);
            // At most OffMax Off lines until Opened resets the count, each at least 60 hours after
            // the previous one.
            if (offSent >= OffMax) return Decision.Skipped(ReminderSkip.OffQuiet);
            if (offLastAt is { } lastOff && fire - lastOff < OffEvery) return Decision.Skipped(ReminderSkip.OffQuiet);
            return Decision.Posted(new PlannedReminder(moment, fire, ReminderLine.Off, 0, null, null, ReminderOpen.Today));
        }

        // the living's three skips
        switch (moment)
        {
            // The pledge and check-in flags describe today only, so later days are still planned.
            case ReminderMoment.Morning when isToday && inputs.Journey && inputs.PledgedToday:
                return Decision.Skipped(ReminderSkip.Pledged);
            case ReminderMoment.Evening when lastOpenAt is { } opened && fire - opened < JustOpened:
                return Decision.Skipped(ReminderSkip.JustOpened);
            case ReminderMoment.Night when isToday && inputs.Journey && inputs.CheckedInToday:
                return Decision.Skipped(ReminderSkip.CheckedIn);
        }

        var open = moment switch
        {
            ReminderMoment.Morning => inputs.Journey ? ReminderOpen.Today : ReminderOpen.Today,
            ReminderMoment.Evening => inputs.Journey ? ReminderOpen.CheckIn : ReminderOpen.Today,
            _ => inputs.Journey ? ReminderOpen.Pledge : ReminderOpen.Today,
        };
        var day = streakDay.Value;
        // First milestone above the streak day, or null from day 365 on: day 10 gives 14.
        int? stage = StageDays.Cast<int?>().FirstOrDefault(d => d > day);

        // Checked in order: day 0 is always NewSpark; a milestone day's Morning is StageDay
        // opening Today; the Night before a milestone is StageEve; an Evening 2 to 7 days before
        // one is Progress. Day 13 Night gives StageEve 14, day 10 Evening gives Progress 14.
        if (day == 0)
            return Post(ReminderLine.NewSpark);
        if (moment == ReminderMoment.Morning && StageDays.Contains(day))
            return Post(ReminderLine.StageDay, index: 0, stage: day, to: ReminderOpen.Today);
        if (moment == ReminderMoment.Night && stage is { } evening && evening == day + 1)
            return Post(ReminderLine.StageEve, stage: evening);
        if (moment == ReminderMoment.Evening && stage is { } next && next - day is >= 2 and <= 7)
            return Post(ReminderLine.Progress, stage: next);
        // Anything else rotates through the bank of Usual lines.
        return Post(ReminderLine.Usual, index: NextIndex(lastIndex));

        // Carries the streak day and fire time; without an explicit target it opens the moment's
        // default chosen above.
        Decision Post(ReminderLine line, int index = 0, int? stage = null, ReminderOpen? to = null)
            => Decision.Posted(new PlannedReminder(moment, fire, line, index, streakDay.Value, stage, to ?? open));

        // Keeps the remainder non-negative for day numbers before the epoch.
        static int Mod(int a, int n) => ((a % n) + n) % n;
    }
}
