/*
 * Holds the kept state as an immutable record that round-trips through a small JSON object. Times
 * are stored as unix milliseconds. Count only moves the tally on for a start time not already
 * counted. Reading is forgiving: bad reasons, duplicates and extras are dropped, negative counts
 * become zero, and a session missing a required time is dropped. Null comes back only when the
 * text is not a JSON object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Sos;

/// <summary>
/// What is kept about the sits between runs: the reasons, the length, how many
/// were counted and the one under way.
/// </summary>
public sealed record SosKept
{
    /// <summary>What it was about. Up to three; empty until a sitting is named.</summary>
    public IReadOnlyList<SosReason> Reasons { get; init; } = [];

    /// <summary>The length last chosen, in minutes.</summary>
    public int? Minutes { get; init; }

    /// <summary>
    /// How many sits have been counted. It only grows.
    /// </summary>
    public int Beaten { get; init; }

    /// <summary>
    /// The session already counted once, so a reopen can't earn it again.
    /// </summary>
    public DateTimeOffset? CountedSession { get; init; }

    /// <summary>
    /// The session itself, kept between windows through the reopen so the
    /// lock can run on the real times. Times in unix milliseconds.
    /// </summary>
    public SosSession? Session { get; init; }

    /// <summary>A change of count with no room for two: the second count from the same start counts once.</summary>
    public SosKept Count(DateTimeOffset startedAt) =>
        CountedSession == startedAt
            ? this
            : this with { Beaten = Beaten + 1, CountedSession = startedAt };

    /// <summary>Whether the file changed.</summary>
    public bool Same(SosKept? other) =>
        other != null
        && Reasons.SequenceEqual(other.Reasons)
        && Minutes == other.Minutes
        && Beaten == other.Beaten
        && CountedSession == other.CountedSession
        && Session == other.Session;

    /// <summary>The file as it is kept.</summary>
    public string ToJson()
    {
        // Reasons are written as their keys, in picking order. Beaten is always written.
        var o = new JsonObject
        {
            ["reasons"] = new JsonArray([.. Reasons.Select(r => (JsonNode)JsonValue.Create(r.Key())!)]),
            ["beaten"] = Beaten,
        };
        // Unset optional values are left out rather than written as null.
        if (Minutes is { } m) o["minutes"] = m;
        if (CountedSession is { } c) o["countedSession"] = c.ToUnixTimeMilliseconds();
        // These names must match what ReadSession looks for.
        if (Session is { } s)
            o["session"] = new JsonObject
            {
                ["startedAt"] = s.StartedAt.ToUnixTimeMilliseconds(),
                ["lockEndsAt"] = s.LockEndsAt.ToUnixTimeMilliseconds(),
                ["totalMs"] = s.TotalMs,
                ["extensions"] = s.Extensions,
                ["locked"] = s.Locked,
                ["auto"] = s.Auto,
            };
        return o.ToJsonString();
    }

    /// <summary>What is kept of the file, and null for a file that is no good.</summary>
    public static SosKept? FromJson(string text)
    {
        JsonObject? o;
        // Malformed JSON gives null. So does valid JSON whose root is not an object, such as an
        // array.
        try { o = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
        if (o == null) return null;
        var reasons = new List<SosReason>();
        // A missing or non-array reasons field gives an empty list. Unknown keys, repeats and any
        // past the third are skipped.
        if (o["reasons"] is JsonArray a)
            foreach (var r in a)
                if (SosReasons.FromKey(Str(r)) is { } one && !reasons.Contains(one) && reasons.Count < SosLogic.MaxReasons)
                    reasons.Add(one);
        // A negative or missing beaten count reads as zero.
        var kept = new SosKept
        {
            Reasons = reasons,
            Minutes = Long(o["minutes"]) is { } m ? (int)m : null,
            Beaten = (int)Math.Max(Long(o["beaten"]) ?? 0, 0),
            CountedSession = Long(o["countedSession"]) is { } c ? DateTimeOffset.FromUnixTimeMilliseconds(c) : null,
        };
        kept = kept with { Session = ReadSession(o["session"] as JsonObject) };
        return kept;
    }

    private static SosSession? ReadSession(JsonObject? s)
    {
        // The two times and totalMs are required. Without all three there is no session.
        if (s == null
            || Long(s["startedAt"]) is not { } started
            || Long(s["lockEndsAt"]) is not { } ends
            || Long(s["totalMs"]) is not { } total)
            return null;
        // Missing extensions read as 0, and missing flags read as false.
        return new SosSession(
            DateTimeOffset.FromUnixTimeMilliseconds(started),
            DateTimeOffset.FromUnixTimeMilliseconds(ends),
            total,
            (int)Math.Max(Long(s["extensions"]) ?? 0, 0),
            Bool(s["locked"]) ?? false,
            Bool(s["auto"]) ?? false);
    }

    // Plain values out of JsonValue. GetValue<T>() wants an exact
    // representation, so a whole number written as a double is read through
    // double as well.
    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// A value of 15.0 fails the long read and is read through double as 15. A value of 15.7 is
    /// truncated to 15. Values beyond ±9e15 stay under 2^53, where doubles still hold whole numbers
    /// exactly.
    /// </summary>
    private static long? Long(JsonNode? n) =>
        n is JsonValue v
            ? v.TryGetValue<long>(out var l) ? l
                : v.TryGetValue<double>(out var d) && double.IsFinite(d) && Math.Abs(d) < 9e15 ? (long)d : null
            : null;
    private static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}
