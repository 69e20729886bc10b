/*
 * Reads the challenges service's JSON responses into wire records without throwing on absent or
 * mistyped fields. Each public reader first unwraps the data envelope with Data, then pulls fields
 * through the Wire helpers. Where a record needs a value, a missing field becomes an empty string,
 * zero or false; other fields stay null. Public parses one card, and PublicList reuses it for the
 * three public lists and the caller's own list, while Participant and StreakRow build the detail's
 * member rows. Nothing is shared between calls, so the readers can run in any order.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;
using CalneTo.Core.Learn;

namespace CalneTo.Core.Challenges;

/// <summary>
/// The challenges service's JSON, read as node paths so the one-object parameter
/// drift can't break it: every response here is <c>{ "data": … }</c>.
/// </summary>
public static class ChallengesWire
{
    /// <summary>The payload inside the <c>data</c> envelope — the node itself when unwrapped.</summary>
    public static JsonNode Data(JsonNode json) =>
        json is JsonObject o && o.ContainsKey("data") ? o["data"]! : json;

    /// <summary>
    /// Keeps only the object elements of an array and skips nulls and scalars. Anything that is not
    /// an array yields nothing, so a missing faces or participants field reads as empty instead of
    /// failing.
    /// </summary>
    private static IEnumerable<JsonObject> Objects(JsonNode? n) =>
        n is JsonArray a ? a.OfType<JsonObject>() : [];

    /// <summary>One card — null without an id.</summary>
    public static PublicChallenge? Public(JsonNode node)
    {
        // The id is the only field a card needs; every other field falls back, so a card holding
        // just an id still parses.
        if (node is not JsonObject o || Wire.Str(o["challenge_id"]) is not { } id) return null;
        var faces = new List<string?>();
        // A face object without a shown_photo still adds a null entry, so the list keeps one slot
        // per face object.
        faces.AddRange(Objects(o["faces"]).Select(f => Wire.Str(f["shown_photo"])));
        return new(id,
            Wire.Str(o["title"]) ?? "",
            o["creator"] is JsonObject cr ? Wire.Str(cr["name"]) ?? "" : null,
            Wire.Str(o["start_time"]) ?? "",
            Wire.Str(o["end_time"]) ?? "",
            Wire.Int(o["participant_count"]) ?? 0,
            Wire.Int(o["standing_count"]),
            Wire.Bool(o["is_admin_created"], false),
            Wire.Bool(o["is_cancelled"], false),
            faces.ToValueList(),
            Wire.Str(o["cancelled_at"]),
            Wire.Str(o["user_status"]),
            Wire.Int(o["your_rank"]),
            Wire.Int(o["rank_shared_with"]));
    }

    /// <summary>A public list; absent or non-array reads as empty.</summary>
    private static List<PublicChallenge> PublicList(JsonNode? n) =>
        n is JsonArray a ? a.Select(Public).OfType<PublicChallenge>().ToList() : [];

    /// <summary>The overview list; null when the payload is not an object.</summary>
    public static ChallengesOverview? Overview(JsonNode json)
    {
        if (Data(json) is not JsonObject o) return null;
        // A missing or non-object public section leaves all three public lists empty, but yours is
        // still read.
        var pub = o["public"] as JsonObject;
        var active = PublicList(pub?["active"]);
        var upcoming = PublicList(pub?["upcoming"]);
        var done = PublicList(pub?["recently_completed"]);
        var yours = PublicList(o["yours"]);
        // authenticated stays null unless it is a JSON boolean, so a missing flag means unknown
        // rather than false.
        return new(active, upcoming, done, yours,
            o["authenticated"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null);
    }

    private static ChallengeStreakRow StreakRow(JsonObject o)
    {
        // An absent end_time makes is_active default to true, so a row with no end and no flag
        // counts as ongoing.
        var end = Wire.Str(o["end_time"]);
        return new(Wire.Str(o["start_time"]) ?? "", Wire.Str(o["updated_time"]),
            end, Wire.Bool(o["is_active"], end is null));
    }

    public static ChallengeParticipant Participant(JsonObject o) => new(
        Wire.Str(o["user_id"]) ?? "",
        Wire.Str(o["name"]) ?? "",
        Wire.Str(o["joined_at"]),
        Wire.Str(o["left_at"]),
        Wire.Bool(o["is_creator"], false),
        o["streaks"] is JsonArray sa
            ? sa.OfType<JsonObject>().Select(StreakRow).ToValueList() : null,
        Wire.Int(o["rank"]),
        Wire.Int(o["longest_streak_days"]),
        Wire.Int(o["longest_streak_hours"]),
        Wire.Str(o["game_status"]),
        Wire.Str(o["shown_photo"]));

    public static ChallengeDetail? Detail(JsonNode json)
    {
        if (Data(json) is not JsonObject o || Wire.Str(o["challenge_id"]) is not { } id) return null;
        var live = o["live_stats"] as JsonObject;
        // A creator object without a name gives an empty name rather than null, so HasCreator, not
        // the name, tells whether a creator was sent.
        var cr = o["creator"] as JsonObject;
        return new(id,
            Wire.Str(o["title"]) ?? "",
            Wire.Str(o["description"]),
            Wire.Str(o["start_time"]) ?? "",
            Wire.Str(o["end_time"]) ?? "",
            Wire.Int(o["max_participants"]),
            Wire.Bool(o["is_cancelled"], false),
            Wire.Str(o["cancelled_at"]),
            Wire.Str(o["created_at"]),
            Wire.Int(o["participant_count"]),
            Objects(o["participants"]).Select(Participant).ToValueList(),
            cr is null ? null : Wire.Str(cr["name"]) ?? "",
            cr is null ? null : Wire.Str(cr["shown_photo"]),
            cr is not null,
            Wire.Str(o["user_status"]),
            Wire.Bool(o["is_public"], false),
            o["is_admin_created"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null,
            live is null ? null : new(
                Wire.Int(live["surviving"]), Wire.Int(live["fallen"]),
                Wire.Int(live["inactive"]), Wire.Int(live["left_challenge"])),
            Wire.Int(o["your_rank"]),
            Wire.Str(o["invite_code"]));
    }

    /// <summary>The streak leaderboard, longest first; null without a
    /// <c>leaderboard</c> array.</summary>
    public static IReadOnlyList<StreakLeader>? Leaders(JsonNode json)
    {
        // Null, not an empty list, signals that the response had no leaderboard array at all.
        if (Data(json) is not JsonObject o || o["leaderboard"] is not JsonArray a) return null;
        var rows = new List<StreakLeader>();
        rows.AddRange(a.OfType<JsonObject>().Select(r =>
        {
            var uid = Wire.Str(r["user_id"]) ?? "";
            // A row without a streak_id uses its user id as its key, and missing days count as 0.
            // OrderByDescending is stable, so rows of 12, 30 and 12 days come out as 30, 12, 12,
            // with the two 12s still in the service's order.
            return new StreakLeader(Wire.Str(r["streak_id"]) ?? uid, uid,
                Wire.Str(r["user_name"]) ?? "", Wire.Str(r["shown_photo"]),
                Wire.Int(r["duration_days"]) ?? 0);
        }).OrderByDescending(l => l.Days));
        return rows.ToValueList();
    }

    /// <summary>The community's size. Absent is unknown — not zero, and not failure.</summary>
    public static int? TotalUsers(JsonNode json) =>
        Data(json) is JsonObject o ? Wire.Int(o["total_users"]) : null;
}
