/*
 * Supplies the fixed names and plain wording for the page that explains how the protection keeps
 * running, and says how long ago the service's last check was. CheckedLine requires a Ready reach
 * and a known check time, then hands the time to Checked. Checked chooses between "just now", a
 * time of day and a short date with time, by comparing the check time with the current time in one
 * zone.
 */
using System.Runtime.CompilerServices;
using CalneTo.Core.Languages;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>
/// How CalneTo stays on, in a way a person can picture.
/// <para>
/// Two pieces, visible and short: CalneTo (this app) and CalneTo Watch (the small piece that restarts
/// the main one). Both always run while CalneTo does, so there's no switch to find and nothing the
/// title controls.
/// </para>
/// </summary>
public static class StaysOn
{
  /// <summary>The names of the pieces. Fixed, and the same in every language.</summary>
  public const string CalneTo = "CalneTo";
  /// <summary>
  /// These names skip Lang.T, so every language shows them unchanged.
  /// </summary>
  public const string Watch = "CalneTo Watch";
  public const string Service = "CalneTo Service";

  public static string Title => Lang.T("How CalneTo stays on");

  public static string Intro => Lang.T("Two parts keep CalneTo working in the background. Neither has a switch: they’re on whenever CalneTo is.");

  // The checklist's words, said to the whole PC.

  public static string Apps => Lang.T("Apps and browsers");

  public static string Internet => Lang.T("The internet");

  /// <summary>Said of the network lock: apps with their own DNS often ignore the setting that steers names.</summary>
  public static string OwnLookups => Lang.T("Their own lookups");

  public static string EachOther => Lang.T("Start each other again");

  public static string LockPlain => Lang.T("Apps can’t go round CalneTo to find sites.");

  public static string GuardPlain => Lang.T("If CalneTo Service stops, a second service starts it again and keeps blocking meanwhile.");

  /// <summary>
  /// "Checked just now" / "Checked at 16:14", against when the service answered the last check.
  /// <c>culture</c> and <c>zone</c> are injectable so tests don't depend on the machine's.
  /// </summary>
  public static string Checked(DateTimeOffset at, DateTimeOffset now,
    System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null)
  {
    // With no zone given, the machine's local zone is used, the same as the SleepWords formatters
    // receive.
    DateTimeOffset Local(DateTimeOffset t)
      => zone is null ? t.ToLocalTime() : TimeZoneInfo.ConvertTime(t, zone);

    // Duration makes the gap absolute, so a check time up to a minute either side of now reads
    // "just now". A gap of 59 seconds qualifies and a gap of 60 does not.
    if ((now - at).Duration() < TimeSpan.FromMinutes(1)) { return Lang.T("Checked just now"); }

    // The same-day test uses the same zone as the formatting. A check at 23:50 read at 00:10 the
    // next day is twenty minutes old but falls on a different date, so it gets the date form.
    var when = Local(at).Date == Local(now).Date
      ? SleepWords.Time(at, culture, zone)
      : SleepWords.ShortWithTime(at, now, culture, zone);

    return Lang.F("Checked {0}", when);
  }

  /// <summary>
  /// The check's age for <paramref name="i"/>, or <c>null</c> when it can't be said: the service
  /// isn't answering, or hasn't started one yet. Nothing appears then rather than a stale time.
  /// </summary>
  public static string? CheckedLine(ProtectInputs i,
    System.Globalization.CultureInfo? culture = null, TimeZoneInfo? zone = null)
    => i.Reach == ProtectReach.Ready && i.Status?.CheckedAt is { } at
      ? Checked(at, i.Now, culture, zone)
      : null;
}
