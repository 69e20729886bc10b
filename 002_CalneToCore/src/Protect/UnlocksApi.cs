/*
 * Turns the server's unlock answers into decisions and does no I/O of its own. UnlocksApi holds
 * the wire paths, reads the signed cards out of a pending answer, judges each status as sign,
 * register or not, and builds the registration record. UnlockInboxLogic spaces the pulls, peeks at
 * a card's payload, tests for lock_open cards, maps each outcome to a decision kind and folds a
 * round's decisions into one result. That result picks the wait before the next pull. Opening and
 * SetOwner produce the next policy once a card opens the lock.
 */
using System.Text.Json.Nodes;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>
/// The unlock endpoints as they look on the wire, and what each answer leads to.
/// </summary>
public static class UnlocksApi
{
    /// <summary>The version a card and its answers are written in.</summary>
    public const string Accepts = "unlock/v1";

    /// <summary>Where this machine says who it is.</summary>
    public const string RegisterPath = "users/me/device";

    /// <summary>Where the cards for this machine are waiting. With the Uninstall lock held,
    /// the request says so with <c>lock=held</c>.</summary>
    public static string PendingPath(bool lockHeld) =>
        lockHeld ? "users/me/device/unlocks?lock=held" : "users/me/device/unlocks";

    /// <summary>The cards waiting, in the order the server sent them; <c>null</c> when the
    /// answer carries no list.</summary>
    public static IReadOnlyList<SignedUnlock>? ReadPending(JsonNode? json)
    {
        // A missing data or unlocks key, or one that is not an array, returns null, while an array
        // with no usable cards returns an empty list, so callers can tell no answer apart from no
        // cards.
        if (json?["data"]?["unlocks"] is not JsonArray items) return null;
        var signed = new List<SignedUnlock>();
        foreach (var entry in items)
        {
            if (entry is not JsonObject card) continue;
            var payload = Text(card["payload"]);
            var sig = Text(card["sig"]);
            // A card needs both payload and sig as non-empty strings, or it is dropped silently;
            // kid is optional and becomes null when it is absent, empty or not a string.
            if (payload is null || sig is null) continue;
            signed.Add(new SignedUnlock(payload, sig, Text(card["kid"])));
        }
        return signed;
    }

    /// <summary>What an answer from the device endpoints means for where to try next.
    /// <list type="bullet">
    /// <item><description>A 2xx answer means the server signs.</description></item>
    /// <item><description>The first device_not_eligible means registering first; a second
    /// one in the same run does not.</description></item>
    /// <item><description>403, 404 and 503 mean the server does not sign.</description></item>
    /// </list></summary>
    public static UnlockPullVerdict Judge(int? status, string? error, bool registeredThisRun)
    {
        if (status is >= 200 and < 300) return UnlockPullVerdict.Signs;
        // registeredThisRun is what stops a loop: a second device_not_eligible in one run fails
        // this test and falls to the next line, which reads it as DoesNotSign.
        if (status == 403 && error == "device_not_eligible" && !registeredThisRun) return UnlockPullVerdict.Register;
        if (status is 403 or 404 or 503) return UnlockPullVerdict.DoesNotSign;
        // Everything else is Unknown rather than a no: a null status (no answer), 401, 429, or any
        // 5xx other than 503.
        return UnlockPullVerdict.Unknown;
    }

    /// <summary>This machine’s own record, with its client device id also given as
    /// <c>androidId</c> where that is missing, and the protection word.</summary>
    public static JsonObject Registration(JsonObject device, string protection)
    {
        // Works on a deep clone, so the caller's device object gets no androidId or protection
        // keys.
        var record = (JsonObject)device.DeepClone();
        // The value is copied only when clientDeviceId is a JsonValue and androidId is absent or
        // JSON null, and an androidId already present is left as it is. The value is cloned again
        // because a JsonNode can have only one parent.
        if (record["clientDeviceId"] is JsonValue clientId && record["androidId"] is null)
            record["androidId"] = clientId.DeepClone();
        // The protection key is always overwritten, so any protection value already in the device
        // object never reaches the returned record.
        record["protection"] = protection;
        return record;
    }

    /// <summary>
    /// A non-string value such as a number fails TryGetValue and reads as null, the same as a
    /// missing or empty one.
    /// </summary>
    static string? Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrEmpty(s) ? s : null;
}

/// <summary>
/// The pure parts of carrying an unlock: when the pull comes round, which cards are ours to
/// hold onto, what one names before its signature is checked, and what a decision leaves
/// the lock as.
/// </summary>
public static class UnlockInboxLogic
{
    /// <summary>How soon after the service starts there is one.</summary>
    public static readonly TimeSpan FirstPull = TimeSpan.FromSeconds(30);

    /// <summary>The rest of the day, between pulls.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(1);

    /// <summary>How soon a card that is not due yet is asked about again.</summary>
    public static readonly TimeSpan AfterWait = TimeSpan.FromMinutes(2);

