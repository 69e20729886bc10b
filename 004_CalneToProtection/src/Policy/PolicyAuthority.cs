/*
 * Keeps one policy document, its recovery copies and side files (unknown-lock marker, spent unlock
 * tokens, bound device, time anchor) in one folder, and serves every change through one locked
 * path. Load must run first: it recovers the policy from the main file, the last-good copy and the
 * lock copy, repairs them on disk, and restores the other state. Propose checks an unlock proof,
 * binds the device, verifies any signed unlock token, asks the ratchet for a decision, persists
 * the result and notifies subscribers. Static helpers read the same files without a running
 * authority, and RulesFor turns a policy into filter rules.
 */
using System.Text.Json;
using CalneTo.Core.Policy;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Policy;

/// <summary>
/// The one owner of policy.json + lock.json. In-memory document guarded by a lock.
/// <see cref="Propose"/> is the only mutation path after load:
/// lock → ratchet evaluation → atomic write → replace in-memory + notify.
/// </summary>
public sealed class PolicyAuthority
{
    /// <summary>
    /// Every file this class reads or writes sits directly in this folder.
    /// </summary>
    private readonly string _folder;
    /// <summary>
    /// Keys handed to UnlockVerifier; the constructor falls back to SigningKeys.Pinned when none
    /// are given.
    /// </summary>
    private readonly IReadOnlyList<byte[]> _unlockKeys;
    /// <summary>
    /// Guards every mutable field below; Propose takes it twice, first for the proof check and then
    /// for the decision.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();
    private PolicyDocument _policy = new();
    /// <summary>
    /// Tokens already used, passed to the verifier; a token is added only when its proposal
    /// actually changes the policy.
    /// </summary>
    private SpentUnlocks _spent = new();
    private string? _device;
    /// <summary>
    /// Boot-clock seconds of recent wrong proofs, fed to ProofPace; kept only in memory and cleared
    /// by a correct proof.
    /// </summary>
    private IReadOnlyList<double> _proofMisses = [];
    /// <summary>
    /// Boot-clock seconds at which a removal was accepted; cleared once the policy is no longer in
    /// its removed state.
    /// </summary>
    private double? _removalAcceptedAt;

    /// <summary>
    /// Stays Fresh until Load records where the policy really came from.
    /// </summary>
    public PolicyRecovery.Source LoadedFrom { get; private set; } = PolicyRecovery.Source.Fresh;

    /// <summary>Raised with a copy of the policy after an accepted or waiting change.</summary>
    public event Action<PolicyDocument>? Changed;

    private double? RemovalAcceptedAt { set => _removalAcceptedAt = value; }

    /// <summary>
    /// Marks that the loaded lock's start time is unknown. Lives in its own file; read at Load,
    /// written when the recovered policy reports an unknown lock, and settled by
    /// <see cref="SettleLockUnknown"/>.
    /// </summary>
    /// <remarks>
    /// TRUSTED means the marker's "since" date was taken from a trusted clock reading; only then
    /// does the cooldown count from it.
    /// </remarks>
    public sealed record LockUnknownMarker(
        [property: System.Text.Json.Serialization.JsonPropertyName("since")] DateTimeOffset Since,
        [property: System.Text.Json.Serialization.JsonPropertyName("trusted")] bool Trusted = false);

    /// <summary>The bound device id. Persisted (device.json) so the binding outlives a restart.</summary>
    public string? Device { get { lock (_lock) return _device; } }

    /// <summary>Whether a lock holds right now by the trusted clock.</summary>
    public bool LockHolds { get { lock (_lock) return CalneTo.Core.Policy.Ratchet.LockHolds(_policy, Clock.Now()); } }

