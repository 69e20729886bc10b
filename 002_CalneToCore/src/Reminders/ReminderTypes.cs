/*
 * Converts reminder destinations to and from string keys, and describes one planned notification.
 * PlannedReminder's Id passes its moment and fire time to ReminderLogic.Id together with a
 * caller-supplied time zone. ReminderInputs is an immutable snapshot of streak facts, while
 * ReminderMemory is mutable persisted state whose collections Copy duplicates.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Reminders;

/// <summary>
/// Key and FromKey round-trip the four named destinations through the same four strings.
/// </summary>
public static class ReminderOpens
{
    /// <summary>
    /// An extension method that never fails: any value other than Pledge, Journey or CheckIn yields
    /// "today".
    /// </summary>
    public static string Key(this ReminderOpen o) => o switch
    {
        ReminderOpen.Pledge  => "pledge",
        ReminderOpen.Journey => "journey",
        ReminderOpen.CheckIn => "checkIn",
        _                    => "today",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "CheckIn" or "Today" return null, as do null and
    /// unknown keys. Unlike Key, this leaves the fallback to the caller.
    /// </summary>
    public static ReminderOpen? FromKey(string? key) => key switch
    {
        "pledge"  => ReminderOpen.Pledge,
        "journey" => ReminderOpen.Journey,
        "checkIn" => ReminderOpen.CheckIn,
        "today"   => ReminderOpen.Today,
        _         => null,
    };
}

/// <summary>One reminder the app has planned to send.</summary>
/// <remarks>
/// <see cref="Moment"/> names which setup the reminder belongs to. <see cref="Day"/> may be empty.
/// </remarks>
public sealed record PlannedReminder(
    [property: JsonPropertyName("moment")]   ReminderMoment Moment,
    [property: JsonPropertyName("fireAt")]   DateTimeOffset FireAt,
    [property: JsonPropertyName("line")]     ReminderLine   Line,
    [property: JsonPropertyName("index")]    int            Index,
    [property: JsonPropertyName("day")]      int?           Day,
    [property: JsonPropertyName("stageDay")] int?           StageDay,
    [property: JsonPropertyName("open")]     ReminderOpen   Open
)
{
    /// <summary>The notification's identifier — which is what stops the phone from repeating itself.</summary>
    public string Id(TimeZoneInfo zone) => ReminderLogic.Id(Moment, FireAt, zone);
}

/// <summary>Everything the reminder decision needs to know about your streak right now.</summary>
public sealed record ReminderInputs(
    bool ProtectionOn,
    bool PowerLost,
    DateTimeOffset? StreakStart,
    // You've entered Journey.
    bool Journey,
    bool PledgedToday,
    bool CheckedInToday
);

/// <summary>What the app remembers between openings, purely so it can choose a <i>different</i> line each time.</summary>
public sealed record ReminderMemory
{
    /// <summary>The last time the user opened the app.</summary>
    [JsonPropertyName("lastOpenAt")] public DateTimeOffset? LastOpenAt { get; set; }
    /// <summary>
    /// Per moment, the last line index used, so the next choice can differ from it; a moment with
    /// no entry has none recorded.
    /// </summary>
    [JsonPropertyName("lastIndex")] public Dictionary<ReminderMoment, int> LastIndex { get; set; } = new();
    /// <summary>
    /// Per moment, a day value recorded for what was sent; a missing key means nothing is recorded
    /// for that moment.
    /// </summary>
    [JsonPropertyName("sentDay")] public Dictionary<ReminderMoment, int> SentDay { get; set; } = new();

    // The away reminders: how many have been sent, and when the last one went.
    [JsonPropertyName("offSent")] public int OffSent { get; set; }
    /// <summary>
    /// Nullable, so a memory that has sent no away reminder carries no timestamp.
    /// </summary>
    [JsonPropertyName("offLastAt")] public DateTimeOffset? OffLastAt { get; set; }

    /// <summary>The reminders the app has asked the platform to send, so they can be cancelled and moved when that changes.</summary>
    [JsonPropertyName("plan")] public List<PlannedReminder> Plan { get; set; } = new();

    /// <summary>When the user last looked at their streak while away. Null until they do.</summary>
    [JsonPropertyName("checkedAt")] public DateTimeOffset? CheckedAt { get; set; }

    /// <summary>
    /// A plain with expression would share the two dictionaries and the list with the original.
    /// Rebuilding them means edits to the copy's collections leave the original untouched. The
    /// PlannedReminder elements are shared, which holds up because their positional properties are
    /// init-only.
    /// </summary>
    public ReminderMemory Copy() => this with
    {
        LastIndex = new Dictionary<ReminderMoment, int>(LastIndex),
        SentDay   = new Dictionary<ReminderMoment, int>(SentDay),
        Plan      = Plan.ToList(),
    };
}
