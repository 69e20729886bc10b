/*
 * Turns JSON nodes from the streak service into immutable records, and shapes outgoing requests.
 * ServerStreak.From returns null when any field is unreadable. The TryFrom methods separate an
 * absent node (true with a null value) from a malformed one (false). StreakOrigin builds on
 * DeviceRef and PreviousStreak, so one bad nested object fails the whole origin. DeviceRef and
 * PreviousStreak convert into StreakAcross types, and StreakRequest appends percent-encoded query
 * pairs to its path.
 */
namespace CalneTo.Core.Streak;

using System.Text.Json.Nodes;

/// <summary>A running streak as the server reports it. Times are epoch ms.</summary>
public sealed record ServerStreak(string Id, long StartMs, long? BeatMs = null, long? EndMs = null, bool Active = true, bool? Running = null)
{
    /// <summary>Projects a server snapshot, or null when the payload is missing / unreadable.</summary>
    public static ServerStreak? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // A successful read can still give a null id, so null is rejected on its own check.
        if (!Json.Text(o, "streak_id", out var id) || id is null) return null;
        // Only the start time is required to convert: if it doesn't, the whole snapshot is
        // dropped.
        if (!Json.Text(o, "start_time", out var start) || WireTime.Ms(start) is not { } startMs) return null;
        // Both fields must read, but a null or unconvertible beat or end time just becomes a null
        // BeatMs or EndMs below.
        if (!Json.Text(o, "updated_time", out var beat) || !Json.Text(o, "end_time", out var end)) return null;
        if (!Json.Flag(o, "is_active", out var active) || !Json.Flag(o, "is_running", out var running))
            return null;

        // A null is_active counts as inactive, while a null is_running stays null, so callers can
        // tell an unknown running state from false.
        return new ServerStreak(id, startMs, WireTime.Ms(beat), WireTime.Ms(end), active ?? false, running);
    }

    /// <summary>The streak is active and has no end time.</summary>
    public bool Live => Active && EndMs is null;
}

/// <summary>A device the way the streak stats screen names one.</summary>
public sealed record DeviceRef(string Id, string? Platform = null, string? Name = null, string? Model = null, string? Os = null)
{
    /// <summary>Projects one of the nested device objects, or null when there is no device at all.</summary>
    public static bool TryFrom(JsonNode? node, out DeviceRef? value)
    {
        value = null;
        if (node is null) return true; // No device: the answer is "none", not a parse failure.
        if (node is not JsonObject o) return false;
        // Every field must read for the device to count, even when its value is null or empty.
        if (!Json.Text(o, "client_device_id", out var id) || !Json.Text(o, "platform", out var platform) ||
            !Json.Text(o, "device_name", out var name) || !Json.Text(o, "model", out var model) ||
            !Json.Text(o, "os_name", out var os))
            return false;

        // Known turns empty text into null, so a platform of "" is stored as null, the same as a
        // missing one.
        value = new(Known(id), Known(platform), Known(name), Known(model), Known(os));
        return true;
    }

    public StreakAcross.Device ToDevice() => new(Id, Platform, Name, Model, Os);

    private static string? Known(string? s) => string.IsNullOrEmpty(s) ? null : s;
}

/// <summary>The streak that ended <i>before</i> the running one started (null = nothing preceded it).</summary>
public sealed record PreviousStreak(string StreakId, long? EndedMs, string Reason, DeviceRef? EndedBy)
{
    public static bool TryFrom(JsonNode? node, out PreviousStreak? value)
    {
        value = null;
        // An absent previous node means no streak came before, which is a success with a null
        // value.
        if (node is null) return true;
        if (node is not JsonObject o) return false;
        if (!Json.Text(o, "streak_id", out var id) || id is null) return false;
        if (!Json.Text(o, "ended_at", out var ended) || !Json.Text(o, "end_reason", out var reason))
            return false;
        // A missing ended_by still parses, as a null EndedBy, but a non-object there fails the
        // whole previous streak.
        if (!DeviceRef.TryFrom(o["ended_by"], out var by)) return false;

        // An ended_at that fails to convert gives a null EndedMs instead of rejecting the record.
        value = new(id, WireTime.Ms(ended), reason, by);
        return true;
    }

    public StreakAcross.Previous ToAcross() => new(StreakId, EndedMs, Reason, EndedBy?.ToDevice());
}

/// <summary>What the streak stats screen says about a running streak: who started it and what ended before it.</summary>
public sealed record StreakOrigin(DeviceRef StartedBy, PreviousStreak? Previous)
{
    public static bool TryFrom(JsonNode? node, out StreakOrigin? value)
    {
        value = null;
        if (node is null) return true;
        if (node is not JsonObject o) return false;
        // A failure in either nested object fails the origin, while a missing previous node leaves
        // Previous null.
        if (!DeviceRef.TryFrom(o["started_by"], out var by) || !PreviousStreak.TryFrom(o["previous"], out var prev))
            return false;

        value = new(by, prev);
        return true;
    }
}

/// <summary>A streak the server reports as running, with its origin.</summary>
public sealed record ActiveStreak(ServerStreak Running, StreakOrigin Origin);

/// <summary>One request the session will make, already shaped for the wire.</summary>
public sealed record StreakRequest(string Method, string Path, IReadOnlyList<KeyValuePair<string, string>> Query, string? Body = null)
{
    /// <summary>The path plus its query string, exactly as it will be sent.</summary>
    public string PathAndQuery =>
        Query.Count == 0 ? Path : Path + "?" + string.Join("&", Query.Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value)));
}
