/*
 * Keeps a per-day journal keyed by local date, where every change (pledge, check-in, slip or
 * reading) goes through Update. Update copies the dictionary, transforms that day's entry (or a
 * fresh empty one) and returns a new record, leaving the old snapshot as it was. Key converts the
 * instant into the given zone, or the machine's local zone, before formatting, so one instant can
 * fall on different days in different zones. Entry, GoldenDays and UrgesBeaten only read Days;
 * UrgesBeaten is left out of the JSON. Saving and loading go through System.Text.Json, and
 * unparseable or null JSON loads as an empty log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace CalneTo.Core.Journey;

/// <summary>
/// The daily journal: one <see cref="DailyEntry"/> per local calendar day,
/// keyed <c>yyyy-MM-dd</c>. The log is immutable; each action returns a new
/// snapshot.
///
/// <para>
/// <b>Day keys use the local date</b>, so checking in at 23:40 lands on that
/// same day. A <see cref="TimeZoneInfo"/> is injectable for tests.
/// </para>
/// </summary>
public sealed record DailyLog
{
    /// <summary>
    /// Pins the JSON key to "days", so saved data does not depend on the C# property name.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("days")]
    public IReadOnlyDictionary<string, DailyEntry> Days { get; init; }

    /// <summary>
    /// Starts with an empty dictionary, so a new log never has a null Days and its readers need no
    /// null checks.
    /// </summary>
    public DailyLog()
    {
        Days = new Dictionary<string, DailyEntry>();
    }

    /// <summary>The <c>yyyy-MM-dd</c> key for <paramref name="at"/> in its local zone.</summary>
    public static string Key(DateTimeOffset at, TimeZoneInfo? zone = null)
        => TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The day's entry, or an empty one for a day not yet started.</summary>
    public DailyEntry Entry(DateTimeOffset on, TimeZoneInfo? zone = null)
        => Days.TryGetValue(Key(on, zone), out DailyEntry? e) ? e : new DailyEntry();

    /// <summary>
    /// Every golden day (<see cref="DailyEntry.Golden"/>) from <paramref name="streakStartMs"/>,
    /// as <c>streak-day</c> numbers.
    /// </summary>
    public IReadOnlySet<int> GoldenDays(long? streakStartMs)
        => streakStartMs is null
            ? new HashSet<int>()
            : Days.Values
                .Where(e => e.Golden && e.CheckedInAt is { } at && at.ToUnixTimeMilliseconds() >= streakStartMs
                    && e.StreakDay is not null)
                .Select(e => e.StreakDay!.Value)
                .ToHashSet();

    /// <summary>Records "I'm staying sober today"; only the first pledge of the day counts.</summary>
    public DailyLog Pledge(DateTimeOffset at, long? streakStartMs, int? streakDay,
        TimeZoneInfo? zone = null)
        => Update(at, zone, e => e.PledgedAt is null
            ? (e with { PledgedAt = at }).Stamp(streakStartMs, streakDay)
            : e);

    /// <summary>The morning check-in answer.</summary>
    public DailyLog CheckIn(CheckInAnswer answer, DateTimeOffset at,
        long? streakStartMs, int? streakDay, TimeZoneInfo? zone = null)
        => Update(at, zone, e => (e with { CheckedInAt = e.CheckedInAt ?? at, CheckIn = answer })
            .Stamp(streakStartMs, streakDay));

    /// <summary>The slip-day answer; the first slip time of the day is kept.</summary>
    public DailyLog Slipped(SlipAnswer answer, DateTimeOffset at, TimeZoneInfo? zone = null)
        => Update(at, zone, e => e with { SlipAt = e.SlipAt ?? at, Slip = answer });

    /// <summary>Reading a devotional chapter or a Bible passage.</summary>
    public DailyLog ReadOne(string slug, DateTimeOffset at, long? streakStartMs, int? streakDay,
        TimeZoneInfo? zone = null)
        => Update(at, zone, e => e.Read is null
            ? (e with { Read = slug, ReadAt = at }).Stamp(streakStartMs, streakDay)
            : e);

    /// <summary>
    /// Urges beaten = the urges across every check-in in the log — a derived
    /// total, never stored.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int UrgesBeaten => Days.Values.Sum(e => e.CheckIn?.Urges ?? 0);

    /// <summary>
    /// Applies <paramref name="change"/> to <paramref name="at"/>'s day and
    /// returns the new log; the receiver is untouched.
    /// </summary>
    private DailyLog Update(DateTimeOffset at, TimeZoneInfo? zone, Func<DailyEntry, DailyEntry> change)
    {
        // The key comes from the local date, so an instant at 23:40 in a zone at UTC−5 is 04:40
        // UTC the next day, yet it keys to the earlier local day.
        string key = Key(at, zone);
        // Works on a copy, so the receiver's dictionary is never changed and earlier snapshots
        // stay valid.
        var days = new Dictionary<string, DailyEntry>(Days);
        // A day with no entry starts from a new empty entry, so change never receives null; the
        // indexer then adds or replaces that single key.
        days[key] = change(days.TryGetValue(key, out DailyEntry? e) ? e : new DailyEntry());
        // The with expression copies every other property and swaps in only the new dictionary.
        return this with { Days = days };
    }

    // ------------------------------------------------------------ persistence

    /// <summary>Serializes the log.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, DailyLogJson.Default.DailyLog);

    /// <summary>Parses persisted output, falling back to empty on damage.</summary>
    public static DailyLog FromJson(string json)
        => TryFromJson(json, out DailyLog log) ? log : new DailyLog();

    /// <summary>
    /// Parses persisted output. Returns false for a corrupt or null blob, with
    /// an empty log in <paramref name="log"/>.
    /// </summary>
    public static bool TryFromJson(string json, out DailyLog log)
    {
        try
        {
            // Uses the DailyLogJson context's metadata for DailyLog; JSON that is the literal null
            // parses to null instead of throwing.
            DailyLog? parsed = JsonSerializer.Deserialize(json, DailyLogJson.Default.DailyLog);
            log = parsed ?? new DailyLog();
            // Reports success only when a real object was parsed, even though log is always set.
            return parsed is not null;
        }
        catch (JsonException)
        {
            // Only JsonException is caught here; any other exception leaves this method uncaught.
            log = new DailyLog();
            return false;
        }
    }
}
