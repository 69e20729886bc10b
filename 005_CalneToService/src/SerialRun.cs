/*
 * Runs one asynchronous job at a time. Whoever asks while a run is going waits for it to end and
 * then has a run of its own, so every caller's run starts after it asked and none overlap.
 */
namespace CalneTo.Service;

/// <summary>
/// One job, never run twice at once: each RunAsync waits its turn, then runs the job.
/// </summary>
internal sealed class SerialRun(Func<CancellationToken, Task> job)
{
    private readonly SemaphoreSlim _turn = new(1, 1);

    /// <summary>Waits for any run in progress, then runs the job once.</summary>
    public async Task RunAsync(CancellationToken cancellation)
    {
        await _turn.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await job(cancellation).ConfigureAwait(false);
        }
        finally
        {
            _turn.Release();
        }
    }
}
