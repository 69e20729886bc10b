/*
 * Connects StreakSync to this PC: it loads the saved ledger, saves every new ledger back to the
 * data folder, and acts as the sync's transport through the account's authenticated call. The
 * constructor hooks local streak changes and account changes and then starts the sync. Dispose
 * removes exactly those handlers before disposing the sync. A change from signed out to signed in
 * triggers a sync.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Streak;

namespace CalneTo.App.Services;

/// <summary>Wiring for <see cref="StreakSync"/> - the account's signed-in state,
/// this PC's user-scope ledger file, and the authenticated sync route.</summary>
public sealed class StreakLink : ISyncTransport, IStreakBackSync, IDisposable
{
    private readonly Account _account;
    private readonly PcStreak _streak;
    private readonly StreakSync _sync;
    /// <summary>
    /// The last observed sign-in state, so AccountChanged reacts only to a flip and not to every
    /// account change.
    /// </summary>
    private bool _signedIn;

    /// <summary>This PC's sync ledger, kept across restarts.</summary>
    private static string LedgerFile => Path.Combine(AppInfo.DataFolder, "streak-sync.json");

    public StreakLink(Account account, PcStreak streak)
    {
        _account = account;
        _streak = streak;
        // A missing or unreadable ledger file leaves this null, and the sync starts without a
        // recorded ledger.
        var recorded = (StreakLedger?)null;
        try
        {
            if (File.Exists(LedgerFile)) recorded = StreakLedger.FromJson(File.ReadAllText(LedgerFile));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        _sync = new StreakSync(streak, this,
            recorded,
            ledger => Files.WriteWhole(LedgerFile, ledger.ToJson()));
        // Set before the handler is attached, so the first account event compares against the
        // state at construction.
        _signedIn = account.SignedIn;
        streak.Changed += _sync.LocalChanged;
        _account.Changed += AccountChanged;
        // Started only after both handlers are attached, so no change during the first sync goes
        // unheard.
        _sync.Start();
    }

    /// <summary>One push-then-pull, now.</summary>
    public Task SyncNowAsync(CancellationToken cancel = default) => _sync.SyncAsync(cancel);

    /// <summary>Told each reset sent to the account.</summary>
    public Action<long>? OnResetSent
    {
        set => _sync.OnResetSent = value;
    }

    /// <summary>True while a reset has not been accepted yet.</summary>
    public bool Pending => _sync.Ledger.Pending;

    /// <summary>Flush a local reset now.</summary>
    public void LocalChanged() => _sync.LocalChanged();

    Task IStreakBackSync.SyncAsync(CancellationToken cancel) => _sync.SyncAsync(cancel);

    public DateTimeOffset? Start => _streak.Start;

    /// <summary>What the account reported - offered once, acknowledged separately.</summary>
    public StreakNews News => _sync.News;

    /// <summary>The account's last report was acknowledged - the badge may go.</summary>
    public void NewsSeen() => _sync.NewsSeen();

    private void AccountChanged()
    {
        if (_account.SignedIn == _signedIn) return;
        // Only a flip gets here; signing out merely records the new state.
        _signedIn = _account.SignedIn;
        // Signed in again: push anything that happened while no account
        // was signed in.
        if (_signedIn) _ = _sync.SyncAsync();
    }

    public Task<SyncAccount?> AccountAsync() =>
        Task.FromResult<SyncAccount?>(
            _account.SignedIn && _account.User is { Id: { Length: > 0 } id } user
                ? new SyncAccount(id, AppInfo.DeviceId, user.IsGuest)
                : null);

    public async Task<RawAnswer?> SendAsync(StreakRequest request, CancellationToken cancellationToken)
    {
        CalneToApi.Answer? answer;
        try
        {
            answer = await _account.CallAsync((api, access) =>
                api.SendTextAsync(new HttpMethod(request.Method), request.PathAndQuery, request.Body, access, cancellationToken));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Transport failures, timeouts and cancellation alike reach the sync as one
            // SyncTransportException, with the cause kept inside.
            throw new SyncTransportException("No answer from CalneTo's server.", ex);
        }

        // A null answer from the account call is treated as not signed in; otherwise the numeric
        // status and parsed JSON are passed on.
        return answer is null ? throw new SyncTransportException("Not signed in.") : new RawAnswer((int)answer.Status, answer.Json);
    }

    public void Dispose()
    {
        // Unhooks the same handlers the constructor attached, so the streak and account stop
        // calling into a disposed sync.
        _streak.Changed -= _sync.LocalChanged;
        _account.Changed -= AccountChanged;
        _sync.Dispose();
    }
}
