/*
 * Loads the Top streaks board and the user count from the server and keeps the last good copy of
 * each. LoadAsync hands back the running load while one is in progress, so overlapping callers
 * share one RunAsync, which sets Loading and raises Changed around both requests. TryAsync turns
 * transport errors into a null answer, and a null or unsuccessful answer leaves what is already
 * held in place.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace CalneTo.Core.Challenges;

/// <summary>What Top streaks knows and where it stands: the board itself, and
/// whether a load is in it — telling "Checking where you stand…" from settled.
///
/// Loading reports through <see cref="Loading"/> and <see cref="Changed"/> — a
/// draw.</summary>
public sealed class TopStreaksStore
{
    private readonly Core.Kip.KipTransport send;

    public TopStreaksStore(Core.Kip.KipTransport send)
    {
        this.send = send;
    }

    /// <summary>The board as the server last sent it, most days first — null until
    /// a load has brought one back.</summary>
    public IReadOnlyList<StreakLeader>? Leaders { get; private set; }

    /// <summary>How many users the server counted, when a load has been told. Null
    /// until a load answers with one.</summary>
    public int? TotalUsers { get; private set; }

    public bool Loading { get; private set; }

    /// <summary>True when the load could not be done and there is no board.</summary>
    public bool Failed { get; private set; }

    /// <summary>Fires when a load starts or finishes — a draw.</summary>
    public event Action? Changed;

    /// <summary>Sends one request, and returns nothing when it cannot be sent or
    /// has no answer.</summary>
    private async Task<Core.Kip.KipAnswer?> TryAsync(Core.Kip.KipRequest request)
    {
        // Only HttpRequestException and TaskCanceledException become null; any other exception
        // from send reaches the caller of LoadAsync.
        try { return await send(request).ConfigureAwait(true); }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
    }

    /// <summary>Loads the board and the user count beside it — whichever answers,
    /// the screen draws with what it has.
    ///
    /// One at a time: a second load while one is running is the one it is waiting for.
    /// Failed is only set when there is no board to draw at all, and a load that
    /// brings one back clears it.</summary>
    public Task LoadAsync()
    {
        var running = _running;
        // A finished task is not reused, so each call after a load has completed starts a new one.
        if (running is not null && !running.IsCompleted) return running;
        return _running = RunAsync();
    }
    private Task? _running;

    private async Task RunAsync()
    {
        Loading = true;
        Changed?.Invoke();
        try
        {
            // Both requests are started before either is awaited, so they run side by side.
            var leaders = TryAsync(ChallengesApi.Leaderboard(TopStreaksLogic.Limit));
            var stats = TryAsync(ChallengesApi.Statistics());                      // the count beside the board
            var board = await leaders.ConfigureAwait(true);
            var stat = await stats.ConfigureAwait(true);
            var got = board is { Ok: true } ? ChallengesWire.Leaders(board!.Json) : null;
            // Failed is worked out before Leaders is replaced, so it turns true only when this
            // load failed and no earlier load brought a board; a load that brings one sets it back
            // to false.
            Failed = got is null && Leaders is null;                               // nothing to show, and nothing shown before
            if (got is not null) Leaders = got;                                    // a failed load keeps the board
            if (stat is { Ok: true }
                && ChallengesWire.TotalUsers(stat!.Json) is > 0 and var n)
                TotalUsers = n;                                                    // only a count above zero replaces it
        }
        finally
        {
            // This runs even when parsing throws, so Loading never stays true after a load has
            // ended.
            Loading = false;
            Changed?.Invoke();
        }
    }
}