    /// <summary>Load everything from disk.</summary>
    public void Load()
    {
        // Created before any read or write so the temporary ".new" files in Write have a place to
        // go.
        Directory.CreateDirectory(_folder);
        lock (_lock)
        {
            // Kept separately so an unreadable file is moved aside only when bytes were actually
            // there.
            var policyBytes = Read(PolicyPath);
            var loaded = PolicyRecovery.Load(policyBytes, Read(LastGoodPath), Read(LockCopyPath));
            _policy = loaded.Policy;
            LoadedFrom = loaded.Source;
            if (loaded.Unreadable && policyBytes != null)
            {
                // Keep the bad bytes for forensics; they're never parsed again.
                File.Move(PolicyPath, Path.Combine(_folder, "policy.unreadable.json"), overwrite: true);
            }
            // Fresh means none of the three sources gave a policy, so the daemon default is
            // applied here.
            if (loaded.Source == PolicyRecovery.Source.Fresh)
            {
                // Nothing on disk: the daemon's direct default is ADULT ON, SafeSearch ON.
                _policy.Blocker.Adult = true;
                _policy.Blocker.SafeSearch = true;
                _policy.UpdatedAt = DateTimeOffset.UtcNow;
            }
            // Rewrites policy, last-good copy and lock copy from the recovered document, repairing
            // whichever was damaged; an Unknown source writes nothing.
            if (loaded.Source != PolicyRecovery.Source.Unknown) Save(_policy);
            // A missing or undecodable marker file counts as no marker.
            _lockUnknown = Read(LockUnknownPath) is { } lu && PolicyJson.TryDecode(lu, AuthorityJson.Default.LockUnknownMarker, out var marker) ? marker : null;
            // A new marker is made only when recovery reports an unknown lock and none is on disk,
            // so an existing marker keeps its original date.
            if (loaded.LockUnknown && _lockUnknown is null)
            {
                // Stamped from the wall clock and untrusted; SettleLockUnknown restamps it at the
                // first trusted reading.
                _lockUnknown = new LockUnknownMarker(DateTimeOffset.UtcNow); // untrusted until a trusted clock reading
                Write(LockUnknownPath, PolicyJson.Encode(_lockUnknown, AuthorityJson.Default.LockUnknownMarker));
            }
            // A damaged spent file starts an empty set, and the device and time anchor likewise
            // fall back to none.
            _spent = Read(SpentPath) is { } sp && PolicyJson.TryDecode(sp, PolicyJsonContext.Default.SpentUnlocks, out var spent) ? spent : new SpentUnlocks();
            _device = Read(DevicePath) is { } dv && PolicyJson.TryDecode(dv, AuthorityJson.Default.StoredDevice, out var d) ? d.Id : null;
            if (Read(TimePath) is { } tb && PolicyJson.TryDecode(tb, PolicyJsonContext.Default.TimeAnchor, out var anchor))
                Clock.Restore(anchor);
        }
    }

    /// <summary>The GUI's view of policy.json via the SAME recovery ladder as the daemon —
    /// a zeroed or torn file shows the recovered document, never a bare default the user
    /// would believe is the real state. Nothing on disk reads as ADULT+SafeSearch ON,
    /// matching the daemon's own baked default.</summary>
    public static PolicyDocument ReadOnly(string folder)
    {
        // Uses the same three files and recovery as Load, but writes nothing, moves no unreadable
        // file and leaves UpdatedAt as recovered.
        var loaded = PolicyRecovery.Load(Read(Path.Combine(folder, "policy.json")), Read(Path.Combine(folder, "policy.last-good.json")), Read(Path.Combine(folder, "lock.json")));
        var policy = loaded.Policy;
        if (loaded.Source == PolicyRecovery.Source.Fresh)
        {
            policy.Blocker.Adult = true;
            policy.Blocker.SafeSearch = true;
        }
        return policy;
    }

    /// <summary>Adopt a signed server time anchor. Persists only on a real move.</summary>
    public bool AdoptTime(DateTimeOffset serverTime, string kid)
    {
        lock (_lock)
        {
            // The anchor is written only when Adopt reports a move, under the lock so it cannot
            // interleave with Propose.
            var moved = Clock.Adopt(serverTime, kid);
            if (moved && Clock.Anchor is { } anchor)
                Write(TimePath, PolicyJson.Encode(anchor, PolicyJsonContext.Default.TimeAnchor));
            return moved;
        }
    }

    /// <summary>
    /// Callers get ForClients output, never the live document.
    /// </summary>
    public PolicyDocument Policy { get { lock (_lock) return _policy.ForClients(); } }
    public TrustedClock Clock { get; }

    private readonly IBootClock _boot;

    public PolicyAuthority(string folder, IBootClock boot, TimeProvider? wallClock = null,
                           IReadOnlyList<byte[]>? unlockKeys = null)
    {
        _folder = folder;
        _boot = boot;
        _unlockKeys = unlockKeys ?? SigningKeys.Pinned;
        Clock = new TrustedClock(boot, wallClock ?? TimeProvider.System);
    }

