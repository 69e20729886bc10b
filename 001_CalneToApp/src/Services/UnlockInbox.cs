/*
 * Polls the account's server for waiting unlocks on a background loop, but runs every pull on the
 * UI thread through OnUiAsync, so the shared fields are only touched from that thread. Each pull
 * first picks a route: this PC's own API, or the bound device's API while a lock is held. It then
 * fetches the pending list and, once per member, registers the device and asks again when the
 * server's verdict calls for it. Next it proposes each new unlock to the ProtectionWatcher until
 * one is removed. Emergency codes go to the server and, when used, force an immediate pull.
 * _settled and _codeOps keep per-member results and are cleared when the account is left with no
 * signed-in member.
 */
using System.Threading;
using Microsoft.UI.Dispatching;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;

namespace CalneTo.App.Services;

/// <summary>
/// Asks the account's unlock inbox for what is waiting, registers this PC first when the server
/// asks for it, and proposes every unlock it finds to the protection watcher.
/// </summary>
public sealed class UnlockInbox
{
    private readonly Account _account;
    private readonly ProtectionWatcher _watcher;
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Time of the last pull that got past the pacing check; it is set before the request goes out,
    /// so a failing pull still counts toward the pacing.
    /// </summary>
    private DateTimeOffset? _lastPull;
    /// <summary>Set once the server asked for this PC to be registered, so the next refusal is
    /// judged as coming from a registered device.</summary>
    private bool _registered;
    /// <summary>True while a pull is running, so a second caller can't start another one.</summary>
    private bool _pulling;
    /// <summary>
    /// Token source of the running polling loop; Start replaces it and Stop cancels it.
    /// </summary>
    private CancellationTokenSource _loop;

    /// <summary>Whether the server answered the last pull with a readable list of unlocks.</summary>
    public bool ServerSigns { get; private set; }

    /// <summary>
    /// Fires on the UI thread after a pull or proposal changed what the window shows.
    /// </summary>
    public event Action Changed;

    public UnlockInbox(Account account, ProtectionWatcher watcher, DispatcherQueue ui)
    {
        _account = account;
        _watcher = watcher;
        _ui = ui;
        // Clears per-member state only when the change leaves no signed-in member, so a later
        // member doesn't inherit settled nonces, code attempt ids or the registration flag.
        _account.Changed += () =>
        {
            if (Member is not null)
                return;
            _registered = false;
            _settled.Clear();
            _codeOps.Clear();
            SetSigns(false);
        };
    }

    /// <summary>
    /// Id of the signed-in, non-guest user, or null; while it is null the loop skips the server and
    /// emergency codes are answered SessionEnded.
    /// </summary>
    private string Member
    {
        get
        {
            var user = _account.User;
            return user is null || user.IsGuest || !_account.SignedIn ? null : user.Id;
        }
    }

    public void Start()
    {
        // Cancels any earlier loop first, so calling Start twice never leaves two loops pulling.
        _loop?.Cancel();
        _loop = new CancellationTokenSource();
        var stop = _loop.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelling during any delay throws OperationCanceledException, which the empty
                // catch below swallows to end the loop quietly.
                await Task.Delay(UnlockInboxLogic.FirstPull, stop);
                while (!stop.IsCancellationRequested)
                {
                    // With no member the loop makes no request and waits the delay Next gives for
                    // None; otherwise the pull runs on the UI thread, sharing _pulling and
                    // _lastPull with pulls the window starts.
                    var result = Member is null && !DemoOn
                        ? UnlockPullResult.None : await OnUiAsync(() => PullAsync());
                    await Task.Delay(UnlockInboxLogic.Next(result), stop);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, stop);
    }

    public void Stop() => _loop?.Cancel();

