/*
 * Fetches the friends trail, sends spark, hide and settings requests, and caches the trail in
 * memory and per account in the keep on the device. Every server call goes through Ask, which
 * turns request failures and cancellations into null, so callers return null or a failed result
 * instead of throwing. While off, reading asks the status endpoint at most once per SwitchEvery. A
 * trail_unavailable reply, and in some calls a 404, switches the feature off and drops the memory
 * copy. The memory copy `_last` is tied to one account and carries its read time, which limits
 * reads to one per ReadEvery; a time of MinValue forces the next read.
 */
using System.Globalization;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Journey.Friends;

/// <summary>Walking with friends: the trail and the sparks.
/// Off until the server switch says otherwise; a failed request keeps what is known.
/// `_last` keeps what this account has read; otherwise the copy kept
/// on the phone is used.</summary>
public sealed class FriendsTrail
{
    /// <summary>
    /// Shortest gap between status checks while off, measured against the stored switchAt time.
    /// </summary>
    public static readonly TimeSpan SwitchEvery = TimeSpan.FromMinutes(10);
    /// <summary>
    /// How long the memory copy counts as fresh in ReadAsync, unless force is set.
    /// </summary>
    public static readonly TimeSpan ReadEvery = TimeSpan.FromMinutes(2);
    private readonly KipTransport _send;
    private readonly Func<string?> _member;
    private readonly IFriendsKeep _keep;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// The account, the parsed trail and when it was read; an At of MinValue marks it stale, so the
    /// next ReadAsync goes to the server.
    /// </summary>
    private (string A, FriendsRead Read, DateTimeOffset At)? _last;

    public FriendsTrail(KipTransport send, Func<string?> member, IFriendsKeep keep, Func<DateTimeOffset>? now = null)
    {
        _send = send;
        _member = member;
        _keep = keep;
        // The clock can be passed in, so both throttles can run against a fixed time.
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // Anything other than "1", including nothing stored, starts off.
        Enabled = _keep.Get("enabled") == "1";
    }

    public bool Enabled { get; private set; }