    public TrustedNow Now() => Clock.Now();

    private string PolicyPath => Path.Combine(_folder, "policy.json");

    /// <summary>The daemon's own copy of policy.json — the recovery source when the file itself is lost.</summary>
    private string LastGoodPath => Path.Combine(_folder, "policy.last-good.json");
    private string LockCopyPath => Path.Combine(_folder, "lock.json");
    private string LockUnknownPath => Path.Combine(_folder, "lock-unknown.json");
    private string SpentPath => Path.Combine(_folder, "unlocks-spent.json");
    private string DevicePath => Path.Combine(_folder, "device.json");
    private string TimePath => Path.Combine(_folder, "time.json");
    private LockUnknownMarker? _lockUnknown;

    /// <summary>
    /// One proposal → one decision, evaluated and written while holding the lock.
    /// </summary>
    public PolicyDecision Propose(PolicyProposal request)
    {
        // The proof is checked in its own short locked scope; the main decision below takes the
        // lock again.
        bool proofAccepted = false;
        LockOpener? openerChecked = null;
        if (request.Proof is not null)
        {
            using var _ = _lock.EnterScope();
            var opener = _policy.Locks.Opener;
            // Pacing runs on boot seconds, so changing the wall clock does not clear a pause.
            var boot = _boot.SecondsSinceBoot();
            if (opener is null || !opener.CanCheck) return new("refusedUnlock", null, null, ["proof_not_needed"]);
            // While paused, the proof is not checked at all and no further miss is recorded.
            if (ProofPace.Paused(_proofMisses, boot)) return new("refusedUnlock", null, null, ["proof_too_many"]);
            if (!LockSecret.Opens(request.Proof, opener))
            {
                _proofMisses = ProofPace.Missed(_proofMisses, boot);
                return new("refusedUnlock", null, null, ["proof_wrong"]);
            }
            // The opener is remembered because the lock is released before the decision.
            proofAccepted = true; openerChecked = opener; _proofMisses = [];
        }

        PolicyDocument? acceptedForNotify = null;
        PolicyDecision result;
        lock (_lock)
        {
            // Stale only when the base version is behind and the op differs; a replay of the last
            // op falls through to the accepted reply below.
            if (request.BaseVersion is { } baseVersion && baseVersion != _policy.Version && _policy.Op != request.Op)
                return new("stale", _policy.ForClients(), null, null);

            var now = Clock.Now();
            // Settling runs before the ratchet sees the marker, and only here, so a marker lasts
            // until some proposal arrives.
            SettleLockUnknown(now);
            // Binding happens on every proposal, even a replay, and before any token check that
            // needs the device.
            _device = BindDevice(request.Device, now);
            // A repeated op returns the current policy without re-evaluation, so a retried request
            // changes nothing twice.
            if (_policy.Op == request.Op) return new PolicyDecision("accepted", _policy.ForClients());

            var scopes = UnlockScopes.None;
            UnlockToken? grant = null;
            if (proofAccepted)
            {
                // The opener may have changed since the proof was checked.
                if (_policy.Locks.Opener != openerChecked)
                    return new("refusedUnlock", null, null, ["proof_not_needed"]);
                scopes = new UnlockScopes(true);
            }
            // When a token is present its scopes replace those from a proof.
            var signed = request.Unlock;
            if (signed is not null)
            {
                // Tokens are verified against the bound device, so without one they are refused.
                if (_device is null)
                    return new("refusedUnlock", null, null, ["malformed"]);

                // The current uninstall lock travels into verification.
                try
                {
                    var uninstallLock = new UnlockLock(_policy.Locks.UninstallStartedAt, _policy.Locks.Owner);
                    // Verification also sees the spent set and the current uninstall lock; a
                    // refusal surfaces as its refusal name.
                    grant = new UnlockVerifier(_unlockKeys).Verify(signed, _device, now, _spent.All, uninstallLock);
                    scopes = grant.Scopes;
                }
                catch (UnlockRefusedException r) { return new("refusedUnlock", null, null, [r.Refusal.ToString()]); }
            }

            var decision = Ratchet.Evaluate(_policy, request.Policy, now, request.Op, scopes, _lockUnknown is not null);
            // A token is spent only when the decision changes the policy, so a rejected proposal
            // leaves it usable.
            if (grant is not null && decision.ChangesPolicy)
            {
                _spent.Spend(grant);
                // Old entries are pruned against the same trusted now used for verification before
                // the set is saved.
                _spent.Prune(now);
                Write(SpentPath, PolicyJson.Encode(_spent, PolicyJsonContext.Default.SpentUnlocks));
            }
            switch (decision)
            {
                // Accept saves the new policy and notifies; the removal stamp is set only for a
                // removal that reached the removed state.
                case RatchetDecision.Accept accept:
                    _policy = accept.Next;
                    Save(_policy);
                    acceptedForNotify = _policy;
                    if (request.Removing && Removal.IsOff(_policy))
                        RemovalAcceptedAt = _boot.SecondsSinceBoot();
                    else if (!Removal.IsOff(_policy))
                        RemovalAcceptedAt = null;
                    result = new("accepted", _policy.ForClients());
                    break;
                // Wait also saves and notifies, because wait.Next records the pending change with
                // the time it becomes due.
                case RatchetDecision.Wait wait:
                    _policy = wait.Next;
                    Save(_policy);
                    acceptedForNotify = _policy;
                    result = new("waiting", _policy.ForClients(), wait.Until,
                                 wait.Fields.Select(f => f.Key).ToList());
                    break;
                // Reject writes nothing and notifies no one; the caller gets the lock end and the
                // refused field keys.
                case RatchetDecision.Reject reject:
                    result = new("rejected", null, reject.LockedUntil,
                                 reject.Fields.Select(f => f.Key).ToList());
                    break;
                default:
                    // Any other decision type is a programming error, so it throws rather than
                    // guessing a reply.
                    throw new InvalidOperationException();
            }
        }
        // Subscribers are called after the lock is released and get a copy, so they cannot change
        // the live document.
        if (acceptedForNotify is not null)
            Changed?.Invoke(acceptedForNotify.Copy());
        return result;
    }

