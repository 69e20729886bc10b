/*
 * ReminderClock.Step runs one check. On a copy of the remembered state, it takes ReminderLogic's
 * plan from the last check and shows at most one due reminder. It marks the rest missed, stamps
 * the check time, replans from now and chooses the next wake. Missed, Opened and Replan give back
 * updated memory for other events. ReminderMoments holds each moment's default, allowed range,
 * presets and key, all as minutes past local midnight. Every method returns memory for the caller
 * to keep instead of changing the one passed in.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Reminders;

using Core.Rules;

/// <summary>
/// Turns the settings, the inputs, the remembered state and the clock
/// into the reminder to show now, and says what to remember afterwards.
/// </summary>
public static class ReminderClock
{
    /// <summary>How long after a due time a check may still show the
    /// reminder.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(60);

    /// <summary>The longest a wake waits when there is nothing due, so a
    /// date or time edited while the process sleeps is noticed within
    /// half a minute.</summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(30);

    public sealed record Result(
        ReminderMemory Memory,
        PlannedReminder? Fire,
        int Missed,
        DateTimeOffset NextCheck);

    /// <summary>One check: shows at most the latest reminder due today within
    /// <see cref="Grace"/>, counts the other due ones as missed, and says when
    /// to check next.</summary>
    public static Result Step(ReminderSettings settings, ReminderInputs? inputs, ReminderMemory memory,
        DateTimeOffset now, TimeZoneInfo zone, bool canShow)
    {
        var memory2 = memory.Copy();
        PlannedReminder? fire = null;
        var missed = 0;

        // Without inputs, nothing is planned or counted, CheckedAt stays as it was, and the next
        // try is MaxWait away.
        if (inputs is null) return new Result(memory2, null, 0, now + MaxWait);

        // A missing CheckedAt, or one later than now (for example after the clock was set back),
        // makes last equal now. Such a check then treats nothing as due.
        var last = memory.CheckedAt is { } seen && seen <= now ? seen : now;
        if (last < now)
        {
            var due = ReminderLogic.Plan(settings, inputs, memory2, last, zone)
                .Where(r => r.FireAt <= now)
                .OrderBy(r => r.FireAt)
                .ToList();
            var today = ReminderLogic.LocalDate(now, zone);
            // Only the latest reminder due on today's local date and at most 60 minutes old is
            // eligible. If the check comes at 09:10 after a sleep, an 08:00 reminder is 70 minutes
            // old and is counted missed.
            var recent = due
                .LastOrDefault(r => ReminderLogic.LocalDate(r.FireAt, zone) == today
                                 && now - r.FireAt <= Grace);
            foreach (var reminder in due)
            {
                // ReferenceEquals singles out that one instance. When canShow is false, even it is
                // counted missed.
                if (canShow && ReferenceEquals(reminder, recent))
                {
                    memory2 = ReminderLogic.Sent(memory2, reminder, zone);
                    fire = reminder;
                }
                else
                {
                    memory2 = Missed(memory2, reminder, zone);
                    missed++;
                }
            }
        }

        // CheckedAt is stamped before replanning, so the new plan is built from memory that
        // already holds this check's sent and missed days.
        memory2 = memory2 with { CheckedAt = now };
        memory2 = memory2 with
        {
            Plan = ReminderLogic.Plan(settings, inputs, memory2, now, zone),
        };

        // Wakes at the plan's first entry if that comes sooner than 30 s, but never sooner than 1
        // s from now; an entry already past gives now + 1 s.
        var nextCheck = now + MaxWait;
        var next = memory2.Plan.FirstOrDefault();
        if (next is not null && next.FireAt < nextCheck) nextCheck = next.FireAt;
        if (nextCheck < now + TimeSpan.FromSeconds(1)) nextCheck = now + TimeSpan.FromSeconds(1);

        return new Result(memory2, fire, missed, nextCheck);
    }

    public static ReminderMemory Missed(ReminderMemory m, PlannedReminder r, TimeZoneInfo zone)
    {
        var m2 = m.Copy();
        // A missed reminder records its local day under its moment in SentDay.
        m2.SentDay[r.Moment] = ReminderLogic.LocalDay(r.FireAt, zone);
        return m2;
    }

    /// <summary>
    /// Opening the app sets LastOpenAt and resets OffSent to zero.
    /// </summary>
    public static ReminderMemory Opened(ReminderMemory memory, DateTimeOffset now) =>
        memory with { LastOpenAt = now, OffSent = 0 };

    /// <summary>
    /// With no inputs, memory comes back unchanged.
    /// </summary>
    public static ReminderMemory Replan(ReminderSettings settings, ReminderInputs? inputs,
        ReminderMemory memory, DateTimeOffset now, TimeZoneInfo zone) =>
        inputs is null ? memory : memory with
        {
            Plan = ReminderLogic.Plan(settings, inputs, memory, now, zone),
        };
}

public static class ReminderMoments
{
    /// <summary>The moment's due time on an ordinary day.</summary>
    public static int DefaultMinute(this ReminderMoment m) => m switch
    {
        ReminderMoment.Morning => 8 * 60,
        ReminderMoment.Evening => 18 * 60,
        _ => 22 * 60 + 30,
    };

    /// <summary>Whether the moment is asked about on an ordinary day.</summary>
    public static bool DefaultOn(this ReminderMoment m) => m != ReminderMoment.Evening;
    
    public static int Earliest(this ReminderMoment m) => m switch
    {
        ReminderMoment.Morning => 4 * 60,
        ReminderMoment.Evening => 12 * 60,
        _ => 20 * 60 + 30,
    };

    public static int Latest(this ReminderMoment m) => m switch
    {
        ReminderMoment.Morning => 11 * 60 + 30,
        ReminderMoment.Evening => 20 * 60,
        _ => 23 * 60 + 45,
    };

    /// <summary>
    /// Example for Morning: 180 (03:00) becomes 240 (04:00), and 720 (12:00) becomes 690 (11:30).
    /// </summary>
    public static int Clamp(this ReminderMoment m, int minute) =>
        Math.Min(Math.Max(minute, m.Earliest()), m.Latest());

    public static IReadOnlyList<int> Presets(this ReminderMoment m) => m switch
    {
        ReminderMoment.Morning => [7 * 60, 8 * 60, 9 * 60],
        ReminderMoment.Evening => [17 * 60, 18 * 60, 19 * 60],
        _ => [21 * 60 + 30, 22 * 60, 22 * 60 + 30, 23 * 60],
    };

    public static IReadOnlyList<ReminderMoment> All { get; } =
    [
        ReminderMoment.Morning, ReminderMoment.Evening, ReminderMoment.Night,
    ];

    /// <summary>
    /// The fallback arm maps Night and any other value to "night".
    /// </summary>
    public static string Key(this ReminderMoment m) => m switch
    {
        ReminderMoment.Morning => "morning",
        ReminderMoment.Evening => "evening",
        _ => "night",
    };
}