    private void SetEnabled(bool on)
    {
        Enabled = on;
        _keep.Set("enabled", on ? "1" : "0");
        // Stores when the switch was last set, in Unix milliseconds, for the SwitchEvery throttle.
        _keep.Set("switchAt", _now().ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
        // Turning off drops the memory copy, so no old trail shows if the feature comes back on.
        if (!on) _last = null;
    }

    private async Task<KipAnswer?> Ask(KipRequest request)
    {
        // Only these two exception types become null; any other exception reaches the caller.
        try { return await _send(request); }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
    }

    /// <summary>What is on the phone already. No request until <see cref="ReadAsync"/>.</summary>
    public FriendsState Cached()
    {
        if (!Enabled) return FriendsState.Off;
        var a = _member();
        if (a is null) return FriendsState.Guest;
        // The memory copy is used only if it belongs to the account signed in now.
        if (_last is var (la, read, _) && la == a) return FriendsState.On(read);
        var kept = Kept(a);
        if (kept is null) return FriendsState.Unknown;        // Nothing yet. Read it
        // MinValue as the time keeps the next ReadAsync from skipping the server.
        _last = (a, kept, DateTimeOffset.MinValue);           // on the way up.
        return FriendsState.On(kept);
    }

    /// <summary>The trail. Null means no answer: keep what is on
    /// the phone and try when asked again.</summary>
    public async Task<FriendsState?> ReadAsync(int around, bool force = false)
    {
        // CheckSwitchAsync returns null only while off and with no status answer, and that case
        // gives Off.
        if (await CheckSwitchAsync() is not { } on) return Enabled ? null : FriendsState.Off;
        if (!on) return FriendsState.Off;
        var account = _member();
        if (account is null) return FriendsState.Guest;
        // If the memory copy is this account's and younger than ReadEvery, it is returned with no
        // request. Read at 10:00: asking at 10:01:30 returns memory, asking at 10:02 goes to the
        // server.
        if (!force && _last is var (la, read, at) && la == account && _now() - at < ReadEvery)
            return FriendsState.On(read);
        if (await Ask(FriendsApi.Trail(around)) is not { } answer) return null;
        // The signed-in account can change during the await, so the answer is dropped rather than
        // stored under the wrong account.
        if (_member() != account) return null;
        if (answer.Ok)
        {
            var got = FriendsWire.Read(answer.Json);
            _last = (account, got, _now());
            // The raw JSON is stored, so Kept can parse it again after a restart.
            Keep(account, answer.Json);
            return FriendsState.On(got);
        }
        var error = FriendsWire.Error(answer.Json);
        // Either signal means the server has no trail, so the switch is turned off and stored.
        if (error == "trail_unavailable" || answer.Status == 404)
        {
            SetEnabled(false);
            return FriendsState.Off;
        }
        // Any other failure returns null and leaves both caches as they were.
        return error == "account_required" ? FriendsState.Guest : null;
    }

    private async Task<bool?> CheckSwitchAsync()
    {
        // While on, there is no status check; only trail errors turn it off.
        if (Enabled) return true;
        // A stored switchAt within the last SwitchEvery keeps it off with no request. A missing,
        // unparsable or zero time skips this wait. Off for 4 minutes gives false; off for 11
        // minutes asks the server.
        if (long.TryParse(_keep.Get("switchAt"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var at) && at > 0
            && _now().ToUnixTimeMilliseconds() - at < (long)SwitchEvery.TotalMilliseconds)
            return false;
        return await RefreshSwitchAsync();
    }

    /// <summary>Reads the switch whatever the clock says, so the
    /// community switch can be checked from anywhere in the app.
    /// Null: no answer, nothing changed.</summary>
    public async Task<bool?> RefreshSwitchAsync()
    {
        if (await Ask(Community.People.PeopleApi.Status()) is not { } answer) return null;
        // A good answer takes the flag from the body, and a 404 means off; any other status means
        // unknown and changes nothing.
        bool? on = answer.Ok ? FriendsWire.TrailOn(answer.Json!) : answer.Status == 404 ? false : null;
        if (on is null) return null;
        // Also restamps switchAt, which restarts the SwitchEvery wait while off.
        SetEnabled(on == true);
        return on;
    }

    /// <summary>Sparks can only be sent right now; there is no queue.</summary>
    public async Task<(SparkSent Sent, int? Left)> SparkAsync(string id)
    {
        if (await Ask(FriendsApi.Spark(id)) is not { } answer) return (SparkSent.Failed, null);
        if (answer.Ok)
        {
            // Keeps the trail's contents but marks it stale.
            if (_last is var (la, read, _)) _last = (la, read, DateTimeOffset.MinValue);   // In the next read.
            return (SparkSent.Sent, FriendsWire.SparksLeft(answer.Json!));
        }
        var error = FriendsWire.Error(answer.Json);
        // This code switches the feature off and then maps to Failed below.
        if (error == "trail_unavailable") SetEnabled(false);
        // Only spark_limit reports a count, zero; the other results carry none.
        return error switch
        {
            "already_sparked" => (SparkSent.Already, null),
            "spark_limit" => (SparkSent.NoneLeft, 0),
            "not_friends" or "user_not_found" => (SparkSent.NotFriend, null),
            _ => (SparkSent.Failed, null)
        };
    }

    public async Task<bool> HideAsync(string id, bool hidden)
    {
        // Any failure, including no answer, returns false and leaves the cache alone.
        if (await Ask(FriendsApi.Hide(id, hidden)) is not { Ok: true }) return false;
        // Applies the hidden flag to the memory copy at once, and marks it stale so the next read
        // checks it.
        if (_last is var (a, read, _)) _last = (a, FriendsLogic.WithHidden(read, id, hidden), DateTimeOffset.MinValue);
        return true;
    }

    /// <summary>Whether walking with friends and sparks are on.</summary>
    public async Task<(bool Walking, bool Sparks)?> SettingsAsync()
    {
        if (await Ask(FriendsApi.Settings()) is not { } answer) return null;
        if (answer.Ok) return FriendsWire.Settings(answer.Json!);
        // Unlike ReadAsync, a 404 here does not switch off; only the error code does.
        if (FriendsWire.Error(answer.Json) == "trail_unavailable") SetEnabled(false);
        return null;
    }

    public async Task<(bool Walking, bool Sparks)?> SetSettingsAsync(bool? walking = null, bool? sparks = null)
    {
        // The result comes from the server's reply, not from the arguments.
        if (await Ask(FriendsApi.SetSettings(walking, sparks)) is not { Ok: true } answer) return null;
        var now = FriendsWire.Settings(answer.Json!);
        // Copies the new flags into the memory copy but keeps its read time, so no fresh read is
        // forced.
        if (_last is var (a, read, _)) _last = (a, read with { Walking = now.Walking, SparksOn = now.Sparks }, _last!.Value.At);
        return now;
    }

    /// <summary>Sparks that arrived since this account last played
    /// them. Kept per account on the phone: signing in must not play
    /// someone else's backlog.</summary>
    public async Task<IReadOnlyList<SparkGot>> SparksToPlayAsync()
    {
        // Off or signed out: an empty list, with no request.
        if (!Enabled || _member() is not { } account) return [];
        // The last played id for this account; a missing or unparsable value starts from 0.
        var after = long.TryParse(_keep.Get("sparks." + account), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        // Asks for at most 20 sparks after that id; any failure gives an empty list.
        if (await Ask(FriendsApi.Sparks(after, 20)) is not { Ok: true } answer) return [];
        return FriendsWire.Sparks(answer.Json!, after);
    }

    /// <summary>Marks sparks up to this id as played, so the same one is not shown again.</summary>
    public void SparksPlayed(long upTo)
    {
        if (_member() is not { } account) return;
        var key = "sparks." + account;
        var was = long.TryParse(_keep.Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        // The mark only moves forward, so a late call with an older id never rewinds it.
        if (upTo > was) _keep.Set(key, upTo.ToString(CultureInfo.InvariantCulture));
    }

    // --- What this account has already seen ----

    public FriendSeen Seen() => _member() is { } account ? FriendSeen.FromJson(_keep.Get("seen." + account)) : new(false, null, null, default);

    public void SaveSeen(FriendSeen seen)
    {
        // When signed out, nothing is saved.
        if (_member() is { } account) _keep.Set("seen." + account, seen.ToJson());
    }

    private void Keep(string account, System.Text.Json.Nodes.JsonNode? json)
    {
        // A null body stores nothing, so the previous copy stays.
        if (json is not null) _keep.Set("read." + account, json.ToJsonString());
    }

    private FriendsRead? Kept(string account)
    {
        try
        {
            var raw = _keep.Get("read." + account);
            // Missing or empty text, or JSON that parses to null, gives null; malformed JSON is
            // caught below and also gives null.
            return raw is { Length: > 0 } && System.Text.Json.Nodes.JsonNode.Parse(raw) is { } node ? FriendsWire.Read(node) : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
