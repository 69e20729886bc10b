/*
 * Holds the words and timings for Today's small moments. The psst timer counts from the last touch
 * and fires only once per visit while the window is free. The morning greeting is owed before noon
 * local time, on a day not yet recorded, and only for an OnGuard or Strict status. DayKey writes the
 * date in a fixed yyyy-MM-dd form with the invariant culture, so the stored day compares equal
 * whatever the user's culture. The stretch lifts to 1.1 for 700 ms and is given back at 800 ms.
 */
namespace CalneTo.Core.Today;

using System.Globalization;
using CalneTo.Core.Languages;

/// <summary>
/// Small moments on Today, their words and their timings: the "psst" after a quiet spell, the
/// morning greeting, the stretch, and the held call.
/// </summary>
public static class TodayMoments
{
    /// <summary>The gentle lift, as a scale factor.</summary>
    public const double StretchTo = 1.1;

    /// <summary>Quiet for this long while free, and he speaks up.</summary>
    public static readonly TimeSpan PsstAfter = TimeSpan.FromSeconds(20);

    /// <summary>How long the "psst" stands.</summary>
    public static readonly TimeSpan PsstHold = TimeSpan.FromSeconds(1.8);

    /// <summary>How long the morning greeting stands.</summary>
    public static readonly TimeSpan MorningHold = TimeSpan.FromSeconds(1.8);

    /// <summary>Delay between the window opening and the greeting.</summary>
    public static readonly TimeSpan MorningDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>How long the lift holds.</summary>
    public static readonly TimeSpan StretchUp = TimeSpan.FromMilliseconds(700);

    /// <summary>When the lift is given back.</summary>
    public static readonly TimeSpan StretchBackAt = TimeSpan.FromMilliseconds(800);

    /// <summary>Held this long, he starts a call.</summary>
    public static readonly TimeSpan CallAfter = TimeSpan.FromMilliseconds(1600);

    /// <summary>What he says after a quiet spell.</summary>
    public static string Psst => Lang.T("Psst. Still here.");

    /// <summary>"Good morning", with the day of the streak once there is one.</summary>
    public static string Morning(int days) => days < 1
        ? Lang.T("Good morning!")
        : Lang.F("Good morning! Day {0}.", days.ToString(CultureInfo.CurrentCulture));

    /// <summary>
    /// How long until the next "psst": <see cref="PsstAfter"/> past <paramref name="lastTouch"/>,
    /// zero once that time has gone, and null where the window is not free or it was already said this visit.
    /// </summary>
    public static TimeSpan? PsstIn(DateTimeOffset lastTouch, DateTimeOffset now, bool free, bool saidThisVisit)
    {
        // Null means no psst is scheduled at all, which differs from zero, which means now.
        if (!free || saidThisVisit) return null;

        // Both times are subtracted as offsets, so the gap is measured in real time whatever their
        // offsets are.
        TimeSpan elapsed = now - lastTouch;
        // A last touch in the future counts as now, so the wait never grows past PsstAfter.
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;

        // Example: 12 s since the last touch leaves 8 s, and 25 s gives zero.
        return elapsed >= PsstAfter ? TimeSpan.Zero : PsstAfter - elapsed;
    }

    /// <summary>The local day, which is what the morning greeting's date means.</summary>
    public static string DayKey(DateTimeOffset localNow) => localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether today's morning greeting is still owed: eligible, before noon, and not yet said on this date.
    /// </summary>
    public static bool MorningDue(DateTimeOffset localNow, string? saidOn, bool eligible) =>
        eligible && localNow.Hour < 12 && saidOn != DayKey(localNow);

    /// <summary>
    /// Whether the status is one the morning greeting belongs over.
    /// </summary>
    public static bool MorningStatus(TodayStatus status) => status is TodayStatus.OnGuard or TodayStatus.Strict;
}
