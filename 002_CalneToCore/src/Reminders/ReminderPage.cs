/*
 * Describes the reminder screen as one immutable record: a banner, a headline and one Stop per
 * reminder slot. The static helpers fill in each slot. JobOf picks what the slot is for. Sample
 * asks ReminderLogic for the message the slot would send. NoteOf explains why a slot planned for
 * later today has nothing queued. WhenOf turns a fire time into a relative day label. NextMoment
 * and OpenFirst are read from the headline and banner, so they never go out of step with them.
 */
namespace CalneTo.Core.Reminders;

public sealed record ReminderPage(ReminderPage.Banner Bar,
                                  ReminderPage.Head Line,
                                  IReadOnlyList<ReminderPage.Stop> Stops)
{
    public enum Banner
    {
        None,
        Ask,
        Settings,
        Managed
    }

    public abstract record Head
    {
        public sealed record Next(ReminderMoment Moment,
                                  DateTimeOffset At) : Head;

        public sealed record AllOff : Head;

        public sealed record Quiet : Head;

        public sealed record ProtectionOff : Head;

        public sealed record Count(int On) : Head;
    }

    public enum Job
    {
        Pledge,
        Halfway,
        CheckIn,
        StartDay,
        Goodnight,
        Nudge,
        NeedsProtection
    }

    public sealed record Stop(ReminderMoment Moment,
                              int Minute,
                              bool IsOn,
                              bool IsNext,
                              Job Does,
                              PlannedReminder Sample,
                              Note? Why);

    public enum Note
    {
        Pledged,
        CheckedIn,
        JustHere
    }

    public abstract record When
    {
        public sealed record Today(ReminderMoment Moment) : When;

        public sealed record Tomorrow : When;

        public sealed record Weekday(DateTimeOffset At) : When;

        public sealed record Date(DateTimeOffset At) : When;
    }

    /// <summary>
    /// Only a Head.Next headline names a moment; every other headline kind gives null.
    /// </summary>
    public ReminderMoment? NextMoment =>
        Line is Head.Next next ? next.Moment : null;

    /// <summary>
    /// Any visible banner suppresses the next slot, so that slot is opened first only when the
    /// screen has no banner.
    /// </summary>
    public ReminderMoment? OpenFirst =>
        Bar == Banner.None ? NextMoment : null;

    public static Job JobOf(ReminderMoment m,
                            ReminderInputs? inputs)
    {
        // Inputs that lack protection or a streak start override the normal jobs. Null inputs skip
        // this check and take the normal branch with started false.
        if (inputs is not null && !(inputs.ProtectionOn && inputs.StreakStart is not null))
        {
            if (m != ReminderMoment.Morning)
            {
                return Job.NeedsProtection;
            }
            else
            {
                return Job.Nudge;
            }
        }

        // For example, Night with Journey true gives CheckIn, and Night with null inputs gives
        // Goodnight.
        var started = inputs?.Journey ?? false;

        return m switch
               {
                   ReminderMoment.Morning => started ? Job.Pledge : Job.StartDay,
                   ReminderMoment.Evening => Job.Halfway,
                   _ => started ? Job.CheckIn : Job.Goodnight
               };
    }

    public static PlannedReminder? Sample(ReminderMoment m,
                                          ReminderSettings settings,
                                          ReminderInputs? inputs,
                                          ReminderMemory memory,
                                          DateTimeOffset now,
                                          TimeZoneInfo zone)
    {
        if (inputs is null)
        {
            return null;
        }

        // Today's pledge and check-in are cleared, so the sample is decided as if nothing had been
        // done yet today.
        var eachDay = inputs with { PledgedToday = false, CheckedInToday = false };
        // The slot is forced on and going quiet when away is disabled, so a switched-off slot
        // still yields a sample.
        var armed = settings.With(m, true) with { GoQuietWhenAway = false };
        var due = ReminderLogic.Occurrence(now, settings.At(m), zone);
        // A moment with no stored index passes null rather than a default index.
        var memoryLast = memory.LastIndex.TryGetValue(m, out var last) ? last : (int?)null;

        // Post can itself be null, so callers get null both for missing inputs and for no decided
        // message.
        return ReminderLogic.Decide(m, due, false, eachDay, armed, null, 0, null, memoryLast, zone)
                            .Post;
    }

    public static Note? NoteOf(ReminderMoment m,
                               ReminderSettings settings,
                               ReminderInputs? inputs,
                               IReadOnlyList<PlannedReminder> plan,
                               ReminderMemory memory,
                               DateTimeOffset now,
                               TimeZoneInfo zone)
    {
        // Notes apply only while protection is on with a streak and power has not been lost.
        if (inputs is null || !inputs.ProtectionOn || inputs.StreakStart is null || inputs.PowerLost)
        {
            return null;
        }

        var due = ReminderLogic.At(
            ReminderLogic.LocalDate(now, zone),
            settings.At(m),
            zone);

        // Only slots still ahead today qualify; a slot due exactly now counts as passed.
        if (!ReminderLogic.SameDay(due, now, zone) || due <= now)
        {
            return null;
        }

        // If the plan already holds this moment for today, the slot is not being skipped, so no
        // note is given.
        if (plan.Any(r => r.Moment == m &&
                          ReminderLogic.SameDay(r.FireAt, now, zone)))
        {
            return null;
        }

        return m switch
               {
                   ReminderMoment.Morning => inputs.Journey && inputs.PledgedToday ? Note.Pledged : null,
                   ReminderMoment.Night => inputs.Journey && inputs.CheckedInToday ? Note.CheckedIn : null,
                   _ => memory.LastOpenAt is { } opened &&
                        due - opened < ReminderLogic.JustOpened
                            ? Note.JustHere
                            : null
               };
    }

    public static When WhenOf(ReminderMoment m,
                              DateTimeOffset fire,
                              DateTimeOffset now,
                              TimeZoneInfo zone)
    {
        // Days are counted between local calendar dates, not elapsed hours, so 23:50 tonight to
        // 00:30 tomorrow counts as 1.
        var days = ReminderLogic.LocalDate(fire, zone).DayNumber -
                   ReminderLogic.LocalDate(now, zone).DayNumber;

        // Past dates also map to Today, 2 to 6 days to a weekday label, and 7 or more to a full
        // date.
        return days switch
               {
                   <= 0 => new When.Today(m),
                   1 => new When.Tomorrow(),
                   > 0 and <= 6 => new When.Weekday(fire),
                   _ => new When.Date(fire)
               };
    }
}