    /// <summary>The shortest gap between two pulls that are not forced.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromMinutes(1);

    /// <summary>Whether a pull may go now.</summary>
    /// <param name="last">The pull before this one, or nothing.</param>
    public static bool Due(DateTimeOffset? last, DateTimeOffset now, bool force)
    {
        // Only an unforced pull less than MinGap after the last one, and not before it, is held
        // back. With last at 10:00:00, a now of 10:00:40 is refused and 10:01:00 passes, since
        // that gap equals MinGap; a now earlier than last, as after a clock change, also passes.
        if (!force && last is { } t && now - t < MinGap && now >= t) return false;
        return true;
    }

    /// <summary>When to pull next, from how this one went.</summary>
    public static TimeSpan Next(UnlockPullResult result) =>
        result == UnlockPullResult.WaitsForTime ? AfterWait : Every;

    /// <summary>What a card says, before its signature is checked; <c>null</c> when the
    /// payload cannot be read.</summary>
    public static UnlockToken? Peek(SignedUnlock signed)
    {
        byte[] bytes;
        // A payload that is not valid Base64 yields null instead of throwing, and so does one
        // whose bytes PolicyJson.TryDecode cannot read as an UnlockToken.
        try { bytes = Convert.FromBase64String(signed.Payload); }
        catch (FormatException) { return null; }
        return PolicyJson.TryDecode<UnlockToken>(bytes, PolicyJsonContext.Default.UnlockToken, out var t)
            ? t : null;
    }

    /// <summary>Whether a card is one that opens the lock.</summary>
    public static bool Proposable(UnlockToken token) => token.Scope == "lock_open";

    /// <summary>The lock with its open date and start cleared; <c>null</c> when there is no
    /// open date to remove.</summary>
    public static PolicyDocument? Opening(PolicyDocument current)
    {
        // Null means there is nothing to open, so callers can skip writing a policy; otherwise the
        // date and the start are cleared together on the copy.
        if (current.Locks.UninstallUntil is null) return null;
        var next = current.Copy();
        next.Locks.UninstallUntil = null;
        next.Locks.UninstallStartedAt = null;
        return next;
    }

    /// <summary>What the cloud’s answer means for whether to ask again.</summary>
    public static bool Settled(UnlockRefusal refusal) =>
        // NotYet is the only one that means "it is not time yet". Everything else will not
        // turn out differently on the next ask.
        refusal != UnlockRefusal.NotYet;

    /// <summary>Folds one decision into a round’s result so far.</summary>
    public static UnlockPullResult Fold(UnlockPullResult soFar, ProposalDecisionKind decision) => decision switch
    {
        ProposalDecisionKind.Opened => UnlockPullResult.Opened,
        ProposalDecisionKind.NotYet => UnlockPullResult.WaitsForTime,
        ProposalDecisionKind.RefusedForGood => soFar,
        _ => soFar == UnlockPullResult.WaitsForTime ? soFar : UnlockPullResult.None,
    };

    /// <summary>What one decision reads as: a lock that opens, a thing to ask again, a thing
    /// to leave behind, or <see cref="ProposalDecisionKind.NotTaken"/> for anything else.</summary>
    public static ProposalDecisionKind Kind(string outcome, UnlockRefusal? refusal) => outcome switch
    {
        "accepted" or "waiting" => ProposalDecisionKind.Opened,
        // Not time yet: the card is still good and is asked about again.
        "refusedUnlock" when refusal == UnlockRefusal.NotYet => ProposalDecisionKind.NotYet,
        "refusedUnlock" => ProposalDecisionKind.RefusedForGood,
        _ => ProposalDecisionKind.NotTaken,
    };

    /// <summary>The protection word this device reports, off the copy it holds: <c>strict</c>
    /// while the adult blocker is on and the lock holds, <c>on</c> for the adult blocker
    /// alone, <c>off</c> otherwise.</summary>
    public static string ProtectionWord(PolicyDocument? policy, DateTimeOffset now) =>
        policy?.Blocker is { Adult: true } ? policy.Locks.IsLocked(now) ? "strict" : "on" : "off";

    /// <summary>The device the routes ask for: the bound one while the lock holds and one is
    /// known, otherwise the app’s own.</summary>
    public static string DeviceForRoutes(string app, string bound, bool lockHolds) =>
        lockHolds && !string.IsNullOrEmpty(bound) ? bound : app;

    /// <summary>Stamps who owns the lock, from the card. No-op when there is no lock, it
    /// already has an owner, or no member was given.</summary>
    public static void SetOwner(PolicyDocument next, string? member)
    {
        // An owner once set is never replaced here, so the first card with a member names the
        // owner; a policy that Opening has cleared has UninstallUntil null and gets no owner.
        if (next.Locks.UninstallUntil is not null && next.Locks.Owner is null && !string.IsNullOrEmpty(member))
            next.Locks.Owner = member;
    }
}