    /// <summary>
    /// Asks for what's waiting unless a pull is running or the last one is too recent — except when
    /// <paramref name="force"/> is set.
    /// </summary>
    public async Task<UnlockPullResult> PullAsync(bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // A skipped pull answers None, as an empty one does;
        // Due compares _lastPull with now unless force is set.
        if (_pulling || !UnlockInboxLogic.Due(_lastPull, now, force))
            return UnlockPullResult.None;
        if (!DemoOn && (Member is null || Held))
            return UnlockPullResult.None;
        // Set before the first await on the UI thread, so a second caller sees it and backs off;
        // the finally clears it even when the request throws.
        _pulling = true;
        try
        {
            _lastPull = now;
            return await PullOnceAsync(now);
        }
        finally
        {
            _pulling = false;
        }
    }

    private async Task<UnlockPullResult> PullOnceAsync(DateTimeOffset now)
    {
        var policy = _watcher.Policy;
        // Whether a lock is running now decides both the pending path and, through LinkAsync,
        // which device the request is made for.
        var lockHeld = policy?.Locks.IsLocked(now) == true;
        var route = await LinkAsync(lockHeld);
        var (status, failure, body) = await route.PendingAsync(lockHeld);
        // _registered is passed so Judge can tell whether registration was already tried; verdicts
        // not handled below, such as Signs, fall through to reading the body.
        switch (UnlocksApi.Judge(status, failure, _registered))
        {
            case UnlockPullVerdict.Register:
                // Set before the attempt, so even a failed registration isn't tried again for this
                // member; only the account handler resets it.
                _registered = true;
                if (await route.RegisterAsync(UnlockInboxLogic.ProtectionWord(policy, now)))
                {
                    (status, failure, body) = await route.PendingAsync(lockHeld);
                    // The retried request is judged as coming from a registered device; anything
                    // but Signs ends the pull as None, and DoesNotSign also clears ServerSigns.
                    var again = UnlocksApi.Judge(status, failure, true);
                    if (again != UnlockPullVerdict.Signs)
                    {
                        if (again == UnlockPullVerdict.DoesNotSign)
                            SetSigns(false);
                        return UnlockPullResult.None;
                    }
                }
                else
                {
                    SetSigns(false);
                    return UnlockPullResult.None;
                }
                break;
            case UnlockPullVerdict.DoesNotSign:
                SetSigns(false);
                return UnlockPullResult.None;
            case UnlockPullVerdict.Unknown:
                return UnlockPullResult.None;
        }
        // A null list leaves ServerSigns as it was and ends the pull as None.
        var unlocks = UnlocksApi.ReadPending(body);
        if (unlocks is null)
            return UnlockPullResult.None;
        SetSigns(true);
        // Starts as None and is folded with each proposal's kind, so the loop's next delay
        // follows what happened; an Opened unlock returns at once and leaves the rest of the list
        // for later.
        var result = UnlockPullResult.None;
        foreach (var signed in unlocks)
        {
            var token = UnlockInboxLogic.Peek(signed);
            // Skips tokens that can't be read, tokens Proposable rejects, and nonces already
            // refused with a final answer.
            if (token is null || !UnlockInboxLogic.Proposable(token) || _settled.Contains(token.Nonce))
                continue;
            var here = _watcher.Policy;
            // A policy with nothing for Opening to unlock makes proposing pointless; with no
            // policy at all the attempt loop below breaks and the proposal stays null.
            if (here is not null && UnlockInboxLogic.Opening(here) is null)
                continue;
            ProtectionWatcher.Decision proposal = null;
            // At most two attempts: the second runs only when the first came back stale.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var copy = _watcher.Policy?.Copy();
                if (copy is null)
                    break;
                // WHY: each attempt is judged from a fresh copy; a "stale" answer means the policy
                // changed while proposing, so it is tried once more.
                if (UnlockInboxLogic.Opening(copy) is not { } unlocking)
                    break;
                // Every attempt gets its own random id, so a retry is a separate proposal.
                proposal = await _watcher.ProposeAsync(unlocking, $"unlock-{Guid.NewGuid():N}",
                    signed);
                if (proposal?.Outcome != "stale")
                    break;
            }
            // A null proposal, when there was no policy or no opening, passes nulls to Kind.
            var kind = UnlockInboxLogic.Kind(proposal?.Outcome, proposal?.Refusal);
            result = UnlockInboxLogic.Fold(result, kind);
            switch (kind)
            {
                case ProposalDecisionKind.Opened:
                    // Reason narrows the token's reason to a few known words, so any other value
                    // is logged as "other".
                    Log($"unlock used: {Reason(token.Reason)}");
                    Changed?.Invoke();
                    return UnlockPullResult.Opened;
                case ProposalDecisionKind.RefusedForGood:
                    // Only refusals that Settled calls final record the nonce; other refusals let
                    // the same unlock be proposed again on a later pull.
                    if (proposal?.Refusal is { } refusal && UnlockInboxLogic.Settled(refusal))
                    {
                        _settled.Add(token.Nonce);
                        Log($"unlock not used: {refusal}");
                    }
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Asks the server whether an emergency code is right.
    /// </summary>
    public async Task<EmergencyAnswer> SendCodeAsync(string typed)
    {
        // Clean can return null for unusable text, which is answered Wrong like a short code,
        // without any request.
        var code = EmergencyCodeText.Clean(typed);
        if (code is null || code.Length < 6)
            // WHY: don't ask a server about a code that is too short to be right.
            return new EmergencyAnswer(EmergencyAnswerKind.Wrong);
        // WHY: the same code keeps the same attempt id, so a repeated tap isn't counted as a new attempt.
        if (!_codeOps.TryGetValue(code, out var op))
            _codeOps[code] = op = Guid.NewGuid();
        var judged = await JudgeAsync(code, op);
        UnlockPullResult? pulled = null;
        // A used code forces a pull that skips the pacing check to fetch what it may have
        // unlocked; that pull's result feeds into the answer.
        if (judged.Kind == EmergencyCodeAnswerKind.Opened)
            pulled = await PullAsync(force: true);
        var answer = EmergencyAnswer.After(judged, pulled, DateTimeOffset.UtcNow);
        // Opened and Wrong drop the attempt id, so typing the same code later starts a new attempt;
        // other kinds keep it.
        if (answer.Kind is EmergencyAnswerKind.Opened or EmergencyAnswerKind.Wrong)
            _codeOps.Remove(code);
        return answer;
    }

    /// <summary>
    /// Nonces the server has refused a proposal for with a final answer; asking again wouldn't change it.
    /// </summary>
    private readonly HashSet<string> _settled = new(StringComparer.Ordinal);

    /// <summary>
    /// The codes this process has already asked about and the attempt id sent with them.
    /// </summary>
    private readonly Dictionary<string, Guid> _codeOps = new(StringComparer.Ordinal);

    private async Task<EmergencyCodeAnswer> JudgeAsync(string code, Guid op)
    {
        if (Held)
            return EmergencyCodeAnswer.NoAnswer;
        if (Member is null)
            return EmergencyCodeAnswer.SessionEnded;
        try
        {
            var route = await LinkAsync(_watcher.Policy?.Locks.IsLocked(DateTimeOffset.UtcNow) == true);
            // Asks for the member's own code before validating; a null from either call is
            // answered SessionEnded, and a non-OK status is mapped by FromStatus.
            var mine = await _account.CallAsync((api, token) => route.Api(api)
                .GetAsync("emergency-code/mine", token));
            if (mine is null)
                return EmergencyCodeAnswer.SessionEnded;
            var result = await _account.CallAsync((api, token) => route.Api(api)
                .PostAsync("emergency-code/validate",
                    EmergencyCodeApi.Body(code, op), token));
            if (result is null)
                return EmergencyCodeAnswer.SessionEnded;
            if (!result.Ok)
                return EmergencyCodeAnswer.FromStatus((int)result.Status);
            return EmergencyCodeApi.Judged(result.Json, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts become NoAnswer, not Wrong.
            return EmergencyCodeAnswer.NoAnswer;
        }
    }

    /// <summary>
    /// Picks the device a request is sent for: this PC's own id, or, while a lock is held, the device
    /// the protection is bound to.
    /// </summary>
    private async Task<Link> LinkAsync(bool lockHeld)
    {
        // Starts from this PC's id; the bound device is looked up only while a lock is held, and
        // DeviceForRoutes chooses between the two.
        var device = AppInfo.DeviceId;
        if (lockHeld && !DemoOn)
        {
            var bound = await ProtectionWatcher.BoundDeviceAsync();
            device = UnlockInboxLogic.DeviceForRoutes(device, bound, lockHeld);
        }
        // A null API here makes Api fall back to the account's own; a separate CalneToApi is built
        // only for another device.
        return new Link(this, device == AppInfo.DeviceId ? null : new CalneToApi(device), device);
    }

    public static bool Live => !Held;

    /// <summary>
    /// Whether asking the server has to hold back.
    /// </summary>
    private static bool Held => false;

    private bool DemoOn => false;

    /// <summary>
    /// Where one request goes: the API for <paramref name="device"/> when it is not this PC's own id,
    /// otherwise the account's own API.
    /// </summary>
    private sealed class Link
    {
        private readonly UnlockInbox _inbox;
        private readonly CalneToApi _other;
        public Link(UnlockInbox inbox, CalneToApi other, string device)
        {
            _inbox = inbox;
            _other = other;
            Device = device;
        }

        public string Device { get; }

        /// <summary>
        /// CallAsync supplies the account's API, used whenever no other device is set.
        /// </summary>
        public CalneToApi Api(CalneToApi account) => _other ?? account;

        public async Task<(int? status, string failure, System.Text.Json.Nodes.JsonNode body)> PendingAsync(
            bool lockHeld)
        {
            try
            {
                var result = await _inbox._account.CallAsync((api, token) =>
                    Api(api).GetAsync(UnlocksApi.PendingPath(lockHeld), token));
                // A null result or a network failure yields all nulls, which Judge receives as
                // having no status.
                return result is null ? (null, null, null) : ((int)result.Status, result.Error, result.Json);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return (null, null, null);
            }
        }

        /// <summary>
        /// Registers the device with the account, sending its protection word.
        /// </summary>
        public async Task<bool> RegisterAsync(string protection)
        {
            try
            {
                var result = await _inbox._account.CallAsync((api, token) =>
                    Api(api).PostAsync("users/me/device",
                        UnlocksApi.Registration(Api(api).DeviceInfo(), protection), token));
                Log(result?.Ok == true
                    ? "this PC wasn't on the account's devices: registered"
                    : "registering this PC failed");
                // Only an OK answer counts as registered; a null result counts as failure.
                return result?.Ok == true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return false;
            }
        }
    }

    private static string Reason(string reason)
        => reason is "emergency_code" or "partner" or "lock_end" or "plan_ended" ? reason : "other";

    private static void Log(string line)
    {
    }

    private Task<T> OnUiAsync<T>(Func<Task<T>> work)
    {
        // The work runs on the UI thread, and its result or exception completes the returned task.
        var done = new TaskCompletionSource<T>();
        if (!_ui.TryEnqueue(async () =>
            {
                try
                {
                    done.SetResult(await work());
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }))
            // Cancel rather than wait forever when the UI queue won't take the work.
            done.SetCanceled();
        return done.Task;
    }

    /// <summary>
    /// Updates the signs flag and tells the window on the UI thread when it changed.
    /// </summary>
    private void SetSigns(bool signs)
    {
        // Changed fires only on a real change, queued onto the UI thread as the event promises.
        if (ServerSigns == signs)
            return;
        ServerSigns = signs;
        _ui.TryEnqueue(() => Changed?.Invoke());
    }
}
