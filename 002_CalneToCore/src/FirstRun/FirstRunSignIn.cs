/*
 * Labels for first-run sign-in, and a streak-sync interface that is told of local changes, asked
 * to sync, and read for whether a sync is pending.
 */
namespace CalneTo.Core.FirstRun;

public enum SaidPace { Moment, Brisk }

public enum SignInPhase { Idle, Busy, Saved, Failed, Guest }

public interface IStreakBackSync
{
    void LocalChanged();
    Task SyncAsync(CancellationToken cancel);
    bool Pending { get; }
    DateTimeOffset? Start { get; }
}