    /// <summary>
    /// Settle the unknown-lock marker: the first trusted clock reading marks it trusted from
    /// that date; once the cooldown has passed since then, the marker is removed.
    /// </summary>
    private void SettleLockUnknown(TrustedNow now)
    {
        var unknown = _lockUnknown;
        // Untrusted readings leave the marker as it is.
        if (unknown is null || !now.IsTrusted) return;
        if (!unknown.Trusted)
        {
            // The cooldown restarts from the first trusted date, not from the wall-clock date the
            // marker was created with.
            _lockUnknown = new LockUnknownMarker(now.Date, Trusted: true);
            Write(LockUnknownPath, PolicyJson.Encode(_lockUnknown, AuthorityJson.Default.LockUnknownMarker));
            return;
        }
        // With a trusted Since of T, the first proposal at or after T plus Ratchet.Cooldown
        // deletes the marker file.
        if (now.Date >= unknown.Since + Ratchet.Cooldown)
        {
            _lockUnknown = null;
            File.Delete(LockUnknownPath);
        }
    }

    /// <summary>
    /// Daemon-owned removal gate, read from the in-memory policy against the trusted clock.
    /// </summary>
    public RemovalGate RemovalGate()
    {
        // The gate is read under the lock so it sees a complete policy.
        using var _ = _lock.EnterScope();
        return CalneTo.Core.Policy.RemovalGate.Read(_policy, serviceInstalled: true, Clock.Now());
    }

    /// <summary>
    /// Propose the removal document through the SAME ratchet path as ordinary policy writes.
    /// </summary>
    public PolicyDecision ProposeRemoval(string op,
                                         CalneTo.Core.Policy.SignedUnlock? unlock = null,
                                         string? proof = null,
                                         string? device = null)
    {
        PolicyDocument removal;
        // The removal document is built under the lock, then Propose re-takes it and re-evaluates,
        // so the ratchet still decides.
        lock (_lock) removal = Removal.Proposal(_policy);
        return Propose(new PolicyProposal(removal, op, Proof: proof,
                                          Unlock: unlock, Device: device, Removing: true));
    }

