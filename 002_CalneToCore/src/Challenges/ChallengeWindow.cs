/*
 * For official challenges at least a day long, moves start and end onto local midnights in the
 * zone while keeping each bound's nearest UTC date. The original is returned when nothing shifts.
 */
namespace CalneTo.Core.Challenges;

public static class ChallengeWindow
{
    const long HalfDay = 43_200_000L;

    /// <summary>
    /// Start plus half a day and end minus half a day round each bound to its nearest UTC date.
    /// Taking the local midnight after the end date keeps the end exclusive.
    /// </summary>
    public static Challenge Local(Challenge c, TimeZoneInfo zone) =>
        c.Official && c.End > c.Start && c.End - c.Start >= 86_400_000L
            ? SameDate(c.Start + HalfDay, zone) is { } start
                && ChallengeDays.DayAfter(SameDate(c.End - HalfDay, zone), zone) is { } end
                && (start != c.Start || end != c.End)
                ? c with { Start = start, End = end }
                : c
            : c;

    static long SameDate(long at, TimeZoneInfo zone) =>
        ChallengeDays.StartOf(DateTimeOffset.FromUnixTimeMilliseconds(at).UtcDateTime.Date, zone);
}
