using System;

namespace CalneTo.Core.Me
{
    /// <summary>One run of calendar days, from Start to End.</summary>
    public readonly record struct StreakSpan(DateTimeOffset Start, DateTimeOffset End);

    /// <summary>One cell of the calendar grid: the day's start, its length, the
    /// part of it covered, its level and whether it is today.</summary>
    public sealed record CalendarDay(DateTimeOffset Start, TimeSpan Length,
                                     TimeSpan Covered, Int32 Level, Boolean Today);
}