    /// <summary>Removal gate read from disk without a running authority; an unknown-lock marker
    /// turns a not-removing gate into an unknown-clock gate.</summary>
    public static RemovalGate OfflineRemovalGate(string folder, IBootClock boot)
    {
        var policy = ReadOnly(folder);
        var clock = OfflineClock(folder, boot);
        // Only the marker file's presence matters here; its content is not read.
        var unknown = File.Exists(Path.Combine(folder, "lock-unknown.json"));
        var gate = CalneTo.Core.Policy.RemovalGate.Read(policy, serviceInstalled: true, clock.Now());
        // An unknown-lock marker overrides only a not-removing gate; any other gate kind is
        // returned unchanged.
        return gate.Kind == RemovalGateKind.Open && unknown
            ? new RemovalGate(RemovalGateKind.CheckingTime, null)
            : gate;
    }

    public static TrustedClock OfflineClock(string folder, IBootClock boot)
    {
        // Without a decodable time.json the clock has no restored anchor.
        var clock = new TrustedClock(boot, TimeProvider.System);
        if (Read(Path.Combine(folder, "time.json")) is { } bytes &&
            PolicyJson.TryDecode<TimeAnchor>(bytes, PolicyJsonContext.Default.TimeAnchor, out var anchor))
            clock.Restore(anchor);
        return clock;
    }
    /// <summary>
    /// Bind the device through <see cref="UnlockDevice.Bound"/>; a newly bound id is persisted.
    /// </summary>
    private string? BindDevice(string? asked, TrustedNow now)
    {
        // Whether a lock holds right now is passed to Bound along with the current and asked ids.
        var next = UnlockDevice.Bound(_device, asked, CalneTo.Core.Policy.Ratchet.LockHolds(_policy, now));
        // Only a new non-null id is written, so a null result clears the id in memory but leaves
        // device.json as it was.
        if (next is not null && next != _device)
            Write(DevicePath, PolicyJson.Encode(new StoredDevice(next), AuthorityJson.Default.StoredDevice));
        return next;
    }

    /// <summary>Filter rules for a policy: closed minutes merged per host, and the tightest
    /// limit per host for limited sites.</summary>
    public static FilterRules RulesFor(PolicyDocument policy, RuleBundle bundle)
    {
        // For example, two rules for one host closing minutes 60 and 61 and minute 62 end up with
        // all of them under that host.
        var closedMinutes = new Dictionary<string, IReadOnlySet<int>>();
        var limitedMinutes = new Dictionary<string, int>();
        foreach (var rule in policy.Sites)
        {
            if (rule.ClosedMinutes is { } closed)
            {
                closedMinutes[rule.Host] = closedMinutes.TryGetValue(rule.Host, out var existing)
                    ? [.. existing, .. closed]
                    : closed;
            }
            // Limited rules keep the smallest limit per host: limits 30 and 20 give 20, and a
            // missing limit counts as 0.
            if (rule.Kind == RuleKind.Limit)
                limitedMinutes[rule.Host] = Math.Min(
                    limitedMinutes.GetValueOrDefault(rule.Host, int.MaxValue),
                    rule.LimitMinutes ?? 0);
        }
        return new FilterRules(bundle, policy.Blocker.Adult, policy.Blocker.SafeSearch,
                               policy.Blocker.YouTubeStrict, policy.Lists.Sites,
                               policy.Lists.Allow, policy.Video.Tiktok, closedMinutes,
                               limitedMinutes);
    }

    /// <summary>
    /// Policy and last-good copy get the same encoded bytes; the lock copy goes last.
    /// </summary>
    private void Save(PolicyDocument policy)
    {
        var bytes = PolicyJson.Encode(policy);
        Write(PolicyPath, bytes);
        // Byte-for-byte copy kept as the last-good recovery source.
        Write(LastGoodPath, bytes);
        Write(LockCopyPath, PolicyJson.Encode(new LockCopy(policy), PolicyJsonContext.Default.LockCopy));
    }

    private static byte[]? Read(string path)
    {
        // A missing or unreadable file reads as null, which recovery and Load treat as absent.
        try { return File.Exists(path) ? File.ReadAllBytes(path) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static void Write(string path, byte[] data)
    {
        // Data goes to a ".new" file first and is then moved over the target, so the target is
        // replaced only by a fully written file.
        var temporary = path + ".new";
        File.WriteAllBytes(temporary, data);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>The bound device id as persisted in device.json.</summary>
    public sealed record StoredDevice([property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id);
}
