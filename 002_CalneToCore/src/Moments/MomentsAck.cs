/*
 * Turns a device's acknowledgement of shown moments into a JSON object and back, using the same
 * snake_case keys in both directions. ToJson writes the cursor and show blocks only when they are
 * set. FromJson rebuilds the record and tolerates missing or mistyped fields by filling defaults:
 * via becomes launch, entry becomes cold, shown becomes false and the lists become empty.
 */
namespace CalneTo.Core.Moments;

using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// Instrument data the host gives back after painting, sent with <c>moments/ack</c>.
/// <c>via</c> records how the reading was taken; it defaults to <c>launch</c> when absent.
/// </summary>
public sealed record MomentsAck(
    string ClientId,
    string VisibleAt,
    MomentsAck.CursorPart? Cursor,
    IReadOnlyList<long> SeenIds,
    IReadOnlyList<string> SeenKeys,
    string Via,
    MomentsAck.ShowPart? Show)
{
    /// <summary>
    /// Always writes the five top-level fields and turns each id and key into its own node, so the
    /// arrays hold JSON numbers and strings; cursor and show are added only when present.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["client_id"] = ClientId,
            ["visible_at"] = VisibleAt,
            ["seen_ids"] = new JsonArray(SeenIds.Select(i => (JsonNode)i).ToArray()),
            ["seen_keys"] = new JsonArray(SeenKeys.Select(k => (JsonNode)k).ToArray()),
            ["via"] = Via,
        };
        if (Cursor is { } c)
        {
            o["cursor"] = new JsonObject
            {
                ["streak_start"] = c.StreakStart,
                ["day"] = c.Day,
                ["stage_day"] = c.StageDay,
            };
        }
        if (Show is { } s)
        {
            var so = new JsonObject
            {
                ["scenes"] = new JsonArray(s.Scenes.Select(x => (JsonNode)x).ToArray()),
                ["shown"] = s.Shown,
                ["entry"] = s.Entry,
            };
            // closed and ms_on_screen are left out rather than written as null, so FromJson reads
            // them back as null either way.
            if (s.Closed is not null)
            {
                so["closed"] = s.Closed;
            }
            if (s.MsOnScreen is { } ms)
            {
                so["ms_on_screen"] = ms;
            }
            o["show"] = so;
        }
        return o;
    }

    /// <summary>
    /// Returns null only when the input is not an object or client_id is not a JSON string; every
    /// other field falls back to a default instead of failing the whole read.
    /// </summary>
    public static MomentsAck? FromJson(JsonNode json)
    {
        if (json is not JsonObject o || Str(o["client_id"]) is not { } clientId)
        {
            return null;
        }

        CursorPart? cursor;
        // The cursor is kept only if streak_start is a string and day reads as an int; a bad
        // stage_day just becomes null, but a bad day drops the whole cursor, so a day sent as the
        // string "3" yields no cursor.
        if (o["cursor"] is JsonObject co
            && Str(co["streak_start"]) is { } streakStart
            && co["day"] is JsonValue dv && dv.TryGetValue<int>(out var day))
        {
            cursor = new CursorPart(streakStart, day,
                co["stage_day"] is JsonValue sdv && sdv.TryGetValue<int>(out var sd) ? sd : null);
        }
        else
        {
            cursor = null;
        }

        ShowPart? show;
        if (o["show"] is JsonObject so)
        {
            IReadOnlyList<string> scenes = so["scenes"] is JsonArray sa
                ? [.. sa.Select(Str).OfType<string>()]
                : [];
            // shown is true only for a real JSON true; a missing or non-boolean value reads as
            // false.
            var shown = so["shown"] is JsonValue bv && bv.TryGetValue<bool>(out var b) && b;
            var entry = Str(so["entry"]) ?? "cold";
            var closed = Str(so["closed"]);
            var ms = so["ms_on_screen"] is JsonValue mv && mv.TryGetValue<int>(out var i) ? i : (int?)null;
            show = new ShowPart(scenes, shown, entry, closed, ms);
        }
        else
        {
            show = null;
        }

        // Entries that do not read as a long, such as strings or fractions, are dropped one by one
        // rather than failing, so [1, "x", 2] reads as [1, 2].
        IReadOnlyList<long> seenIds = o["seen_ids"] is JsonArray ia
            ? [.. ia.Select(x => x is JsonValue v && v.TryGetValue<long>(out var l) ? (long?)l : null)
                .OfType<long>()]
            : [];
        IReadOnlyList<string> seenKeys = o["seen_keys"] is JsonArray ka
            ? [.. ka.Select(Str).OfType<string>()]
            : [];

        return new MomentsAck(clientId, Str(o["visible_at"])!, cursor, seenIds, seenKeys,
            Str(o["via"]) ?? "launch", show);
    }

    /// <summary>
    /// Gives a string only for a JSON string value; numbers, objects, arrays and null all give
    /// null.
    /// </summary>
    internal static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public sealed record CursorPart(string StreakStart, int Day, int? StageDay);

    /// <summary>
    /// What the user actually saw.
    /// </summary>
    public sealed record ShowPart(
        IReadOnlyList<string> Scenes,
        bool Shown,
        string Entry,
        string? Closed = null,
        int? MsOnScreen = null);
}
