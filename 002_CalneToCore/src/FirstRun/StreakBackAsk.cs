/*
 * Restores a streak on first run in two waits, each capped at Deadline and stopped early by the
 * token. When nothing is known locally, it first polls sync.Start every Look until the service has
 * a start. It then calls LocalChanged and polls Pending, starting a sync round that is not awaited
 * at most once every NudgeEvery. Whatever Pending and Start hold when the loop stops goes to
 * StreakBack.Decide.
 */
namespace CalneTo.Core.FirstRun;

/// <summary>
/// The bracket around <see cref="StreakBack.Decide"/>: ask the service for its local history, let it try to
/// reach its peers (<i>kick the sync</i>), then ask again until it answers or the wait runs out.
/// </summary>
public static class StreakBackAsk
{
    /// <summary>How long the bracket waits for a peer to check in before deciding.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);

    /// <summary>How often the bracket asks for <i>another</i> sync round while it keeps failing.</summary>
    public static readonly TimeSpan NudgeEvery = TimeSpan.FromMilliseconds(1500);

    /// <summary>How long to wait between looks at the service's answer.</summary>
    public static readonly TimeSpan Look = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Decides whether to lift the streak back, waiting - capped and cancellable - until the peers have
    /// been consulted.
    /// </summary>
    /// <param name="sync">The service the user asked, and the one that holds its answer.</param>
    /// <param name="local">
    /// What this machine already knows of the streak (<b>null</b> if nothing). When it is <b>null</b>, the
    /// service's own start is waited for and weighed against the moment of asking instead.
    /// </param>
    public static async Task<StreakBack> AskAsync(
        IStreakBackSync sync,
        DateTimeOffset? local,
        CancellationToken cancel = default,
        Func<DateTimeOffset>? now = null,
        Func<TimeSpan, CancellationToken, Task>? wait = null)
    {
        // The defaults are real UTC time and Task.Delay; passing both lets the loops run without
        // real waiting.
        now ??= () => DateTimeOffset.UtcNow;
        wait ??= Task.Delay;

        if (local is null)
        {
            // Nothing known yet: block until an answer shows up rather than fabricating one. The
            // service's start is then weighed against the moment of asking.
            var asked = now();
            var until = asked + Deadline;
            while (sync.Start is null && now() < until && !cancel.IsCancellationRequested)
            {
                try { await wait(Look, cancel); }
                catch (OperationCanceledException) { break; }
            }

            // If the wait times out or is cancelled with no start from the service, the result is
            // Unknown and nothing else is asked.
            if (sync.Start is null) return new StreakBack.Unknown();
            local = asked;
        }

        sync.LocalChanged();

        // This is a fresh deadline, so the two waits together can take up to twice Deadline.
        var deadline = now() + Deadline;
        DateTimeOffset? nudged = null;
        while (sync.Pending && now() < deadline && !cancel.IsCancellationRequested)
        {
            // The first pass always nudges; later passes nudge only once NudgeEvery has passed.
            // With Look at 200 ms, rounds start at 0, 1600 and 3200 ms.
            if (nudged is not { } previous || now() - previous >= NudgeEvery)
            {
                nudged = now();
                // This is not awaited, so a slow SyncAsync never holds up the polling; Nudge
                // swallows its failures.
                _ = Nudge(sync, cancel);
            }

            try { await wait(Look, cancel); }
            catch (OperationCanceledException) { break; }
        }

        // Pending is passed as it stands, so a loop stopped by deadline or cancel still tells
        // Decide that the service was left pending.
        return StreakBack.Decide(sync.Pending, sync.Start, local.Value);
    }

    private static async Task Nudge(IStreakBackSync sync, CancellationToken cancel)
    {
        try { await sync.SyncAsync(cancel).ConfigureAwait(false); }
        catch (Exception) { } // a dropped round is only a delay - the next round tries again
    }
}
