/*
 * Holds the JSON-named answers of one day: the check-in, the slip, and the day record that carries
 * them with their timestamps, the reading and the streak stamp. The two answer constructors
 * normalize their input by clamping, truncating or sorting it, and the day record derives its
 * flags from which fields are non-null.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Journey;

/// <summary>What the sobriety check-in asks.</summary>
public sealed record CheckInAnswer
{
    public CheckInAnswer(bool clean, int mood = -1, int urges = 0, string note = "")
    {
        Mood = mood;
        Clean = clean;
        // Urges stay within 0..5, so 9 becomes 5 and −2 becomes 0. Mood is stored unchecked, and
        // its default of −1 matches NoMood.
        Urges = Math.Clamp(urges, 0, UrgesMax);
        // A note longer than 500 characters keeps only its first 500.
        Note = note.Length > NoteMax ? note[..NoteMax] : note;
    }

    public const int NoMood = -1;
    public const int UrgesMax = 5;
    public const int NoteMax = 500;

    [JsonPropertyName("mood")]
    public int Mood { get; init; }
    [JsonPropertyName("clean")]
    public bool Clean { get; init; }
    [JsonPropertyName("urges")]
    public int Urges { get; init; }
    [JsonPropertyName("note")]
    public string Note { get; init; } = "";
}

/// <summary>Why a day was lost.</summary>
public sealed record SlipAnswer : IEquatable<SlipAnswer>
{
    public const int NoteMax = 500;

    public SlipAnswer(
        IReadOnlyList<SlipTrigger>? triggers = null,
        SlipWhen when = SlipWhen.JustNow,
        string note = "")
    {
        // Dropping duplicates and sorting means the same triggers, in any order or repetition,
        // yield the same list, which Equals relies on.
        Triggers = (triggers ?? []).Distinct().Order().ToList();
        When = when;
        Note = note.Length > NoteMax ? note[..NoteMax] : note;
    }

    [JsonPropertyName("triggers")]
    public IReadOnlyList<SlipTrigger> Triggers { get; init; } = [];
    [JsonPropertyName("when")]
    public SlipWhen When { get; init; }
    [JsonPropertyName("note")]
    public string Note { get; init; } = "";

    /// <summary>
    /// Triggers are compared element by element, whereas the record's default equality would
    /// compare the list references.
    /// </summary>
    public bool Equals(SlipAnswer? other) =>
        other is not null &&
        Triggers.SequenceEqual(other.Triggers) &&
        When == other.When &&
        Note == other.Note;

    /// <summary>
    /// Hashing only the trigger count keeps equal answers on equal hashes, since matching lists
    /// have matching counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Triggers.Count, When, Note);
}

/// <summary>A day's own record.</summary>
public sealed partial record DailyEntry
{
    [JsonPropertyName("pledgedAt")]
    public DateTimeOffset? PledgedAt { get; init; }
    [JsonPropertyName("checkIn")]
    public CheckInAnswer? CheckIn { get; init; }
    [JsonPropertyName("checkedInAt")]
    public DateTimeOffset? CheckedInAt { get; init; }
    [JsonPropertyName("read")]
    public string? Read { get; init; }
    [JsonPropertyName("readAt")]
    public DateTimeOffset? ReadAt { get; init; }
    [JsonPropertyName("streakStartMs")]
    public long? StreakStartMs { get; init; }
    [JsonPropertyName("streakDay")]
    public int? StreakDay { get; init; }
    [JsonPropertyName("slip")]
    public SlipAnswer? Slip { get; init; }
    [JsonPropertyName("slipAt")]
    public DateTimeOffset? SlipAt { get; init; }

    /// <summary>Whether the day's pledge is made: set by its timestamp, never stored.</summary>
    [JsonIgnore]
    public bool Pledged => PledgedAt is not null;
    [JsonIgnore]
    public bool CheckedIn => CheckIn is not null;
    [JsonIgnore]
    public bool ReadToday => Read is not null;
    /// <summary>
    /// A day is golden only when it has a pledge, a check-in and a reading.
    /// </summary>
    [JsonIgnore]
    public bool Golden => Pledged && CheckedIn && ReadToday;

    /// <summary>
    /// The streak fields are filled only while StreakStartMs is unset. Once it is set, the same
    /// instance comes back, so the first stamp wins.
    /// </summary>
    internal DailyEntry Stamp(long? start, int? day) =>
        StreakStartMs is not null ? this : this with { StreakStartMs = start, StreakDay = day };
}
