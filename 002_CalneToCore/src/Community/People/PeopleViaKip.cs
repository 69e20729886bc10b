/*
 * Holds immutable records describing another user's community data. Streak rows and looks are
 * built from server JSON objects through the Wire helpers, and the summary, profile and facts
 * records only carry values. Each Read returns null when the node is not a JSON object, so callers
 * must handle absent data. Times stay as raw strings until a Ms property converts them through
 * WireTime.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;
using CalneTo.Core.Streak;
using WireTime = CalneTo.Core.Streak.WireTime;

namespace CalneTo.Core.Community.People;

/// <summary>A person's streak row as the wire returns it. Start/Updated/End stay strings; the Ms
/// properties parse them on demand.</summary>
public sealed record PublicStreakRow(string Id, string Start, string Updated, string End, bool IsActive, bool? IsRunning)
{
    /// <summary>
    /// A missing streak_id becomes an empty string. is_running is read only when it is a JSON
    /// value, so an absent key or JSON null leaves IsRunning null rather than false.
    /// </summary>
    public static PublicStreakRow? Read(JsonNode? n) => n is not JsonObject o ? null : new PublicStreakRow(
        Wire.Str(o["streak_id"]) ?? "", Wire.Str(o["start_time"]), Wire.Str(o["updated_time"]), Wire.Str(o["end_time"]),
        Wire.Bool(o["is_active"]), o["is_running"] is JsonValue ? Wire.Bool(o["is_running"]) : null);

    /// <summary>
    /// Each read reparses the string; nothing is cached.
    /// </summary>
    public long? StartMs => WireTime.Ms(Start);
    public long? UpdatedMs => WireTime.Ms(Updated);
    public long? EndMs => WireTime.Ms(End);
}

/// <summary>A person's look: the skin and the items worn.</summary>
public sealed record PublicLook(string? Skin, IReadOnlyList<string> Wear)
{
    /// <summary>
    /// A wear that is not an array gives an empty list, and entries for which Wire.Str returns null
    /// are dropped.
    /// </summary>
    public static PublicLook? Read(JsonNode? n) => n is not JsonObject o ? null : new PublicLook(
        Wire.Str(o["skin"]),
        o["wear"] is JsonArray w ? [.. w.Select(Wire.Str).OfType<string>()] : []);
}

/// <summary>A person's streak: the current day plus the longest held.</summary>
public sealed record PersonStreak(int? Day, int Best);

/// <summary>The shared public fields of a person — what CalneTo shows about someone else.</summary>
public sealed record Person(string Name, long? SinceMs, PersonStreak Streak, int Wear = 0, string? Photo = null);

/// <summary>What is known about a person: the target's id and state, the person itself, the relation's
/// state and the relationship.</summary>
public sealed record PersonFacts(string Id, bool IsYou, bool ViewerGuest, Known PersonState, Person? Person, Known RelationState, Relationship Relation, bool Gone = false);
