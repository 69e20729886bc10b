/*
 * Converts instants to local calendar dates in a given zone and back to the instant a local day
 * begins, so day counts follow the calendar rather than fixed 24-hour blocks.
 */

namespace CalneTo.Core.Challenges;

/// <summary><c>ChallengeDays</c> — calendar-day math in the chosen zone.</summary>
public static class ChallengeDays
{
    public const long DayMs = 86_400_000L;

    public static DateTime LocalDate(long at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(at), zone).Date;

    public static long StartOf(DateTime date, TimeZoneInfo zone)
    {
        // A midnight skipped by a daylight-saving jump is moved forward in 30-minute steps to the
        // first valid local time. A repeated midnight takes the largest offset, which is its
        // earlier instant.
        DateTime at = DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(at)) at = at.AddMinutes(30);
        TimeSpan offset = zone.IsAmbiguousTime(at)
            ? zone.GetAmbiguousTimeOffsets(at).Max()
            : zone.GetUtcOffset(at);
        return new DateTimeOffset(at, offset).ToUnixTimeMilliseconds();
    }

    public static long Midnight(long at, TimeZoneInfo zone) =>
        StartOf(LocalDate(at, zone), zone);
    public static long DayAfter(long midnight, TimeZoneInfo zone) =>
        StartOf(LocalDate(midnight, zone).AddDays(1), zone);
    /// <summary>
    /// Counts whole calendar-date steps, so a 23- or 25-hour day still counts as one. DayOf makes
    /// the start date day 1.
    /// </summary>
    public static int Between(long from, long to, TimeZoneInfo zone) =>
        (int)(LocalDate(to, zone) - LocalDate(from, zone)).TotalDays;
    public static int DayOf(long start, long at, TimeZoneInfo zone) =>
        Between(start, at, zone) + 1;
}
