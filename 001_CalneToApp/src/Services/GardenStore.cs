/*
 * Keeps two caches, each loaded from its own JSON file by the constructor so callers see kept
 * values before any network read. The first is the signed-in user's streak rows, read from the
 * account API page by page and saved together with the id of the user they belong to. The second
 * is the shared global snapshot, fetched through one static public client using ETag revalidation,
 * a freshness window and backoff after server failures. New rows replace the old ones only after
 * every page succeeds and the user is unchanged. A failed global read keeps the previous snapshot;
 * only a switched-off answer deletes it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Garden;
using CalneTo.Core.Streak;

namespace CalneTo.App.Services;

/// <summary>
/// Your own history (the server's per-answer record) and the global garden snapshot.
/// The comparison is only ever made against your own endpoints: your start, your real
/// break, your own past streaks. Never a rival.
/// </summary>
public sealed class GardenStore
{
    private readonly Account _account;
    private readonly PcStreak _streak;
    private readonly CalneTo.Core.Kip.KipStore _kip;
    private IReadOnlyList<StreakRow>? _rows;
    private DateTimeOffset? _rowsAt;
    /// <summary>
    /// The user id the rows were read for; Kept ignores the rows whenever this differs from the
    /// current user, so one account's history is never shown to another.
    /// </summary>
    private string? _rowsOwner;

    static GardenStore()
    {
        // Static field initializers run before this body, so s_public already exists here; every
        // global request carries the app version in its User-Agent.
        s_public.DefaultRequestHeaders.UserAgent.ParseAdd("CalneTo-Windows/" + AppInfo.Version);
    }

    public GardenStore(Account account, PcStreak streak, CalneTo.Core.Kip.KipStore kip)
    {
        _account = account;
        _streak = streak;
        _kip = kip;
        // Both loads swallow read and parse errors, so construction does not fail on a missing or
        // damaged file.
        LoadRows();
        LoadGlobal();
    }

    public int? YourDay(DateTimeOffset now)
    {
        // Negative elapsed time, such as a start later than now, is clamped to zero, so the day is
        // never negative; null means no start is recorded.
        return _streak.Start is { } start ? StreakMath.Days((long)Math.Max((now - start).TotalMilliseconds, 0)) : null;
    }

    public GardenFacts? Kept(DateTimeOffset now)
    {
        // Rows count only while signed in and owned by the current user; otherwise the facts are
        // built from the local streak alone.
        var rows = _account.SignedIn && _rowsOwner == _account.User?.Id ? _rows : null;
        var local = _streak.LocalStreak;
        var signedIn = _account.SignedIn;
        // The rows' read time is passed only while signed in; the ember wears what Kip holds.
        return GardenHistory.Facts(rows, signedIn, local.Past, local.StartMs, now, 0, _kip.Look, signedIn ? _rowsAt : null);
    }

    /// <summary>
    /// Every page, walked to the end. Any page failing returns a failure with what is
    /// kept, never a half history saved as complete.
    /// </summary>
    public async Task<GardenRead> FreshAsync()
    {
        if (!_account.SignedIn)
        {
            // Signed out: no network call, only what is already kept.
            return Kept(DateTimeOffset.Now) is { } kept ? GardenRead.Of(kept) : GardenRead.Failed(false);
        }
        // Captured before the first page so the owner can be checked again after the awaits.
        var owner = _account.User?.Id;
        var pages = new List<StreakRowsPage>();
        try
        {
            // Pages are numbered from 1, 100 rows each; the loop ends only when
            // GardenHistory.LastPage says so or a failure returns.
            for (var page = 1; ; page++)
            {
                var answer = await _account.CallAsync((api, token) => api.GetAsync($"streaks/user?page={page}&limit=100", token));
                if (answer is not { Ok: true, Json: { } json })
                {
                    // A bad answer on any page aborts the whole read, so the stored rows stay as
                    // they were.
                    return GardenRead.Failed(false);
                }
                var block = StreakRowsPage.Parse(json.ToJsonString());
                if (block == null)
                {
                    return GardenRead.Failed(false);
                }
                pages.Add(block);
                if (GardenHistory.LastPage(page, block))
                {
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Transport errors and timeouts return Failed(true); every other failure path returns
            // Failed(false).
            return GardenRead.Failed(true);
        }
        // They signed out or switched while the history was being read: drop it.
        if (owner != _account.User?.Id)
        {
            return GardenRead.Failed(false);
        }
        _rows = GardenHistory.Merge(pages);
        _rowsAt = DateTimeOffset.Now;
        _rowsOwner = owner;
        // Saved only after all three fields are set, so the file always holds rows, time and owner
        // together.
        SaveRows();
        return Kept(DateTimeOffset.Now) is { } facts ? GardenRead.Of(facts) : GardenRead.Failed(false);
    }

    public GardenSnapshot? KeptSnapshot => _global?.Snapshot;

    private static readonly HttpClient s_public = new() { BaseAddress = CalneToApi.Base, Timeout = TimeSpan.FromSeconds(20) };
    private const long SoftMs = 600_000;            // about ten minutes
    private const long SpreadMs = 60_000;           // so a restart does not refetch at once
    private const long AskedMs = 60_000;            // the same asker again inside a minute
    private static readonly long[] BackoffMs = [60_000, 120_000, 300_000];
    /// <summary>
    /// Picked once per process in the range 0 to 59,999 ms. Example: a spread of 30,000 makes a
    /// snapshot built at T stale from T + 630,000 ms.
    /// </summary>
    private static readonly long s_spread = Random.Shared.NextInt64(SpreadMs);

    /// <summary>
    /// Returns the snapshot plus flags: one that the feature is switched off (wipe
    /// everything already on screen), and the others that the read failed with nothing kept.
    ///
    /// A failure never wipes what it had, and it backs off instead of asking again on
    /// the next tick.
    /// </summary>
    public async Task<(GardenSnapshot? Snapshot, bool Off, bool Asked, bool Failed)> LoadGlobalAsync(bool refresh)
    {
        // Captured once, so every return below falls back to the snapshot held on entry.
        var cached = _global;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!refresh && cached is { } held)
        {
            // Staleness is measured from the snapshot's build time, not from when it was fetched.
            var stale = now >= held.Snapshot.BuiltAtMs + SoftMs + s_spread;
            // A negative difference, as after the clock moves back, does not count as asked.
            var asked = now - held.FetchedAtMs is >= 0 and < AskedMs;
            // One failure waits 60 s, two wait 120 s, three or more wait 300 s; with no failures
            // the index clamps to 0, but resting is then false anyway.
            var backoff = BackoffMs[Math.Clamp(_failures - 1, 0, BackoffMs.Length - 1)];
            var resting = _failures > 0 && now - _failedAt is >= 0 && now - _failedAt < backoff;
            // Without refresh, the network is used only when the snapshot is stale, was not
            // fetched in the last minute, and no backoff is running.
            if (!stale || asked || resting)
            {
                return (held.Snapshot, false, false, false);
            }
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "garden/global");
            if (cached?.Etag is { Length: > 0 } etag)
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);
            }
            using var response = await s_public.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();

            // Only 5xx and 429 count toward backoff; any other status resets the counter.
            if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                _failures++;
                _failedAt = now;
                return cached is { } keep ? (keep.Snapshot, false, false, false) : (null, false, false, true);
            }
            _failures = 0;

            // A 304 only restarts the fetch time, which reopens the one-minute asked window, and
            // persists it.
            if (response.StatusCode == HttpStatusCode.NotModified && cached is { } same)
            {
                _global = same with { FetchedAtMs = now };
                SaveGlobal();
                return (same.Snapshot, false, false, false);
            }
            if (response.IsSuccessStatusCode && GardenSnapshot.Parse(body) is { } fresh)
            {
                // The ETag header may be absent, leaving the tag null so the next request is
                // unconditional.
                _global = (response.Headers.ETag?.ToString(), now, body, fresh);
                SaveGlobal();
                return (fresh, false, false, false);
            }
            // Switched off: the one response that wipes everything already on screen.
            if (GardenSnapshot.SwitchedOff(body))
            {
                _global = null;
                try { File.Delete(GlobalFile); } catch (IOException) { }
                return (null, true, false, false);
            }
            // Any other answer keeps the cached snapshot and does not start backoff.
            return cached is { } miss ? (miss.Snapshot, false, false, false) : (null, false, false, true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network errors and timeouts do not add to _failures; the third flag is set only when
            // nothing is held.
            return cached is { } keep ? (keep.Snapshot, false, false, false) : (null, false, true, false);
        }
    }

    /// <summary>
    /// The raw body is kept so it can be saved and parsed again on the next start.
    /// </summary>
    private (string? Etag, long FetchedAtMs, string Body, GardenSnapshot Snapshot)? _global;
    private int _failures;
    private long _failedAt;

    private void LoadRows()
    {
        try
        {
            if (!File.Exists(RowsFile)) return;
            var node = JsonNode.Parse(File.ReadAllText(RowsFile));
            _rowsOwner = node?["owner"]?.GetValue<string>();
            // Stored as Unix milliseconds and restored in local time; a missing or non-integer
            // value leaves the time null.
            _rowsAt = node?["at"] is JsonValue at && at.TryGetValue(out long when) ? DateTimeOffset.FromUnixTimeMilliseconds(when).ToLocalTime() : null;
            var rows = new List<StreakRow>();
            foreach (var row in node?["rows"] as JsonArray ?? new JsonArray())
            {
                // Null entries are skipped; a missing number becomes null and a missing active
                // flag becomes false.
                if (row == null) continue;
                rows.Add(new StreakRow(
                    row["id"]?.GetValue<string>() ?? "",
                    Long(row["start"]),
                    Long(row["beat"]),
                    Long(row["end"]),
                    row["active"]?.GetValue<bool>() ?? false));
            }
            _rows = rows;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            // Any read or parse error clears the rows and their owner, so Kept falls back to the
            // local streak.
            _rows = null;
            _rowsOwner = null;
        }
    }

    /// <summary>
    /// Null for a missing node or a value that is not an integer.
    /// </summary>
    private static long? Long(JsonNode? node) => node is JsonValue value && value.TryGetValue(out long result) ? result : null;


    private void SaveRows()
    {
        var rows = new JsonArray();
        foreach (var row in _rows ?? [])
        {
            rows.Add(new JsonObject
            {
                ["id"] = row.Id,
                ["start"] = row.StartMs,
                ["beat"] = row.BeatMs,
                ["end"] = row.EndMs,
                ["active"] = row.Active
            });
        }
        Files.WriteWhole(RowsFile, new JsonObject { ["owner"] = _rowsOwner, ["at"] = _rowsAt?.ToUnixTimeMilliseconds(), ["rows"] = rows }.ToJsonString());
    }

    private void LoadGlobal()
    {
        try
        {
            if (!File.Exists(GlobalFile)) return;
            var node = JsonNode.Parse(File.ReadAllText(GlobalFile));
            var body = node?["body"]?.GetValue<string>();
            if (body == null || GardenSnapshot.Parse(body) is not { } snapshot) return;
            var tag = node?["etag"]?.GetValue<string>();
            // SaveGlobal writes a null tag as an empty string, which is read back here as null. A
            // missing fetched_at becomes 0, so the snapshot never counts as recently asked.
            _global = (string.IsNullOrEmpty(tag) ? null : tag, Long(node?["fetched_at"]) ?? 0, body, snapshot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // An unreadable number is simply gone; the next read refetches it.
        }
    }

    private void SaveGlobal()
    {
        if (_global is not { } held)
        {
            return;
        }
        Files.WriteWhole(GlobalFile, new JsonObject { ["etag"] = held.Etag ?? "", ["fetched_at"] = held.FetchedAtMs, ["body"] = held.Body }.ToJsonString());
    }

    private static string RowsFile => Path.Combine(AppInfo.DataFolder, "garden-rows.json");
    private static string GlobalFile => Path.Combine(AppInfo.DataFolder, "garden-global.json");
}
