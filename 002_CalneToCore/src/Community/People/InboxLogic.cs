/*
 * Sorts inbox items into day sections in the given time zone and formats the time shown beside
 * each one. Days groups items by Of and orders the groups by enum order, so Today comes first and
 * empty sections are left out. Time takes the section that Of chose, so the format matches the
 * heading the item sits under. Both read "now" in the same zone as the item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalneTo.Core.Kip;
using CalneTo.Core.Languages;
using static CalneTo.Core.Languages.Lang;

namespace CalneTo.Core.Community.People;

/// <summary>
/// The inbox day logic: which day an item sits under in the device's zone, and the time shown
/// beside it.
/// </summary>
public static class InboxLogic
{
  /// <summary>
  /// Today, Yesterday, This week, This month (the last 30 days), and Earlier for the rest.
  /// </summary>
  public enum Section { Today, Yesterday, ThisWeek, ThisMonth, Earlier }

  public static string Title(Section s) => s switch
  {
    Section.Today => T("Today"),
    Section.Yesterday => T("Yesterday"),
    Section.ThisWeek => T("This week"),
    Section.ThisMonth => T("This month"),
    _ => T("Earlier"),
  };

  /// <summary>
  /// Gives the wall-clock time in the zone. Dropping the offset lets it compare directly with the
  /// local midnight that Of builds.
  /// </summary>
  private static DateTime Local(long ms, TimeZoneInfo zone)
    => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).DateTime;

  public static Section Of(long? ms, DateTimeOffset now, TimeZoneInfo zone)
  {
    // A missing timestamp always sorts into Earlier, and Time shows it as an empty string.
    if (ms is not { } v) return Section.Earlier;
    var day = Local(v, zone);
    var today = TimeZoneInfo.ConvertTime(now, zone).DateTime.Date;
    // Timestamps later than now also pass this check, so an item whose clock runs ahead still
    // shows under Today.
    if (day >= today) return Section.Today;
    if (day >= today.AddDays(-1)) return Section.Yesterday;
    // The cutoffs count back whole days from today's midnight. If today starts on the 10th, an
    // item at 15:00 on the 3rd is in This week, and one at 23:59 on the 2nd is in This month.
    if (day >= today.AddDays(-7)) return Section.ThisWeek;
    if (day >= today.AddDays(-30)) return Section.ThisMonth;
    return Section.Earlier;
  }

  /// <summary>
  /// A bare hour under Today and Yesterday; a day name for the week; the date otherwise, with
  /// the year once it stops being this one.
  /// </summary>
  public static string Time(long? ms, Section section, DateTimeOffset now, TimeZoneInfo zone)
  {
    if (ms is not { } v) return "";
    var day = Local(v, zone);
    // The invariant culture keeps English day and month names and AM/PM whatever the device locale
    // is: 14:05 shows as "2:05 PM".
    var inv = CultureInfo.InvariantCulture;
    // The year test compares calendar years in the zone, so an item from late last year, read in
    // early January, gets its year even while it sits under This month.
    return section switch
    {
      Section.Today or Section.Yesterday => day.ToString("h:mm tt", inv),
      Section.ThisWeek => day.ToString("ddd", inv),
      _ => day.Year == TimeZoneInfo.ConvertTime(now, zone).Year
          ? day.ToString("MMM d", inv)
          : day.ToString("MMM d, yyyy", inv),
    };
  }

  /// <summary>Grouped by section, in section order.</summary>
  public static IReadOnlyList<(Section, IReadOnlyList<InboxItem>)> Days(
    IEnumerable<InboxItem> items, DateTimeOffset now, TimeZoneInfo zone)
    => [.. from i in items
           group i by Of(i.CreatedMs, now, zone) into g
           orderby g.Key
           select ((Section, IReadOnlyList<InboxItem>))(g.Key, [.. g])];
}
