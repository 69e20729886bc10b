/*
 * Queues a child's daily actions per account, persists the queue through an optional KipOutbox,
 * and delivers it one row at a time through the injected transport before refetching the server's
 * state. RecordAsync enqueues under the known owner, then SendAsync yields, re-reads the account
 * and drains. DrainAsync holds the single `_draining` flag, stops at the first transport failure
 * or retry verdict, and forces a refresh once anything has landed. `_writes` lets RefreshAsync
 * discard a fetched state that a local write overtook, and `_departures` lets pending sends notice
 * a sign-out. Shop, wardrobe and goal calls update State from the server's answers, and every
 * queue change is saved through Keep.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace CalneTo.Core.Kip;
/// <summary>
/// All mutable state lives on the instance, and Changed fires after each visible change so a page
/// can redraw from the public properties.
/// </summary>
public sealed class KipStore
{
    /// <summary>
    /// `_account` supplies the current account id each time it is read; null means nobody is signed
    /// in, and every public operation then does nothing.
    /// </summary>
    readonly KipTransport _send; readonly Func<string?> _account;
    readonly Func<DateTimeOffset> _now; readonly TimeZoneInfo _zone;
    /// <summary>
    /// Backoff clocks for RefreshAsync: the last successful fetch and the last failed one.
    /// </summary>
    DateTimeOffset? _lastFetch, _lastFailure;
    bool _draining;
    /// <summary>
    /// `_owner` is the account the queue currently belongs to. `_writes` grows on every local
    /// change, and `_departures` grows on every sign-out.
    /// </summary>
    string? _owner; int _writes, _departures;
    List<KipDaily> _queue = [];          // pending, oldest first
    /// <summary>
    /// Kept in Drawn so coins and done-marks include a row the server counted before the next
    /// refresh shows it.
    /// </summary>
    List<KipDaily> _answered = [];       // landed, not yet in `State`
    Dictionary<string, HashSet<string>> _refused = []; // day → actions the server turned away
    public event Action? Changed;
    /// What the server last said. Nothing is known before the first `RefreshAsync`;
    /// `State` is null until then, and again after a change of account.
    public KipState? State { get; private set; }
    /// Which shop is showing.
    public KipCatalogue? Catalogue { get; private set; }
    /// <summary>
    /// Becomes Ready or Off only from a parsed state's Enrolled flag, and goes back to Unknown on
    /// an account change or sign-out.
    /// </summary>
    public Phase Now { get; private set; } = Phase.Unknown;
    /// A question is out between the two. Not `Now == Unknown`: that is also true
    /// before anything has been asked, and the page cannot tell that apart.
    public bool Loading { get; private set; }
    /// <summary>
    /// Only moves forward through CollectedAsync, and returns to zero when the account changes.
    /// </summary>
    public long SeenUpTo { get; private set; }
    /// One question has come back from here: `State` is the server's word,
    /// and `Waiting` means what it is meant to.
    public bool FetchedThisRun { get; private set; }
    /// Oldest first.
    public IReadOnlyList<KipDaily> Queue => _queue;
    /// Landed since the last refresh; dropped when the next one comes back.
    public IReadOnlyList<KipDaily> Answered => _answered;
    /// Rows the server did not count, by day and action.
    public IReadOnlyDictionary<string, HashSet<string>> Refused => _refused;
    /// The queue, then the ones that have landed.
    List<KipDaily> Drawn => [.. _queue, .. _answered];
    /// <summary>
    /// A day with no refusals passes an empty set.
    /// </summary>
    public bool Done(string action, bool local, string day)
        => KipLogic.Done(action, local, State, Drawn,
            _refused.TryGetValue(day, out var r) ? r : [], day);
    /// The server's days as the page draws them, shifted by this device's offset.
    public IReadOnlySet<int> GoldenDays(long? startMs)
        => CalneTo.Core.Journey.JourneyLogic.GoldenDays(State?.GoldenDays ?? [], startMs, OffsetMin(_now()));
    /// The goal's name only, resolved from the catalogue.
    public string? GoalName => State?.Goal is { } g && Catalogue?.Items.FirstOrDefault(i => i.Id == g.Item) is { } it ? it.Name : null;
    /// <summary>
    /// Pending and answered rows are passed along, so coins show before the server confirms them.
    /// </summary>
    public KipCoins Coins => KipLogic.Coins(State, Drawn, Today, GoalName);
    /// Empty until one question has come back (`FetchedThisRun`).
    public IReadOnlyList<KipState.Unseen> Waiting => FetchedThisRun ? KipLogic.Waiting(State, SeenUpTo) : [];
    /// <summary>
    /// Rebuilt on every read as an ordinal set, and empty when there is no state or closet.
    /// </summary>
    public IReadOnlySet<string> Owned => (State?.Closet?.Owned ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
    public KipLook? Look => State?.Closet?.Look;
    public IReadOnlyList<KipItem> Shelf
        => KipLogic.Shelf(Catalogue, Owned, State?.Warrior == true, _now());
    /// Does nothing if the last attempt is fresher than 30s, or failed less than 5
    /// minutes ago and this is not forced.
    public async Task RefreshAsync(bool force = false)
    {
        var now = _now();
        // A forced call skips both clocks. Example: after a failure at 10:00, an unforced call at
        // 10:03 returns at once, but one at 10:06 goes ahead.
        if (!force && _lastFetch is { } t && now - t < TimeSpan.FromSeconds(30)) return;
        if (!force && _lastFailure is { } f && now - f < TimeSpan.FromMinutes(5)) return;
        var account = _account();
        if (account is null) return;
        // Adopting before the fetch drops another account's rows, so they are never drained for
        // this one.
        Adopt(account);
        // When already Ready, pending rows go out first so the fetched state includes them.
        // DrainAsync ends with its own forced refresh if anything landed, and this call still
        // makes its own fetch afterwards.
        if (_queue.Count > 0 && Now == Phase.Ready) await DrainAsync(account);
        Loading = true; Changed?.Invoke();
        try
        {
        // Snapshot of local writes (enqueue, land, buy, wear, goal) taken before awaiting the
        // answer.
        var before = _writes;
        // Follow the culture's first day of the week.
        var firstDay = (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 1;
        var raw = await TryAsync(KipApi.State(OffsetMin(now), firstDay));
            // Only an object body counts as an answer.
            if (raw is null || !raw.Ok || raw.Json is not JsonObject) { _lastFailure = _now(); return; }
        // A local write landed while the question was out, so the answer may predate it. It is
        // dropped and a forced refetch starts without being awaited; the finally still clears
        // Loading.
        if (_writes != before) { _ = RefreshAsync(force: true); return; }
            var fresh = KipState.Parse(raw.Json);
        _lastFetch = _now();
        _lastFailure = null;
        FetchedThisRun = true;
        State = fresh;
        // Only reached with a fresh answer, so Now leaves Unknown here and nowhere else.
        Now = fresh.Enrolled ? Phase.Ready : Phase.Off;
        // It is in the picture now, whichever response carried it.
        _answered = [];
        // The catalogue is refetched only when none is held or the server reports a different
        // version.
        if (fresh.Enrolled && (Catalogue is null || Catalogue.Version != fresh.CatalogueVersion))
            await LoadCatalogueAsync();
            // What was queued while Unknown is delivered now; off, it is dropped.
            if (_queue.Count > 0)
            {
                if (fresh.Enrolled) await DrainAsync(account);
                else { _queue = []; Keep(); }
            }
        // The server is told the marker again while it still lists something at or below it.
        // Example: with SeenUpTo 12 and unshown ids 11 and 14, Seen(12) is sent.
        if (SeenUpTo > 0 && fresh.Unshown.Any(u => u.Id <= SeenUpTo))
            await TryAsync(KipApi.Seen(SeenUpTo));
        }
        finally { Loading = false; Changed?.Invoke(); }
    }
    async Task LoadCatalogueAsync()
    {
        // Falls back to "en" when the UI culture gives no two-letter code.
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName is { Length: 2 } l ? l : "en";
        var raw = await TryAsync(KipApi.Catalogue(lang));
        // A catalogue that will not come down is as if it never arrived: the one held stays.
        if (raw is not null && raw.Ok && KipCatalogue.Parse(raw.Json) is { } c) Catalogue = c;
    }
    /// <summary>
    /// Only HttpRequestException and TaskCanceledException become null; any other exception reaches
    /// the caller.
    /// </summary>
    async Task<KipAnswer?> TryAsync(KipRequest req)
    {
        // An unreachable server is a state, not a crash
        try { return await _send(req); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }
    /// A day not yet reported. `when` is when it happened.
    public Task RecordAsync(string action, string? slug = null, DateTimeOffset? at = null, bool catchUp = false)
    {
        // With no owner yet, nothing is queued here; SendAsync adopts the account after the yield
        // and queues the row then.
        var when = at ?? _now(); var known = _owner; if (known is not null) Enqueue(action, slug, when, catchUp, known);
        // The sign-out count is captured now, so SendAsync can tell whether AccountLeft ran in
        // between.
        var left = _departures;
        return SendAsync(action, slug, when, catchUp, known, left);
    }
    /// Yields first, so each continuation runs after the caller has returned, and the
    /// account is read after the yield.
    async Task SendAsync(string action, string? slug, DateTimeOffset when,
        bool catchUp, string? known, int left)
    {
        await Task.Yield();
        var account = _account(); if (account is null) return;
        // AccountLeft raised the count, so this record is dropped and nothing is sent.
        if (_departures != left) return;     // signed out meanwhile
        // Adopt removes every row whose owner differs, including one just queued under an earlier
        // owner, and the record is then queued again under the current account.
        if (account != known) { Adopt(account); Enqueue(action, slug, when, catchUp, account); }
        // One chain at a time: a chain draining right now reads `_queue` each turn
        await DrainAsync(account);
    }
    void Enqueue(string action, string? slug, DateTimeOffset when, bool catchUp, string owner)
    {
        // The key comes from when the action happened, not from now: a catch-up for 23:50 that is
        // recorded after midnight still belongs to the earlier day.
        var day = DayKey(when);
        // A catch-up the server already turned away that day is not queued again
        if (catchUp && _refused.TryGetValue(day, out var turned) && turned.Contains(action)) return;
        // ShouldQueue sees the state and every pending or landed row, so it can judge against what
        // this owner already has for that day.
        if (!KipLogic.ShouldQueue(action, State, Drawn, owner, day)) return;
        // A fresh record clears the day's earlier refusal of the same action
        if (_refused.TryGetValue(day, out var r)) r.Remove(action);
        // Before any state has arrived, these fixed rules price the row.
        var rules = State?.Rules ?? new KipRules(10, 10, 5, 5, 5, 25, 1080);
        // The Guid is the row's identity for Pop and is also the id sent with it. Coins are priced
        // once, here, and stored with the row.
        var entry = new KipDaily(owner, Guid.NewGuid().ToString(), action, slug,
            ZoneName, OffsetMin(when), when.ToUnixTimeMilliseconds(), day,
            KipLogic.Pays(action, rules, State?.EarnEnabled ?? true));
        // The outbox never grows unbounded: the oldest pending ones are dropped past fifty.
        _queue = _queue.Append(entry).TakeLast(50).ToList();
        Keep(); _writes++; Changed?.Invoke();
    }
    /// <summary>
    /// Prefers the IANA id, converts a Windows id when it can, and otherwise sends the raw id.
    /// </summary>
    string ZoneName => _zone.HasIanaId ? _zone.Id
        : TimeZoneInfo.TryConvertWindowsIdToIanaId(_zone.Id, out var iana) ? iana! : _zone.Id;
    /// Sends what is queued for the current account.
    public async Task FlushAsync()
    {
        var account = _account(); if (account is not null) await DrainAsync(account);
    }
    /// Sequential by construction (one `_draining` flag per store), and a per-request
    /// failure stops in place, so the chain is never reordered.
    async Task DrainAsync(string account)
    {
        // A second caller returns at once. Its row is still sent, because the running loop rereads
        // the head of `_queue` on every turn.
        if (_draining) return;
        _draining = true;
        var sent = false;
        try
        {
            while (_queue.Count > 0)
            {
                var entry = _queue[0];
                var now = _now().ToUnixTimeMilliseconds(); KipAnswer? raw;
                // Rows of another owner, or older than 604,800,000 ms (seven days), are removed
                // unsent. Example: AtMs 1,000 at now 604,801,001 is 604,800,001 old, so it is
                // popped.
                if (entry.Owner != account || now - entry.AtMs > 604_800_000L)
                { Pop(entry); continue; }
                // The row's age is sent as the elapsed milliseconds, not as its timestamp.
                try { raw = await _send(KipApi.Daily(entry.Action, entry.Id, entry.Tz,
                    entry.TzOffsetMin, now - entry.AtMs, "wall", entry.Slug)); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { break; }
                if (raw is null) break;
                var verdict = Streak.SyncVerdicts.Of(raw.Status);
                // A retry verdict also leaves the row in place. Every other verdict consumes it.
                if (verdict == Streak.SyncVerdict.Retry) break;
                var answer = KipDailyAnswer.Parse(raw.Json);
                // A row is refused on a Drop status or when the answer body says so.
                var refused = verdict == Streak.SyncVerdict.Drop || KipLogic.CountsAsRefusal(answer);
                if (refused) NoteRefused(entry);
                // The row is always removed from the queue, but it joins `_answered` only when it
                // was accepted and StaysCounted agrees.
                Land(entry, !refused && KipLogic.StaysCounted(answer));
                sent = true;
            }
        }
        finally { _draining = false; }
        if (sent)
        {
            // What the server just said outranks what was believed before the write:
            // the next fetch must not be skipped by either backoff afterwards
            _lastFetch = null; _lastFailure = null;
            await RefreshAsync(force: true);
        }
    }
    /// <summary>
    /// Removal is by Id, so a row is removed even if the list was replaced during an await.
    /// </summary>
    void Pop(KipDaily entry)
    { _queue.RemoveAll(q => q.Id == entry.Id); Keep(); Changed?.Invoke(); }
    void Land(KipDaily entry, bool counted)
    {
        // Landing counts as a write, so a fetch that was already in flight is discarded.
        _writes++;
        if (counted) _answered.Add(entry);
        Pop(entry);
    }
    void NoteRefused(KipDaily entry)
    {
        if (!_refused.TryGetValue(entry.LocalDay, out var done)) _refused[entry.LocalDay] = done = [];
        done.Add(entry.Action);
        // Only today and later are kept, and the entry's own day
        var today = Today;
        // Keys in yyyy-MM-dd form sort ordinally in calendar order, so earlier days are dropped
        // unless they are this row's day.
        _refused = _refused.Where(p => string.CompareOrdinal(p.Key, today) >= 0 || p.Key == entry.LocalDay)
            .ToDictionary(p => p.Key, p => p.Value);
    }
    /// Null when it went through.
    public async Task<Refusal?> BuyAsync(KipItem item)
    {
        // An item with no price cannot be bought, and nothing is sent.
        if (item.Price is not { } price) return new Refusal(RefusalKind.Gone, 0);
        // The guardian may have switched spending off since the last answer
        if (State?.ShopEnabled == false) return new Refusal(RefusalKind.Paused, 0);
        KipAnswer? raw;
        // Each tap sends a new Guid along with the price.
        try { raw = await _send(KipApi.Buy(item.Id, price, Guid.NewGuid().ToString())); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // The tap may have gone through: the belief is refetched, and an item
            // now owned means it did
            _lastFetch = null; await RefreshAsync(force: true);
            // The forced refetch decides the outcome. If it also fails, Owned still shows the old
            // state, and the result is Unsure.
            return Owned.Contains(item.Id) ? null
                : new Refusal(RefusalKind.Unsure, 0); }
        // A null answer from the transport is reported as Offline.
        if (raw is null) return new Refusal(RefusalKind.Offline, 0);
        var (taken, refusal) = KipOutcomes.Buy(raw.Status, raw.Json);
        // Whatever was taken is applied even when a refusal comes back too, and it is ignored
        // while there is no state.
        if (taken is not null && State is { } held) { _writes++; State = KipOutcomes.Take(held, taken); Changed?.Invoke(); }
        if (refusal is { } r) return r;
        // A bought piece is worn right away
        if (State?.Closet is null || Look is null) return null;
        // Wearing builds the new look, and a request goes out only when it differs from the
        // current one.
        var kept = EmberWardrobe.Wearing(item, Look);
        if (kept != Look) await WearLookAsync(kept);
        return null;
    }
    /// Dresses Kip in the piece, on top of the current look.
    public Task<bool> WearAsync(KipItem item)
        => Look is { } look ? WearLookAsync(EmberWardrobe.Wearing(item, look))
            : Task.FromResult(false);
    /// The chosen slots take their default back and nothing else moves.
    public Task<bool> TakeOffAsync(IEnumerable<string> slots)
        => Look is { } look ? WearLookAsync(EmberWardrobe.TakingOff(slots, look))
            : Task.FromResult(false);
    async Task<bool> WearLookAsync(KipLook next)
    {
        var beforeChange = State; var before = beforeChange?.Closet;
        // With no state or closet there is nothing to change, and an unchanged look counts as
        // saved; both return true without a request.
        if (beforeChange is null || before is null || before.Look == next) return true;
        // The new look is shown before the server answers.
        _writes++; State = beforeChange with { Closet = before with { Look = next } };
        Changed?.Invoke();
        var owner = _owner; var left = _departures;
        var raw = await TryAsync(KipApi.Look(next));
        // Taken as the server says: what it held already when it refused the ask,
        // or what it now has, when it accepted
        var (served, saved) = raw is null ? (before.Look, false)
            : KipOutcomes.Wear(raw.Status, raw.Json, next, before.Look);
        // The current closet takes only the look the server served; no answer puts the old look
        // back. After a sign-out or account change nothing is written.
        if (_owner != owner || _departures != left || State is not { } current) return saved;
        State = current with { Closet = (current.Closet ?? before) with { Look = served } };
        Changed?.Invoke();
        return saved;
    }
    /// Success is the echo. True = the server holds the goal.
    public async Task<bool> SaveAsync(KipItem? item)
    {
        // Without a state, nothing is sent.
        if (State is null) return false;
        // A null item clears the goal instead of setting one.
        var raw = await TryAsync(item is null ? KipApi.ClearGoal() : KipApi.SetGoal(item.Id)); if (raw is null) return false;
        var (ok, goal) = KipOutcomes.Goal(raw.Status, raw.Json);
        if (!ok) return false;
        // The goal stored is the server's echo, not the requested item.
        if (State is { } held) { _writes++; State = held with { Goal = goal }; Changed?.Invoke(); }
        return true;
    }
    /// Moves the seen marker forward and tells the server.
    public async Task CollectedAsync(long upTo)
    {
        // Only a larger id moves the marker. It stays moved even if the request fails, and
        // RefreshAsync sends it again later.
        if (upTo <= SeenUpTo) return;
        SeenUpTo = upTo;
        await TryAsync(KipApi.Seen(upTo));
    }
    void Adopt(string id)
    {
        if (_owner == id) return;
        // Somebody else's picture is their picture, not this one.
        // The first account of a run is not a change of whose
        if (_owner is not null)
        {
            // The previous account's picture is forgotten; the catalogue and the backoff clocks
            // are left as they are.
            State = null; Now = Phase.Unknown; SeenUpTo = 0; FetchedThisRun = false;
            _refused = [];
        }
        // What belongs to someone else is not sent to this one
        _queue.RemoveAll(q => q.Owner != id); Keep();
        _answered.RemoveAll(q => q.Owner != id);
        _owner = id;
    }
    public void AccountLeft()
    {
        // Raising `_departures` stops pending sends, and raising `_writes` discards any fetch in
        // flight.
        _writes++; _departures++; State = null; Now = Phase.Unknown; SeenUpTo = 0; FetchedThisRun = false;
        // Keep with an empty queue also empties the persisted outbox.
        _owner = null; _queue = []; Keep(); _answered = [];
        _refused = [];
        // Both clocks are cleared so the next account's first refresh is not held back.
        _lastFetch = _lastFailure = null;
        Changed?.Invoke();
    }
    /// Unknown until the server has said.
    public enum Phase { Unknown, Off, Ready }
    /// <summary>
    /// Without an outbox, Keep does nothing and the queue lives only in memory.
    /// </summary>
    readonly KipOutbox? _outbox;
    public KipStore(KipTransport send, Func<string?>? account = null,
        Func<DateTimeOffset>? now = null, TimeZoneInfo? zone = null, KipOutbox? outbox = null)
    {
        // `_now` is not assigned yet, so the age check below reads the clock argument directly.
        _outbox = outbox; var kept = outbox?.Load();
        if (kept is not null)
        {
            // Rows older than seven days are dropped on the way in
            var span = (now ?? (() => DateTimeOffset.Now))().ToUnixTimeMilliseconds();
            // Keeps rows at most seven days old, then only the newest fifty.
            _queue = [.. kept.Where(q => span - q.AtMs <= 604_800_000L).TakeLast(50)];
        }
        _send = send;
        // Without an account source, every call runs as the fixed account "me".
        _account = account ?? (() => "me");
        _now = now ?? (() => DateTimeOffset.Now);
        _zone = zone ?? TimeZoneInfo.Local;
    }
    void Keep() => _outbox?.Save(_queue);
    /// The day boundary: calendar midnight in this store's zone, DST included.
    public string DayKey(DateTimeOffset at)
        => TimeZoneInfo.ConvertTime(at, _zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// Today's key.
    public string Today => DayKey(_now());
    /// <summary>
    /// The offset at that instant, in minutes, including daylight saving: +01:00 gives 60, and
    /// zones west of UTC give negative values.
    /// </summary>
    public int OffsetMin(DateTimeOffset at) => (int)_zone.GetUtcOffset(at).TotalMinutes;
}
/// The queue on its own, kept across runs.
public sealed class KipOutbox(Func<string?> read, Action<string> write)
{
    /// A spoiled file is no signal at all, not an empty queue.
    public IReadOnlyList<KipDaily>? Load()
    {
        try
        {
            // Empty text or a body that is not an array counts as no signal.
            if (read() is not { Length: > 0 } text || JsonNode.Parse(text) is not JsonArray arr) return null;
            // Elements that are not objects, and rows missing any required field, are skipped
            // silently.
            return [.. arr.OfType<JsonObject>().Select(Row).OfType<KipDaily>()];
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
    /// <summary>
    /// The whole queue is rewritten on each call, and a missing slug is written as null.
    /// </summary>
    public void Save(IReadOnlyList<KipDaily> queue) => write(new JsonArray([.. queue.Select(q => (JsonNode)new JsonObject
    {
        ["owner"] = q.Owner, ["id"] = q.Id, ["action"] = q.Action, ["slug"] = q.Slug,
        ["tz"] = q.Tz, ["tzOffsetMin"] = q.TzOffsetMin, ["atMs"] = q.AtMs,
        ["localDay"] = q.LocalDay, ["coins"] = q.Coins,
    })]).ToJsonString());
    static KipDaily? Row(JsonObject o)
    {
        // Every field except slug is required; a row missing any of them is dropped.
        if (Wire.Str(o["owner"]) is not { } owner || Wire.Str(o["id"]) is not { } id
            || Wire.Str(o["action"]) is not { } action || Wire.Str(o["tz"]) is not { } tz
            || Wire.Int(o["tzOffsetMin"]) is not { } off || Wire.Long(o["atMs"]) is not { } atMs
            || Wire.Str(o["localDay"]) is not { } day || Wire.Int(o["coins"]) is not { } coins) return null;
        return new KipDaily(owner, id, action, Wire.Str(o["slug"]), tz, off, atMs, day, coins);
    }
}
