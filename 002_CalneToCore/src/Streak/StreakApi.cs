/*
 * Builds the requests for the streak service and reads its answers. Each factory pairs a verb and
 * a path with either query pairs or a JSON body, and the body is written by Body. ActiveIn accepts
 * a 2xx or a 404 answer. A readable 404 keeps its origin but drops the streak, and an unreadable
 * 404 gives an empty ActiveStreak. Any other status, or an unreadable 2xx, gives null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Streak;

/// <summary>One answer from the streak service: the HTTP status it came back with and the body as
/// JSON. <see cref="Ok"/> is true for a 2xx status.</summary>
public sealed record RawAnswer(int Status, JsonNode Json)
{
    /// <summary>
    /// The range is half-open: 204 counts as Ok, while 300 and 404 do not.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;
}

/// <summary>The streak service's calls - the verb, the path relative to <see cref="BaseUrl"/>, the
/// query and the body of each - plus the readers for what they answer.</summary>
public static class StreakApi
{
    public const string BaseUrl = "https://api.streaks.example/api/";

    public static StreakRequest Active() =>
        new("GET", "streaks/active", new[] { new KeyValuePair<string, string>("origin", "1") });

    public static StreakRequest Beat(string id) =>
        new("PUT", "streaks/update", new[] { new KeyValuePair<string, string>("streak_id", id) });

    /// <summary>
    /// Reset sends its fields in the body rather than the query, and the time goes through
    /// WireTime.Text.
    /// </summary>
    public static StreakRequest Reset(string id, long atMs, string opId) =>
        new("POST", "streaks/reset", System.Array.Empty<KeyValuePair<string, string>>(),
            Body(("streak_id", id), ("at", WireTime.Text(atMs)), ("op_id", opId)));

    /// <summary>
    /// A null id sends no query at all, so the reason is dropped along with it.
    /// </summary>
    public static StreakRequest End(string id, string reason = "protection_off") =>
        new("PUT", "streaks/end",
            id is null ? System.Array.Empty<KeyValuePair<string, string>>()
                       : new[] { new KeyValuePair<string, string>("streak_id", id),
                                 new KeyValuePair<string, string>("reason", reason) });

    /// <summary>
    /// With no start time, the body carries only streak_id, because Body leaves out null fields.
    /// </summary>
    public static StreakRequest Resume(string id, long? startedAtMs) =>
        new("POST", "streaks/resume", System.Array.Empty<KeyValuePair<string, string>>(),
            Body(("streak_id", id), ("started_at", startedAtMs is { } v ? WireTime.Text(v) : null)));

    /// <summary>
    /// Create sends a null body, unlike Reset and Resume, which always send an object.
    /// </summary>
    public static StreakRequest Create() =>
        new("POST", "streaks", System.Array.Empty<KeyValuePair<string, string>>(), null);

    /// <summary>The streak under the answer's "data" key; <c>null</c> when the body is not a JSON
    /// object.</summary>
    public static ServerStreak? StreakIn(RawAnswer raw) =>
        raw.Json is not JsonObject o ? null
                                     : ServerStreak.From(o["data"]);

    /// <summary>The active streak and its origin from a 2xx or 404 answer (a 404 carries no running
    /// streak); <c>null</c> when the answer could not be read.</summary>
    public static ActiveStreak? ActiveIn(RawAnswer raw) =>
        (raw.Ok || raw.Status == 404) && ReadActive(raw.Json) is { } active
            ? new ActiveStreak(raw.Ok ? active.Running : null, active.Origin)
            : raw.Status == 404 ? new ActiveStreak(null, null) : null;

    /// <summary>The {data, origin} object: a missing "data" key reads as no streak, one that is not a
    /// streak or an unreadable origin makes the whole answer <c>null</c>.</summary>
    private static ActiveStreak? ReadActive(JsonNode? json)
    {
        if (json is not JsonObject o)
            return null;
        ServerStreak? running = null;
        // The assignment inside the condition runs only when "data" is present, so a missing key
        // leaves running null. A present key that ServerStreak.From cannot read voids the whole
        // answer.
        if (o["data"] is { } data && (running = ServerStreak.From(data)) is null)
            return null;
        // Even with a readable streak, an origin that StreakOrigin.TryFrom rejects makes the
        // answer null.
        return StreakOrigin.TryFrom(o["origin"], out var origin)
            ? new ActiveStreak(running, origin)
            : null;
    }

    /// <summary>A request body, written whole: each non-null field as a <c>"field":"value"</c> line
    /// in the order given, and nothing for a field with no value - never a <c>null</c> line.</summary>
    private static string Body(params (string Field, string? Value)[] pairs)
    {
        using var stream = new System.IO.MemoryStream();
        // The writer sits in its own using block so that disposing it flushes the buffered JSON
        // into the stream before the bytes are read.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            foreach (var (field, value) in pairs)
            {
                // For example, Resume("a", null) writes {"streak_id":"a"}.
                if (value is not null)
                    writer.WriteString(field, value);
            }

            writer.WriteEndObject();
        }

        // The bytes are decoded as UTF-8, the encoding Utf8JsonWriter writes.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }
}
