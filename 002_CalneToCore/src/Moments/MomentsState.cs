/*
 * Converts the server's moments document between its JSON tree and typed records. Parse reads
 * leniently: a missing or wrong-typed value falls back to a default or is dropped instead of
 * throwing, and only a non-object root yields null. ToJson writes the same field names back, so a
 * cache can store the record and reparse it. Fields that Parse does not read are not kept.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Moments;

/// <summary>The platform's READ <c>MomentsState</c> document, typed so a
/// cache can adopt it. <see cref="SeenKeys"/> is what the suppression
/// decision reads: a reveal whose dedupe key is in it cues nothing
/// again.</summary>
public sealed record MomentsState(
    string? ServerTime,
    MomentsState.SwitchesPart Switches,
    MomentsState.CursorPart? Cursor,
    IReadOnlyList<string> SeenKeys,
    IReadOnlyList<MomentsState.Unseen> UnseenRows)
{
    /// <summary><c>{enabled, holdout, kinds?}</c> — <c>kinds</c> null = no
    /// kind gate (null reads as "all").
    /// <c>Holdout</c> mirrors the server's A/B verdict for THIS caregiver:
    /// true = this device shows reveals but records none. Missing in the
    /// document reads as false.</summary>
    public sealed record SwitchesPart(
        bool Enabled, bool Holdout = false, IReadOnlyList<string>? Kinds = null);
    /// <summary>
    /// SeenDay and StageDay read as 0 when missing or not numeric, and the whole cursor is null
    /// when the document has no cursor object.
    /// </summary>
    public sealed record CursorPart(
        string? StreakStart, int SeenDay, int StageDay, string? LastVisibleAt);

    /// <summary>The durable payload a badge/arc Unseen carries. Null = the
    /// server pruned it or a required field was missing.</summary>
    public sealed record BadgePart(
        string UserAchievementId, string Key, string? Tier, string Title,
        string? EarnedAt, string? ChallengeId, string? ChallengeTitle);

    /// <summary>One pending reveal. <see cref="ExpiresAt"/> is the
    /// server's expiry for the row. <see cref="Payload"/> is
    /// non-null for badge/arc kinds.</summary>
    public sealed record Unseen(
        long Id, string Kind, string Key, BadgePart? Payload, string? ExpiresAt);

    /// <summary>
    /// Non-string values, including numbers and JSON null, read as null here, which is how the
    /// array reads below drop them.
    /// </summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    private static long? Long(JsonNode? n) => Wire.Long(n);
    /// <summary>
    /// Anything but a JSON true reads as false, so a missing enabled leaves the feature off.
    /// </summary>
    private static bool Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public static MomentsState? Parse(JsonNode? json)
    {
        if (json is not JsonObject o) return null;
        // Without a switches object the state is disabled, not held out, and has no kind gate.
        var sw = o["switches"] as JsonObject;
        var sa = o["seen_keys"] as JsonArray;
        return new MomentsState(Str(o["server_time"]),
            sw is null
                ? new SwitchesPart(false)
                : new SwitchesPart(Bool(sw["enabled"]), Bool(sw["holdout"]),
                    (sw["kinds"] as JsonArray)?.Select(Str).OfType<string>().ToList()),
            (o["cursor"] as JsonObject) is { } c
                ? new CursorPart(Str(c["streak_start"]), (int)(Long(c["seen_day"]) ?? 0),
                    (int)(Long(c["stage_day"]) ?? 0), Str(c["last_visible_at"])) : null,
            sa?.Select(Str).OfType<string>().ToList() ?? [],
            ((o["unseen"] as JsonArray)?.OfType<JsonObject>().Select(u =>
            {
                // Rows that are not objects or lack a numeric id are dropped entirely, while a
                // missing kind or key only defaults to an empty string.
                var id = Long(u["id"]);
                if (id is null) return null;
                var p = u["payload"] as JsonObject;
                // A payload missing any of user_achievement_id, achievement_key or title becomes
                // null. For example, {"user_achievement_id":"u1","title":"T"} gives Payload null,
                // while adding "achievement_key":"k" gives
                // BadgePart("u1","k",null,"T",null,null,null).
                var badge = p is null ? null : Str(p["user_achievement_id"]) is { } uid
                    && Str(p["achievement_key"]) is { } pk && Str(p["title"]) is { } title
                    ? new BadgePart(uid, pk, Str(p["tier"]), title, Str(p["earned_at"]),
                        Str(p["challenge_id"]), Str(p["challenge_title"])) : null;
                return new Unseen(id.Value, Str(u["kind"]) ?? "", Str(u["key"]) ?? "", badge, Str(u["expires_at"]));
            }).OfType<Unseen>().ToList()) ?? []);
    }

    public JsonObject ToJson()
    {
        // Kinds is written as JSON null when absent, so it reparses as null ("all"), while an
        // empty list stays an empty gate. BadgePart.Key goes back under achievement_key, the name
        // Parse reads.
        var json = new JsonObject
        {
            ["server_time"] = ServerTime,
            ["switches"] = new JsonObject
            {
                ["enabled"] = Switches.Enabled, ["holdout"] = Switches.Holdout,
                ["kinds"] = Switches.Kinds is { } k ? new JsonArray([.. k.Select(s => (JsonNode?)s)]) : null
            },
            ["seen_keys"] = new JsonArray([.. SeenKeys.Select(k => (JsonNode?)k)]),
            ["unseen"] = new JsonArray([.. UnseenRows.Select(u => (JsonNode?)new JsonObject
            {
                ["id"] = u.Id, ["kind"] = u.Kind, ["key"] = u.Key, ["expires_at"] = u.ExpiresAt,
                ["payload"] = u.Payload is { } p ? new JsonObject
                {
                    ["user_achievement_id"] = p.UserAchievementId, ["achievement_key"] = p.Key,
                    ["tier"] = p.Tier, ["title"] = p.Title, ["earned_at"] = p.EarnedAt,
                    ["challenge_id"] = p.ChallengeId, ["challenge_title"] = p.ChallengeTitle
                } : null
            })])
        };
        // Cursor is written only when present; Parse reads an absent cursor as null, so the round
        // trip matches.
        if (Cursor is { } c)
            json["cursor"] = new JsonObject
            {
                ["streak_start"] = c.StreakStart, ["seen_day"] = c.SeenDay,
                ["stage_day"] = c.StageDay, ["last_visible_at"] = c.LastVisibleAt
            };
        return json;
    }
}
