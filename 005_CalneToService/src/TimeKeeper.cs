/*
 * Keeps the policy authority's clock trusted. RunAsync asks the time source for a signed time
 * whenever the TimeAsking latch says an ask is due, with a fresh nonce on every ask. A signed
 * answer is verified against the pinned keys, the nonce and the round trip before the authority
 * adopts it; anything else is counted as a failed ask, retried further out each time. A network
 * change reports connectivity to the latch, which asks at once when the network comes back.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;
using CalneTo.Core.Policy;
using CalneTo.Protection.Policy;

namespace CalneTo.Service;

/// <summary>
/// Fetches the signed server time and hands each verified one to <see cref="PolicyAuthority.AdoptTime"/>.
/// </summary>
internal sealed class TimeKeeper(PolicyAuthority authority, IBootClock boot, HttpClient http, ILogger logger)
{
    /// <summary>The longest wait between looks at the latch.</summary>
    private static readonly TimeSpan LookEvery = TimeSpan.FromSeconds(5);

    private readonly TimeAsking _asking = new(boot.SecondsSinceBoot());
    private readonly TimeVerifier _verifier = new(SigningKeys.Pinned);
    private readonly SemaphoreSlim _wake = new(0, 1);

    /// <summary>What the last ask came to; "not asked yet" before any.</summary>
    public string LastOutcome { get; private set; } = "not asked yet";

    /// <summary>Asks whenever the latch says so, until stopped.</summary>
    public async Task RunAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            double now = boot.SecondsSinceBoot();
            bool ask;
            lock (_asking) ask = _asking.ShouldAsk(now);
            if (ask)
            {
                bool answered = await AskOnceAsync(stopping).ConfigureAwait(false);
                double after = boot.SecondsSinceBoot();
                lock (_asking)
                {
                    if (answered) _asking.Answered(after);
                    else _asking.Failed(after);
                }
            }
            try
            {
                await _wake.WaitAsync(LookEvery, stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Tells the latch whether the network is up, and looks again at once.</summary>
    public void NetworkChanged()
    {
        lock (_asking) _asking.Network(NetworkInterface.GetIsNetworkAvailable(), boot.SecondsSinceBoot());
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>One ask: true only when a verified time was adopted or found not to move the clock.</summary>
    private async Task<bool> AskOnceAsync(CancellationToken stopping)
    {
        string nonce = TimeAnswer.Nonce();
        var uri = new UriBuilder(ServiceSettings.TimeUrl) { Query = "nonce=" + nonce }.Uri;
        int? status = null;
        byte[]? body = null;
        bool failed = false;
        var took = Stopwatch.StartNew();
        try
        {
            using var answer = await http.GetAsync(uri, stopping).ConfigureAwait(false);
            status = (int)answer.StatusCode;
            body = await answer.Content.ReadAsByteArrayAsync(stopping).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !stopping.IsCancellationRequested)
        {
            failed = true;
        }
        took.Stop();
        TimeReading reading = TimeAnswer.Read(status, body, failed);
        if (reading.Envelope is not { } envelope)
        {
            Say("no time: " + reading.Problem);
            return false;
        }
        try
        {
            DateTimeOffset time = _verifier.Verify(envelope, nonce, took.Elapsed);
            bool moved = authority.AdoptTime(time, envelope.Kid ?? "");
            Say(moved ? "trusted" : "trusted, clock already ahead");
            return true;
        }
        catch (TimeRefusedException e)
        {
            Say("refused: " + e.Refusal);
            return false;
        }
    }

    /// <summary>Records the outcome, logging it only when it differs from the last.</summary>
    private void Say(string outcome)
    {
        if (outcome != LastOutcome)
            logger.LogInformation("Trusted time: {Outcome}.", outcome);
        LastOutcome = outcome;
    }
}
