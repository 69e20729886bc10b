/*
 * Counts foreground seconds per wall day and per app in a dictionary that System.Text.Json saves
 * under short property names. Record splits each span at day boundaries found through Day and,
 * along the way, pins Today, TodayStarts and TodayEnds. While that day lasts, a time zone or
 * daylight change cannot move its key or end. Used reads through Day without pinning. After each
 * record, Trim drops the oldest days beyond Keep.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Guard;

/// <summary>
/// How long each app has been in the foreground, counted per app and per day, so a daily limit
/// can be told how much of its length is used.
/// </summary>
/// <remarks>
/// A day is the wall day in the zone given, so the limit resets at local midnight.
/// Only the last few days are kept.
/// </remarks>
public sealed class UsageLedger {
  /// <summary>How many days are kept: today and the seven before it.</summary>
  public const int KeepDays = 8;

  /// <summary>The day the counters below belong to, in the zone they were read in.</summary>
  [JsonPropertyName("today")] public string? Today { get; set; }

  /// <summary>The first instant of <see cref="Today"/>, so a change of zone or a daylight change cannot move it.</summary>
  [JsonPropertyName("todayStarts")] public DateTimeOffset? TodayStarts { get; set; }

  /// <summary>The midnight <see cref="Today"/> ends at.</summary>
  [JsonPropertyName("todayEnds")] public DateTimeOffset? TodayEnds { get; set; }

  /// <summary>Seconds in the foreground, keyed by the day in its zone, then by app id.</summary>
  [JsonPropertyName("days")] public Dictionary<string, Dictionary<string, double>> Days { get; init; } = [];

  /// <summary>How many days are kept; not saved with the ledger.</summary>
  [JsonIgnore] public int Keep { get; set; } = KeepDays;

  /// <summary>Adds the span from <paramref name="start"/> to <paramref name="end"/> to the day of <paramref name="start"/>, splitting at midnight.</summary>
  public void Record(string appId, DateTimeOffset start, DateTimeOffset end, TimeZoneInfo zone) {
    // An empty or reversed span records nothing.
    if (end <= start) return;
    var day = start;
    while (day < end) {
      // Recording pins the day, so crossing into a new day moves Today forward.
      var (key, next) = Day(day, zone, pin: true);
      // Recording stops at the earlier of the span's end and the next midnight. The next <= day
      // test makes sure the loop always moves forward. For example, 23:30 to 00:30 puts 1800
      // seconds on each of the two days.
      var ends = next <= day || next >= end ? end : next;   // the span ends first, or a zone with no midnight tonight
      var perApp = Days.TryGetValue(key, out var found) ? found
        : Days[key] = new Dictionary<string, double>(StringComparer.Ordinal);
      // An app not yet seen on that day starts from zero.
      perApp[appId] = perApp.GetValueOrDefault(appId) + (ends - day).TotalSeconds;
      day = ends;
    }
    // Trimming after every record keeps the dictionary at no more than Keep days.
    Trim();
  }

  /// <summary>The time the app has spent in the foreground on the day <paramref name="date"/> falls into.</summary>
  public TimeSpan Used(string appId, DateTimeOffset date, TimeZoneInfo zone) {
    // Reading does not pin, so looking up a past or future date never moves Today.
    var key = this.Day(date, zone, pin: false).Key;
    return Days.TryGetValue(key, out var perApp) && perApp.TryGetValue(appId, out var seconds)
      ? TimeSpan.FromSeconds(seconds)
      : TimeSpan.Zero;
  }

  /// <summary>The day key and its end for <paramref name="date"/>, in <paramref name="zone"/>, keeping <see cref="Today"/>'s end stable while its own day lasts.</summary>
  public (string Key, DateTimeOffset Ends) Day(DateTimeOffset date, TimeZoneInfo zone, bool pin) {
    // Any instant inside the pinned range gets the stored key and end, even if the zone now gives
    // a different wall date.
    if (Today is { } today && TodayStarts is { } starts && TodayEnds is { } ends && date >= starts && date < ends)
      return (today, ends);
    var key = Key(date, zone);
    var next = ZoneClock.StartOfNextDay(date, zone);
    // The pin moves only when no end is known or the instant has reached it, so an earlier instant
    // never pulls it back.
    if (pin && (TodayEnds is not { } at || date >= at)) {
      // The local midnight is resolved to an instant. If it comes after the instant itself, the
      // instant is used as the start, so the pinned range always contains the date that set it.
      var start = ZoneClock.Resolve(ZoneClock.Wall(date, zone).Date, zone)[0];
      Today = key;
      TodayStarts = start <= date ? start : date;
      TodayEnds = next;
    }
    return (key, next);
  }

  /// <summary>The day an instant falls into, as the wall day in <paramref name="zone"/>.</summary>
  internal static string Key(DateTimeOffset date, TimeZoneInfo zone)
    => TimeZoneInfo.ConvertTime(date, zone).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

  private void Trim() {
    // Keys in yyyy-MM-dd form sort in date order. They are copied to a list first because removing
    // entries while enumerating the dictionary would throw.
    if (Days.Count <= Keep) return;
    // The wall days sort as text; drop the oldest until the count is right again.
    foreach (var stale in Days.Keys.Order(StringComparer.Ordinal).Take(Days.Count - Keep).ToList())
      Days.Remove(stale);
  }
}
