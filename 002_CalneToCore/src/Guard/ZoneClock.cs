/*
 * Converts between instants and wall-clock faces in a time zone so that rest times land correctly
 * across daylight-saving changes. Wall turns an instant into an unspecified local face.
 * MinuteOfDay reads that face, while StartOfNextDay and Next build a new face and turn it back
 * into instants through Resolve. Resolve always returns at least one instant, in ascending order.
 * StartOfNextDay takes the first of them, and Next scans for the first one after now.
 */
namespace CalneTo.Core.Guard;

/// <summary>
/// Wall-clock resolution in a zone: ambiguous times resolve to every
/// instant that shows them, and nonexistent times resolve to the instant the
/// gap ends.
/// </summary>
internal static class ZoneClock
{
    /// <summary>The wall-clock face an instant shows in a zone.</summary>
    public static DateTime Wall(DateTimeOffset instant, TimeZoneInfo zone)
    {
        // The kind is forced to Unspecified so that later TimeZoneInfo calls read the value as a
        // face in the given zone, not as local or UTC time.
        return DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(instant, zone).DateTime, DateTimeKind.Unspecified);
    }

    /// <summary>Minutes since local midnight in a zone.</summary>
    public static int MinuteOfDay(DateTimeOffset instant, TimeZoneInfo zone)
    {
        var wall = Wall(instant, zone);
        // The result ranges from 0 to 1439 and drops seconds, so 07:30:59 gives 450.
        return wall.Hour * 60 + wall.Minute;
    }

    /// <summary>
    /// Local midnight of the zone day following the one containing
    /// <paramref name="instant"/>; an ambiguous midnight takes the earlier
    /// instant.
    /// </summary>
    public static DateTimeOffset StartOfNextDay(DateTimeOffset instant, TimeZoneInfo zone)
    {
        // AddDays works on the face, so a 23- or 25-hour day still lands on the next calendar
        // midnight. A midnight inside a gap resolves to the instant the gap ends.
        var wall = Wall(instant, zone).Date; // unspecified midnight
        return Resolve(wall.AddDays(1), zone)[0];
    }

    /// <summary>
    /// The earliest occurrence of <paramref name="minute"/> past local
    /// midnight in <paramref name="zone"/> that lies strictly after
    /// <paramref name="now"/>, looking at today, tomorrow and the day after.
    /// </summary>
    public static DateTimeOffset Next(int minute, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Three days cover a minute that has already passed today. The minute is not
        // range-checked: 1500 lands on the next day's 01:00 face.
        var today = Wall(now, zone).Date; // unspecified
        for (var offset = 0; offset < 3; offset++)
        {
            var wall = today.AddDays(offset).AddMinutes(minute);
            // Because the instants are ascending, in a fall-back hour the first occurrence is
            // taken, or the repeat once the first has passed.
            foreach (var instant in Resolve(wall, zone))
            {
                if (instant > now)
                {
                    return instant;
                }
            }
        }

        // Unreachable in practice; fall back to a day from now.
        return now.AddDays(1);
    }

    /// <summary>
    /// Resolves an unspecified wall time in a zone to every instant it
    /// shows, in UTC and ascending: usually one, two for the fall-back hour,
    /// and for a nonexistent spring-forward time the single instant at which
    /// the gap ends.
    /// </summary>
    public static DateTimeOffset[] Resolve(DateTime wall, TimeZoneInfo zone)
    {
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        if (zone.IsAmbiguousTime(wall))
        {
            // Each offset gives a different UTC instant for the same face. For example, 01:30 in a
            // zone going from -04:00 to -05:00 gives 05:30 and 06:30 UTC.
            return zone.GetAmbiguousTimeOffsets(wall)
                .Select(o => new DateTimeOffset(wall, o).ToUniversalTime())
                .Distinct()
                .Order()
                .ToArray();
        }

        if (!zone.IsInvalidTime(wall))
        {
            return [new DateTimeOffset(wall, zone.GetUtcOffset(wall)).ToUniversalTime()];
        }

        // Nonexistent (gap) time: no instant shows it. Take the offsets
        // twelve hours either side, bracket the transition between the two
        // instants the wall time would mean under each, and search in epoch
        // seconds for the first second that no longer has the earlier offset.
        var before = zone.GetUtcOffset(wall - TimeSpan.FromHours(12));
        var after = zone.GetUtcOffset(wall + TimeSpan.FromHours(12));
        // Reading the face with each offset gives two instants that straddle the transition. For
        // face 02:30 going from -05:00 to -04:00, these are 06:30 and 07:30 UTC, and the switch is
        // at 07:00 UTC.
        var local = new DateTimeOffset(wall, after); // seconds epoch (truncated)
        var lo = local.ToUnixTimeSeconds();
        var hi = new DateTimeOffset(wall, before).ToUnixTimeSeconds();
        // The swap keeps lo as the smaller value whichever way the offsets differ.
        if (lo > hi)
        {
            (lo, hi) = (hi, lo);
        }

        // Binary search: lo keeps the earlier offset, hi does not.
        while (hi - lo > 1)
        {
            var mid = lo + (hi - lo) / 2;
            // Each step keeps lo on the earlier offset and hi off it, until the two are one second
            // apart.
            if (zone.GetUtcOffset(DateTimeOffset.FromUnixTimeSeconds(mid)) == before)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        // hi is then the first second under the new offset: 07:00 UTC in the example, which shows
        // 03:00.
        return [DateTimeOffset.FromUnixTimeSeconds(hi)];
    }
}
