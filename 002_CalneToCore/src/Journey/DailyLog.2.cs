/*
 * Defines the journal's JSON shape: a DailyLog maps each key in Days to a DailyEntry, which may
 * carry a CheckInAnswer and a SlipAnswer alongside the timestamps of each action. Flags such as
 * Pledged, CheckedIn and ReadToday are derived from whether the matching timestamp is set, so they
 * are never stored. DailyLogJson is a source-generated serializer context for DailyLog that writes
 * enums as strings and omits null properties, so days without a check-in or slip stay small.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Journey;

/// <summary>
/// One slip, and what it looked like if the person chose to say.
/// The triggers, timing and note are all optional.
/// </summary>
public sealed record SlipAnswer
{
    public SlipAnswer(IReadOnlyList<SlipTrigger>? triggers = null, SlipWhen when = SlipWhen.JustNow, string note = "")
    {
        // Null triggers become an empty list, so Triggers is not null for any SlipAnswer built
        // through this constructor.
        Triggers = triggers ?? [];
        When = when;
        Note = note;
    }

    [JsonPropertyName("triggers")] public IReadOnlyList<SlipTrigger> Triggers { get; init; }
    [JsonPropertyName("when")] public SlipWhen When { get; init; }
    [JsonPropertyName("note")] public string Note { get; init; }
}

/// <summary>One day's check-in answers: whether the day was clean, mood, urges resisted and an optional note.</summary>
public sealed record CheckInAnswer
{
    public CheckInAnswer(bool clean, int mood = -1, int urges = 0, string note = "")
    {
        Clean = clean;
        Mood = mood;
        Urges = urges;
        Note = note;
    }

    [JsonPropertyName("mood")] public int Mood { get; init; }
    [JsonPropertyName("clean")] public bool Clean { get; init; }
    [JsonPropertyName("urges")] public int Urges { get; init; }
    [JsonPropertyName("note")] public string Note { get; init; }
}

/// <summary>One day's log: pledge, check-in answers, and readings — keyed per date.</summary>
public sealed class DailyEntry
{
    [JsonPropertyName("pledgedAt")] public DateTimeOffset? PledgedAt { get; init; }
    [JsonPropertyName("checkIn")] public CheckInAnswer? CheckIn { get; init; }
    [JsonPropertyName("checkedInAt")] public DateTimeOffset? CheckedInAt { get; init; }
    [JsonPropertyName("read")] public string? Read { get; init; }
    [JsonPropertyName("readAt")] public DateTimeOffset? ReadAt { get; init; }
    /// <summary>The abstinence-streak run this day belongs to, and which day of it.</summary>
    [JsonPropertyName("streakStartMs")] public long? StreakStartMs { get; init; }
    [JsonPropertyName("streakDay")] public int? StreakDay { get; init; }
    /// <summary>A slip, if one happened this day. Null = no slip.</summary>
    [JsonPropertyName("slip")] public SlipAnswer? Slip { get; init; }
    [JsonPropertyName("slipAt")] public DateTimeOffset? SlipAt { get; init; }

    /// <summary>
    /// These flags are marked JsonIgnore and recomputed from the timestamps, so setting a timestamp
    /// is what marks an action done; a CheckIn value alone does not make CheckedIn true.
    /// </summary>
    [JsonIgnore] public bool Pledged => PledgedAt != null;
    [JsonIgnore] public bool CheckedIn => CheckedInAt != null;
    [JsonIgnore] public bool ReadToday => ReadAt != null;
    /// <summary>A golden day: checked in clean, read a report, and did not slip.</summary>
    [JsonIgnore] public bool Golden => CheckIn?.Clean == true && ReadToday && Slip == null;
}

[JsonSourceGenerationOptions(
    UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(DailyLog))]
internal sealed partial class DailyLogJson : JsonSerializerContext;

/// <summary>
/// The coaching-habit log: a per-date record of pledges, opt-in check-in answers and
/// reads of the advisory feature reports. <see cref="UrgesBeaten"/> totals the urge
/// counts from the check-ins.
/// </summary>
public sealed class DailyLog
{
    /// <summary>
    /// The default is an empty dictionary, so a new log has no days and UrgesBeaten is 0.
    /// </summary>
    [JsonPropertyName("days")]
    public IReadOnlyDictionary<string, DailyEntry> Days { get; init; } =
        new Dictionary<string, DailyEntry>();

    /// <summary>
    /// Days without a check-in add zero; for example, urge counts of 2 and 3 plus one day with no
    /// check-in give 5.
    /// </summary>
    [JsonIgnore]
    public int UrgesBeaten => Days.Values.Sum(e => e.CheckIn?.Urges ?? 0);
}
