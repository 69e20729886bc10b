/*
 * Keeps the UI's view of the local protection service current. A dispatcher timer calls
 * RefreshAsync, which asks the service for its status on a worker thread and fetches the policy
 * again only when the status names a version other than the cached one. It then sets every
 * property and raises Changed together on the UI thread. ProposeAsync sends a policy change, then
 * clears the cached policy and refreshes so the decided policy is read back. Polling begins only
 * after Start; Hurry changes the interval and Stop halts the timer.
 */
using Microsoft.UI.Dispatching;
using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;

namespace CalneTo.App.Services;

/// <summary>
/// Asks the service for its protection status every few seconds, on the UI thread's timer,
/// and reads the policy again whenever the status reports a different policy version.
/// </summary>
public sealed class ProtectionWatcher
{
    private readonly DispatcherQueue _ui;
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Guards against overlapping refreshes: a tick arriving while one is still waiting is dropped,
    /// not queued.
    /// </summary>
    private bool _asking;

    public ProtectionWatcher(DispatcherQueue ui)
    {
        _ui = ui;
        _timer = ui.CreateTimer();
        _timer.Interval = Every;
        // The task is discarded, so an exception escaping RefreshAsync is not observed by the
        // timer.
        _timer.Tick += (_, _) => _ = RefreshAsync();
    }

    public CalneTo.Core.Ipc.ProtectionStatus? Status { get; private set; }

    /// <summary>
    /// Holds reason text only when the last read carried no status; null otherwise.
    /// </summary>
    public string? Problem { get; private set; }

    /// <summary>True once a read has come back, either way.</summary>
    public bool Asked { get; private set; }

    public PolicyDocument? Policy { get; private set; }

    /// <summary>True while the last read carried a status.</summary>
    public bool Answering => Status is not null;

    // True once any read has carried a status.
    public bool AnsweredBefore { get; private set; }

    public event Action? Changed;

    // Polls every second while on, otherwise at the normal pace.
    public void Hurry(bool on) => _timer.Interval = on ? TimeSpan.FromSeconds(1) : Every;

    /// <summary>
    /// Sets the fast pace to the given seconds; turning it off restores the five-second default.
    /// </summary>
    public void Hurry(bool on, double seconds) => _timer.Interval = on ? TimeSpan.FromSeconds(seconds) : Every;

    public void Stop() => _timer.Stop();

    public void Start()
    {
        // Refreshes at once instead of waiting a full interval for the first tick.
        _ = RefreshAsync();
        _timer.Start();
    }

    public async Task RefreshAsync()
    {
        if (_asking)
        {
            return;
        }
        _asking = true;
        try
        {
            (ServiceAnswer? answer, _, string? problem) = await Task.Run(() => ServiceClient.AskAsync("status", null, TimeSpan.FromSeconds(4)));
            // Starts from the cached policy, so a failed policy read keeps the previous one.
            PolicyDocument? policy = Policy;
            ProtectionStatus? current = answer?.Status;
            // Without a status there is no version to compare, so the policy is left alone. A
            // cached version 4 with a status naming 5 triggers a read.
            if (current is not null && (policy is null || policy.Version != current.PolicyVersion))
            {
                policy = await ReadPolicyAsync() ?? policy;
            }
            // _asking is cleared in finally right after enqueueing, so this callback can still be
            // pending when the next refresh starts.
            _ui.TryEnqueue(() =>
            {
                Status = answer?.Status;
                AnsweredBefore |= Status is not null;
                Policy = policy;
                // Prefers the transport's problem text, then the service's error, then a fixed
                // fallback.
                Problem = answer?.Status is null ? problem ?? answer?.Error ?? "no answer" : null;
                Asked = true;
                Changed?.Invoke();
            });
        }
        finally
        {
            _asking = false;
        }
    }

    /// <summary>The policy as the service reads it.</summary>
    private static async Task<PolicyDocument?> ReadPolicyAsync()
    {
        (ServiceAnswer? answer, _, _) = await Task.Run(() => ServiceClient.AskAsync("policy", null, TimeSpan.FromSeconds(4)));
        // The body string is re-encoded to UTF-8 bytes for the decoder; a missing body or a failed
        // decode gives null.
        return answer?.Body is { } body && PolicyJson.TryDecode<PolicyDocument>(System.Text.Encoding.UTF8.GetBytes(body), PolicyJsonContext.Default.PolicyDocument, out PolicyDocument? document)
            ? document
            : null;
    }

    /// <summary>The id of the device the service is bound to, or null.</summary>
    public static async Task<string?> BoundDeviceAsync()
    {
        (ServiceAnswer? answer, _, _) = await Task.Run(() => ServiceClient.AskAsync("device", null, TimeSpan.FromSeconds(4)));
        // Unlike the policy read, this one also requires the answer to be Ok.
        return answer is { Ok: true, Body: { } body } &&
               PolicyJson.TryDecode<DeviceAnswer>(System.Text.Encoding.UTF8.GetBytes(body), UnlockIpcJson.Default.DeviceAnswer, out DeviceAnswer? answered)
            ? answered.Id
            : null;
    }

    /// <summary>What the service decided about a proposed change.</summary>
    public sealed record Decision(string Outcome, DateTimeOffset? Until, IReadOnlyList<string>? Fields = null)
    {
        /// <summary>Why an unlock was refused. Null unless <see cref="Outcome"/> is <c>refusedUnlock</c>.</summary>
        public UnlockRefusal? Refusal => Outcome == "refusedUnlock" ? ProposalOutcome.RefusalOf(Fields?.FirstOrDefault()) : null;
    }

    /// <summary>Proposes a new policy to the service and returns its decision, or null when it didn't answer.</summary>
    /// <param name="removing">Marks the proposal as a removal.</param>
    public async Task<Decision?> ProposeAsync(PolicyDocument next, string op, CalneTo.Core.Policy.SignedUnlock? unlock = null, string? proof = null, bool removing = false)
    {
        // The owner is stamped before encoding; with Member unset, null is passed.
        CalneTo.Core.Protect.UnlockInboxLogic.SetOwner(next, Member?.Invoke());
        // Policy?.Version goes with the proposal, and is null when no policy is cached.
        var proposal = ProposalWire.Encode(next, op, Policy?.Version, unlock, proof, AppInfo.DeviceId, removing);
        (ServiceAnswer? answer, _, _) = await Task.Run(() => ServiceClient.AskAsync("propose", proposal, TimeSpan.FromSeconds(8)));
        Decision? decision = null;
        if (answer?.Ok == true && answer.Body is { } body)
        {
            ProposalDecision? answered = ProposalWire.ReadDecision(body);
            // An Ok answer whose body can't be read becomes a rejected decision; a missing or
            // non-ok answer leaves the result null.
            decision = answered is null ? new Decision("rejected", null) : new Decision(answered.Outcome, answered.Until, answered.Fields);
        }
        // Forgets the cached policy so the refresh reads it again.
        Policy = null;
        // Runs even when the service didn't answer. If a refresh is already in flight, this
        // returns at once without a new read.
        await RefreshAsync();
        return decision;
    }

    /// <summary>Supplies the owner stamped onto a proposed policy.</summary>
    public Func<string?>? Member { get; set; }

    private static readonly TimeSpan Every = TimeSpan.FromSeconds(5);
}
