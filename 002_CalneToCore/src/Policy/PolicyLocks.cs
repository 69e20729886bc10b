/*
 * works out how far ahead a removal lock may run and where each lock ends. a plan snapshot is
 * folded into one plan, then turned into a lock limit at a given now, and a LockPlan joins that
 * limit with a floor instant and a zone. every length end passes through CalendarMath, which adds
 * calendar time on the zone's local clock and turns the result back into an instant. Fits checks a
 * choice against the floor, the minimum lead and the cap before Applying writes the end into a
 * copy of the policy. LockCountdown turns a remaining span into one whole unit.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// _the plan the warrior is on, as far as the limits care — a resolved snapshot handed in while deciding.
/// <see cref="Lifetime"/> is permanent; <see cref="Until"/> runs out on its own date_
/// </summary>
/// <param name="PaidUntil">the calendar they run out on, <see langword="null"/> where it never does</param>
public readonly record struct WarriorPlan(WarriorPlanKind Kind, DateTimeOffset? PaidUntil = null)
{
    public static WarriorPlan Free => new(WarriorPlanKind.Free);
    public static WarriorPlan Unknown => new(WarriorPlanKind.Unknown);
    public static WarriorPlan Lifetime => new(WarriorPlanKind.Lifetime);

    /// <summary>
    /// _their paid plan is in its grace period_
    /// </summary>
    public static WarriorPlan PaymentProblem => new(WarriorPlanKind.PaymentProblem);

    public static WarriorPlan Until(DateTimeOffset date) => new(WarriorPlanKind.Until, date);

    /// <summary>
    /// the checks run in order, so a non-warrior is free even on a lifetime plan, lifetime wins
    /// over a grace state, and a warrior with no access date counts as lifetime.
    /// </summary>
    public static WarriorPlan FromEntitlement(bool warrior, string plan, string state, DateTimeOffset? accessUntil)
        => !warrior ? Free
        : plan == "lifetime" ? Lifetime
        : state == "grace" ? PaymentProblem
        : accessUntil is { } until ? Until(until)
        : Lifetime;

    /// <summary>
    /// _several answers may be in: lifetime beats any date, the latest date beats the rest; a payment
    /// problem beats unknown, and unknown (or no answer at all) beats free_
    /// </summary>
    public static WarriorPlan Combine(IReadOnlyCollection<WarriorPlan> plans)
    {
        // Contains compares kind and date together, so this matches plans built the way the static
        // helpers build them.
        if (plans.Contains(Lifetime)) return Lifetime;
        var paidUntil = plans.Where(p => p.Kind is WarriorPlanKind.Until).Select(p => p.PaidUntil!.Value).ToList();
        // of several dated plans only the latest date is kept.
        if (paidUntil.Count > 0) return Until(paidUntil.Max());
        if (plans.Contains(PaymentProblem)) return PaymentProblem;
        // an empty collection counts as unknown rather than free.
        return plans.Contains(Unknown) || plans.Count == 0 ? Unknown : Free;
    }
}

/// <summary>
/// _how long a new lock may still be made for_
/// </summary>
/// <param name="Latest">the furthest point a lock may reach, <see langword="null"/> where there is no cap</param>
public readonly record struct LockLimit(LockLimitKind Kind, DateTimeOffset? Latest = null)
{
    /// <summary>
    /// _the limit <paramref name="plan"/> sets at <paramref name="now"/> — a paid date already past counts
    /// as unknown_
    /// </summary>
    public static LockLimit Of(WarriorPlan plan, DateTimeOffset now) => plan.Kind switch
    {
        WarriorPlanKind.Free => new LockLimit(LockLimitKind.NeedsWarrior),
        WarriorPlanKind.Lifetime => new LockLimit(LockLimitKind.NoLimit),
        WarriorPlanKind.PaymentProblem => new LockLimit(LockLimitKind.PaymentProblem),
        WarriorPlanKind.Until when plan.PaidUntil is { } until && until > now => new LockLimit(LockLimitKind.Until, until),
        _ => new LockLimit(LockLimitKind.Checking),
    };

    /// <summary>
    /// _whether a new lock may be made at all_
    /// </summary>
    public bool CanLock => Kind is LockLimitKind.NoLimit || Kind is LockLimitKind.Until;
}

/// <summary>
/// _the lock lengths and where each ends, read on the calendar in the lock's own zone_
/// </summary>
public static class LockLengths
{
    /// <summary>
    /// any length beyond the four named ones takes the one-year arm. month steps follow
    /// DateTime.AddMonths, so 31 January plus one month lands on the last day of February.
    /// </summary>
    public static DateTimeOffset End(this LockLength length, DateTimeOffset floor, TimeZoneInfo? zone = null) => length switch
    {
        LockLength.Week => CalendarMath.Add(floor, zone, local => local.AddDays(7)),
        LockLength.Month => CalendarMath.Add(floor, zone, local => local.AddMonths(1)),
        LockLength.ThreeMonths => CalendarMath.Add(floor, zone, local => local.AddMonths(3)),
        LockLength.SixMonths => CalendarMath.Add(floor, zone, local => local.AddMonths(6)),
        _ => CalendarMath.Add(floor, zone, local => local.AddYears(1)),
    };
}

/// <summary>
/// _the one place calendar time is added to a fixed instant as read in a zone, skipped and repeated local
/// times resolved_
/// </summary>
internal static class CalendarMath
{
    public static DateTimeOffset Add(DateTimeOffset instant, TimeZoneInfo? zone, Func<DateTime, DateTime> add)
    {
        zone ??= TimeZoneInfo.Local;
        // the kind is cleared so the zone checks below read this as a wall-clock time in the zone
        // and not as local or UTC.
        var local = DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(instant, zone).DateTime, DateTimeKind.Unspecified);
        DateTime end;
        try
        {
            end = add(local);
        }
        catch (ArgumentOutOfRangeException) { return instant; } // past the calendar's end, the instant stands
        TimeSpan offset;
        // a wall time skipped by a clock change takes the offset from twelve hours earlier, so it
        // is read on the offset in force before the gap.
        if (zone.IsInvalidTime(end)) offset = zone.GetUtcOffset(end.AddHours(-12));
        else if (zone.IsAmbiguousTime(end)) offset = zone.GetAmbiguousTimeOffsets(end).Max();
        else offset = zone.GetUtcOffset(end);
        return new DateTimeOffset(end, offset).ToUniversalTime();
    }
}

/// <summary>
/// _one of the lengths, or a moment picked_
/// </summary>
public readonly record struct LockChoice(LockLength? Length, DateTimeOffset? Custom)
{
    public static LockChoice Of(LockLength length) => new(length, null);

    public static LockChoice Date(DateTimeOffset date) => new(null, date);
}

/// <summary>
/// _locking for a chosen length or <strong>up to</strong> a chosen date, within the limit's cap.
/// <see cref="Floor"/> is the later of now and what is locked already, so an extension always lies ahead
/// of what is locked — the ends are worked out on that calendar in <see cref="Zone"/> (the system's until
/// asked otherwise)_
/// </summary>
public sealed class LockPlan
{
    public LockPlan(DateTimeOffset floor, LockLimit limit, TimeZoneInfo? zone = null)
    {
        Floor = floor;
        Limit = limit;
        // a missing zone falls back to the system zone, the same default CalendarMath uses.
        Zone = zone ?? TimeZoneInfo.Local;
    }

    public DateTimeOffset Floor { get; }
    public LockLimit Limit { get; }
    public TimeZoneInfo Zone { get; }

    public static LockPlan New(DateTimeOffset now, WarriorPlan plan, TimeZoneInfo? zone = null)
        => new(now, LockLimit.Of(plan, now), zone);

    /// <summary>
    /// _adding to a lock already made: a date in the past extends nothing, so that floor is now_
    /// </summary>
    public static LockPlan Extending(DateTimeOffset until, DateTimeOffset now, WarriorPlan plan, TimeZoneInfo? zone = null)
        => new(until > now ? until : now, LockLimit.Of(plan, now), zone);

    public DateTimeOffset End(LockChoice choice)
        => choice.Length is { } length ? LockLengths.End(length, Floor, Zone) : choice.Custom!.Value;

    /// <summary>
    /// _a length whose end lies past the cap_
    /// </summary>
    public bool IsPast(LockLength length) => Limit.Latest is { } cap && LockLengths.End(length, Floor, Zone) > cap;

    /// <summary>
    /// _the span a custom date may be picked in: from <see cref="Lead"/> past the floor up to the cap, or
    /// <see cref="FarthestYears"/> on where there is none — <see langword="null"/> where it is empty_
    /// </summary>
    public (DateTimeOffset From, DateTimeOffset To)? CustomRange
    {
        get
        {
            // a custom date must be at least an hour past the floor. with a cap half an hour past
            // the floor, from lies after to and the range is null.
            var from = Floor + Lead;
            var to = Limit.Latest ?? CalendarMath.Add(Floor, Zone, local => local.AddYears(FarthestYears));
            return from <= to ? (from, to) : null;
        }
    }

    /// <summary>
    /// _first pick: <paramref name="preferred"/> where it stays within the cap, otherwise the cap itself
    /// as a date where a custom date may reach it — <see langword="null"/> where neither fits_
    /// </summary>
    public LockChoice? FirstChoice(LockLength preferred = LockLength.Month)
    {
        if (!IsPast(preferred)) return LockChoice.Of(preferred);
        // when a cap exists, to equals the cap, so in practice this asks whether the cap is at
        // least an hour past the floor.
        if (Limit.Latest is { } cap && CustomRange is { From: var from, To: var to } && from <= cap && cap <= to)
            return LockChoice.Date(cap);
        return null;
    }

    public bool Fits(LockChoice choice)
    {
        // each clause must hold: the limit allows locking, the end lies after the floor, a custom
        // end is at least Lead past the floor, and the end stays within any cap. with a cap twenty
        // days out, a month fails and a week fits.
        return Limit.CanLock && End(choice) is var end
            && end > Floor
            && !(choice.Custom is not null && end < Floor + Lead)
            && (Limit.Latest is not { } latest || end <= latest);
    }

    /// <summary>
    /// _a copy of the policy locked until <paramref name="choice"/>'s end — the start stays where a lock is
    /// still running; <see langword="null"/> where nothing qualifies_
    /// </summary>
    public PolicyDocument? Applying(LockChoice choice, PolicyDocument policy, DateTimeOffset now)
    {
        if (!Fits(choice)) return null;
        // the policy passed in is left alone and only the copy is changed.
        var copy = policy.Copy();
        copy.Locks.UninstallUntil = End(choice);
        // the start keeps its old value only where one is set and the original policy reports a
        // lock at now; a lapsed or absent lock starts again at now.
        if (copy.Locks.UninstallStartedAt is null || !policy.Locks.IsLocked(now))
            copy.Locks.UninstallStartedAt = now;
        return copy;
    }

    /// <summary>
    /// _how far past the floor a custom date must lie at least_
    /// </summary>
    public static readonly TimeSpan Lead = TimeSpan.FromHours(1);

    /// <summary>
    /// _how far a custom date reaches where there is no cap_
    /// </summary>
    public const int FarthestYears = 100;
}

/// <summary>
/// _what's left as a whole number in the biggest unit it fills — days, then hours, then minutes rounded
/// up and never below one_
/// </summary>
public readonly record struct LockCountdown(CountdownUnit Unit, int Count)
{
    public static LockCountdown Until(DateTimeOffset end, DateTimeOffset now)
    {
        // a past end is clamped to zero seconds.
        var seconds = Math.Max((end - now).TotalSeconds, 0);
        // counts are cut down, not rounded, so 90,000 seconds is one day and 5,400 seconds is one
        // hour.
        if (seconds / 86_400 is var days and >= 1) return new LockCountdown(CountdownUnit.Days, (int)days);
        if (seconds / 3_600 is var hours and >= 1) return new LockCountdown(CountdownUnit.Hours, (int)hours);
        // 90 seconds rounds up to two minutes, and zero still reads as one minute.
        return new LockCountdown(CountdownUnit.Minutes, Math.Max((int)Math.Ceiling(seconds / 60), 1));
    }
}
