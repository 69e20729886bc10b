/*
 * Turns relapse records into calendar rules, server requests and local storage. SlipTrackerLogic
 * holds pure calculations over Slip values, read in whatever time zone the caller passes. SlipsApi
 * builds KipRequest values for the relapse endpoints and reads a list reply into Slip rows, taking
 * the server's relapse_id as the slip's Id. SlipsFiles keeps the owned list, the PendingSlip
 * outbox and the streak marks as three JSON texts through injected read, write and remove
 * callbacks. The local shape uses id and atMs keys while the wire uses relapse_id and timestamp,
 * so one format cannot be read as the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;
using CalneTo.Core.Streak;
using WireTime = CalneTo.Core.Streak.WireTime;

namespace CalneTo.Core.Slips;

/// A relapse, server side. <paramref name="Id"/> is the client's
/// <c>client_id</c>.
public sealed record Slip(string Id, long AtMs, string? Trigger = null, string? Notes = null);

/// A local change the server has not seen yet, stored for its
/// <paramref name="Owner"/>. <paramref name="Auto"/> rides into the
/// request's <c>auto</c> marker. <paramref name="Sent"/> marks an edit of an
/// entry the server already holds, and <paramref name="Gone"/> its delete.
public sealed record PendingSlip(string Owner, Slip Slip, bool Auto, bool Sent = false, bool Gone = false);

/// The rules the slip tracker lives by, pure: month arithmetic, the
/// measured spans, the marked days and the picker's limits.
public static class SlipTrackerLogic
{
    /// One day in milliseconds.
    public const long DayMs = 86_400_000;

    /// Ten minutes in milliseconds.
    public const long SameSlipMs = 600_000;

    /// Ten minutes in milliseconds.
    public const long ResetAfterMs = 600_000;

    /// The size limit for the outbox.
    public const int OutboxMax = 50;

    /// The whole days between two instants, never negative.
    public static int GapDays(long newer, long older)
        => (int)(Math.Max(newer - older, 0L) / DayMs);

    /// Empty text is no text at all.
    public static string? Clean(string? text)
    {
        // Trimming before the test makes whitespace-only text such as "   " count as empty, and
        // null input stays null through the ?. chain.
        var t = text?.Trim();
        return string.IsNullOrEmpty(t) ? null : t;
    }

    /// <summary>
    /// The final .DateTime drops the offset, so later comparisons go by the member's calendar
    /// fields alone.
    /// </summary>
    private static DateTime Local(long ms, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).DateTime;

    private static DateTime Local(DateTimeOffset at, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(at, zone).DateTime;

    /// <summary>
    /// Cuts a date to midnight on the first of its month, so month comparisons ignore the day and
    /// time.
    /// </summary>
    private static DateTime MonthOf(DateTime d) => new(d.Year, d.Month, 1);

    /// The days of <paramref name="month"/> that hold at least one slip,
    /// read in the member's own calendar.
    public static IReadOnlySet<int> Marked(IEnumerable<Slip> slips, DateTime month, TimeZoneInfo zone)
        => slips.Select(s => Local(s.AtMs, zone))
            .Where(d => d.Year == month.Year && d.Month == month.Month)
            .Select(d => d.Day)
            .ToHashSet();

    /// The days <paramref name="month"/> may be opened at all: first slip
    /// through today, as <c>(Min, Max)</c>. Null when there are no slips or
    /// no day of the month lies in that range.
    public static (int Min, int Max)? Window(IReadOnlyCollection<Slip> slips, DateTime month, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Returning here keeps Min below from running on an empty sequence, where it would throw.
        if (slips.Count == 0) return null;
        var first = Local(slips.Min(s => s.AtMs), zone);
        var today = Local(now, zone);
        var shown = MonthOf(month);
        var next = shown.AddMonths(1);
        var lastDay = DateTime.DaysInMonth(shown.Year, shown.Month);
        // With a first slip on 12 March: shown March gives 12, shown April gives 1, and shown
        // February gives int.MaxValue, which exceeds any max and so yields null.
        var min = first < shown ? 1 : first >= next ? int.MaxValue : first.Day;
        // With today 20 March: shown March gives 20, shown February gives its last day, and shown
        // April gives 0, below any min, so null.
        var max = today < shown ? 0 : today >= next ? lastDay : today.Day;
        return min > max ? null : (min, max);
    }

    /// Which month buttons the record allows around <paramref name="month"/>:
    /// ahead up to the month today falls in, behind down to the month of the
    /// first slip.
    public static (bool Behind, bool Ahead) Paging(IReadOnlyCollection<Slip> slips, DateTime month, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Same empty guard as Window; with no record both buttons are off.
        if (slips.Count == 0) return (false, false);
        var first = MonthOf(Local(slips.Min(s => s.AtMs), zone));
        var today = MonthOf(Local(now, zone));
        var shown = MonthOf(month);
        // A shown month equal to both the first slip's month and today's month disables both
        // buttons.
        return (shown > first, shown < today);
    }

    /// A slip closes the current streak when its moment sits at or after the
    /// streak's start. A start that is unknown decides nothing.
    public static bool EndsStreak(long slipAt, long? streakStart)
        => streakStart is { } start && slipAt >= start;

    /// Which body the member sees: skeletons while loading and failure while
    /// failed, both only when nothing is loaded yet; otherwise the list, or
    /// the empty state.
    public static SlipBody Body(SlipsStore.Phase phase, int count)
        => phase switch
        {
            SlipsStore.Phase.Guest => SlipBody.Guest,
            SlipsStore.Phase.Loading when count <= 0 => SlipBody.Skeleton,
            SlipsStore.Phase.Failed when count <= 0 => SlipBody.FailedEmpty,
            _ when count > 0 => SlipBody.List,
            _ => SlipBody.Empty,
        };

    /// The instant a picked date and time mean, in the member's zone. A
    /// repeating clock hour resolves to the later of the two occurrences; a
    /// spring forward gap skips ahead by one hour. Never past
    /// <paramref name="now"/>.
    public static DateTimeOffset Moment(DateTime day, TimeSpan time, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Unspecified kind lets the zone's rules, not the machine's, judge the wall time.
        var wall = DateTime.SpecifyKind(day.Date + time, DateTimeKind.Unspecified);
        // On a night where clocks jump from 02:00 to 03:00, a picked 02:30 does not exist and
        // becomes 03:30.
        if (zone.IsInvalidTime(wall)) wall = wall.AddHours(1);
        // The offset is whatever the zone reports for the possibly shifted wall time.
        var at = new DateTimeOffset(wall, zone.GetUtcOffset(wall));
        // A pick later than now is clamped to now, so no slip is dated in the future.
        return at > now ? now : at;
    }

    /// The latest clock time the picker may offer on <paramref name="day"/>:
    /// the current minute while the picker is on today or later, null on an
    /// earlier day (any time that day is in the past).
    public static TimeSpan? LatestTime(DateTime day, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Today is taken in the member's zone, so near midnight it can differ from the UTC date.
        var today = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        // Only dates are compared; on today or later the seconds are dropped, so 14:37:52 offers
        // 14:37.
        return day.Date < today.Date
            ? null
            : new TimeSpan(today.Hour, today.Minute, 0);
    }
}

/// The relapse endpoints, KIP verbs.
public static class SlipsApi
{
    public static KipRequest List() => new("GET", "relapses");

    /// <param name="auto">Marks the slip as an automatic one.</param>
    public static KipRequest Create(string id, long atMs, string? trigger, string? notes, bool auto)
    {
        // Trigger and notes keys are always present, carrying JSON null when absent.
        var body = new JsonObject
        {
            ["timestamp"] = WireTime.Text(atMs),
            ["trigger"] = trigger,
            ["notes"] = notes,
            ["client_id"] = id,
        };
        // The auto key is added only when true; a false value leaves it out of the body.
        if (auto) body["auto"] = true;
        return new KipRequest("POST", "relapses", body.ToJsonString());
    }

    /// <summary>
    /// The id travels in the path, escaped so a slash or space stays inside one segment; this body
    /// has no client_id or auto.
    /// </summary>
    public static KipRequest Update(string id, long atMs, string? trigger, string? notes)
        => new("PUT", $"relapses/{Uri.EscapeDataString(id)}", new JsonObject
        {
            ["timestamp"] = WireTime.Text(atMs),
            ["trigger"] = trigger,
            ["notes"] = notes,
        }.ToJsonString());

    public static KipRequest Delete(string id) => new("DELETE", $"relapses/{Uri.EscapeDataString(id)}");

    /// The list body holds its slips either as a top level array or under
    /// <c>data</c>. A <c>data</c> key without an array reads as an empty
    /// list; any other shape is null.
    public static IReadOnlyList<Slip>? Rows(JsonNode? json)
    {
        // For example, [..] is used as is, {"data":[..]} uses that array, {"data":null} or
        // {"data":5} reads as empty, and a bare string or other object gives null.
        var array = json switch
        {
            JsonArray a => a,
            JsonObject o when o["data"] is JsonArray d => d,
            JsonObject o when o.ContainsKey("data") => new JsonArray(),
            _ => null,
        };
        if (array is null) return null;
        var slips = new List<Slip>();
        // Non-object elements and rows that Row rejects are dropped, so one bad row does not void
        // the list.
        slips.AddRange(array.OfType<JsonObject>().Select(Row).OfType<Slip>());
        return slips.AsReadOnly();
    }

    private static Slip? Row(JsonObject o)
    {
        // A row needs both an id and a readable timestamp; missing either discards it.
        if (Wire.Str(o["relapse_id"]) is not { } id || WireTime.Ms(Wire.Str(o["timestamp"])) is not { } at)
            return null;
        return new Slip(id, at, Wire.Str(o["trigger"]), Wire.Str(o["notes"]));
    }
}

/// The store a client keeps its relapse record in: the member's own list,
/// the outbox of changes not confirmed yet and the streak marks, as three
/// small JSON files.
public sealed class SlipsFiles
{
    private readonly Func<string, string?> _read;
    private readonly Action<string, string> _write;
    private readonly Action<string> _remove;
    /// <summary>
    /// Each callback is keyed by a file name; the class itself never opens a file.
    /// </summary>
    public SlipsFiles(Func<string, string?> read, Action<string, string> write, Action<string> remove)
    {
        _read = read; _write = write; _remove = remove;
    }

    public static SlipsFiles Memory()
    {
        var files = new Dictionary<string, string>();
        // The dictionary lives only as long as the returned instance.
        return new SlipsFiles(n => files.GetValueOrDefault(n), (n, t) => files[n] = t, n => files.Remove(n));
    }

    private JsonNode? Read(string name)
    {
        try
        {
            var text = _read(name);
            // Missing or empty text returns null without parsing.
            return text is { Length: > 0 } ? JsonNode.Parse(text) : null;
        }
        // Garbage in a file is treated as nothing there, never as a crash.
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Null trigger or notes are written as explicit JSON nulls.
    /// </summary>
    private static JsonObject Json(Slip s) => new()
    {
        ["id"] = s.Id,
        ["atMs"] = s.AtMs,
        ["trigger"] = s.Trigger,
        ["notes"] = s.Notes,
    };

    private static Slip? SlipOf(JsonNode? n) => n is JsonObject o && Wire.Str(o["id"]) is { } id && Wire.Long(o["atMs"]) is { } at
        ? new Slip(id, at, Wire.Str(o["trigger"]), Wire.Str(o["notes"]))
        : null;

    /// The stored list with its owner, or null when none can be read.
    public (string Owner, IReadOnlyList<Slip> Slips)? List()
    {
        // The owner and slips array must both be present or the whole list reads as null;
        // unreadable entries inside are dropped one by one.
        if (Read("list.json") is not JsonObject o || Wire.Str(o["owner"]) is not { } owner || o["slips"] is not JsonArray slips) return null;
        return (owner, new List<Slip>(slips.Select(SlipOf).OfType<Slip>()).AsReadOnly());
    }

    public void SaveList(string owner, IEnumerable<Slip> slips)
        => _write("list.json", new JsonObject { ["owner"] = owner, ["slips"] = new JsonArray(slips.Select(s => (JsonNode)Json(s)).ToArray()) }.ToJsonString());

    public void RemoveList() => _remove("list.json");

    public IReadOnlyList<PendingSlip> Outbox()
        => Read("outbox.json") is JsonArray a
            ? new List<PendingSlip>(a.OfType<JsonObject>().Select(o => Wire.Str(o["owner"]) is { } owner && SlipOf(o["slip"]) is { } s
                ? new PendingSlip(owner, s, o["auto"] is JsonValue v && v.TryGetValue<bool>(out var auto) && auto,
                    o["sent"] is JsonValue sv && sv.TryGetValue<bool>(out var sent) && sent,
                    o["gone"] is JsonValue gv && gv.TryGetValue<bool>(out var gone) && gone)
                : null).OfType<PendingSlip>()).AsReadOnly()
            : (IReadOnlyList<PendingSlip>)Array.Empty<PendingSlip>();

    public void SaveOutbox(IEnumerable<PendingSlip> outbox)
        => _write("outbox.json", new JsonArray(outbox.Select(p => (JsonNode)new JsonObject
        {
            ["owner"] = p.Owner,
            ["slip"] = Json(p.Slip),
            ["auto"] = p.Auto,
            ["sent"] = p.Sent,
            ["gone"] = p.Gone,
        }).ToArray()).ToJsonString());

    public Dictionary<string, long> Marks()
        => Read("marks.json") is JsonObject o
            ? o.Select(kv => (kv.Key, v: Wire.Long(kv.Value))).Where(kv => kv.v is not null).ToDictionary(kv => kv.Key, kv => kv.v!.Value)
            : new();

    public void SaveMarks(IReadOnlyDictionary<string, long> marks)
    {
        var o = new JsonObject();
        // Keys become JSON property names as given, and the write replaces any earlier marks.
        foreach (var (day, at) in marks) o[day] = at;
        _write("marks.json", o.ToJsonString());
    }
}
