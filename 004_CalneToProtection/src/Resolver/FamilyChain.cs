/*
 * Orders the family-safe upstreams for each question and tracks when all of them have failed.
 * Answered folds each reply time into a running average, weighting the new reading at 0.3, and
 * clears that route's failure. Failed stamps the time of a failure. Order puts first the routes
 * without a failure inside Rest, fastest first, and puts after them the resting ones, earliest
 * failure first. All state sits behind one lock, DownChanged is raised after the lock is left and
 * only when the chain goes down or comes back, and TakeDownTry rations tries at the network to one
 * per DownRetry.
 */
using CalneTo.Core.Dns;

namespace CalneTo.Protection.Resolver;

/// <summary>
/// Which family channel is asked first, and when the chain counts as down.
///
/// Channels are tried in the order of how quickly they have been answering;
/// one that hasn't been measured yet keeps its place in the list. A channel
/// that failed is left at rest for a while and only asked after the others,
/// the one that failed longest ago first. When every channel has failed the
/// chain is down, and a try at the network is only allowed now and then.
/// </summary>
public sealed class FamilyChain
{
    /// <summary>How long an address that didn't answer is left alone before it's asked again.</summary>
    public static readonly TimeSpan Rest = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Time that has to pass between two questions to find whether the
    /// network is answering again, so a wall of blocked traffic isn't a
    /// wall of them.
    /// </summary>
    public static readonly TimeSpan DownRetry = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The score of a route with no average yet; Order adds the route's index to it. Unmeasured
    /// routes 0 and 1 score 2,000 and 2,001, keeping list order, and a measured route at 2,500 ms
    /// goes after both.
    /// </summary>
    private static readonly double Unmeasured = TimeSpan.FromSeconds(2).TotalMilliseconds;

    private readonly Lock _lock = new();
    private readonly Dictionary<string, double> _averageMs = [];
    /// <summary>
    /// The last failure per route id, removed only by Answered or NetworkChanged. An entry older
    /// than Rest makes the route ready again in Order but still counts for IsDown, so the chain
    /// stays down until some route answers.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _failedAt = [];
    private readonly TimeProvider _time;

    /// <summary>
    /// MinValue, so the first TakeDownTry after start or after NetworkChanged always succeeds.
    /// </summary>
    private DateTimeOffset _lastDownTry = DateTimeOffset.MinValue;

    public FamilyChain(IReadOnlyList<(FamilyRoute Route, IDnsUpstream Upstream)> routes,
        TimeProvider? time = null)
    {
        Routes = routes;
        _time = time ?? TimeProvider.System;
    }

    public IReadOnlyList<(FamilyRoute Route, IDnsUpstream Upstream)> Routes { get; }

    /// <summary>
    /// The channels to ask for a question, in the order to try them.
    /// The ones at rest come last rather than not at all, so the list is
    /// only empty when there are no channels.
    /// </summary>
    public IReadOnlyList<(FamilyRoute Route, IDnsUpstream Upstream)> Order()
    {
        var now = _time.GetUtcNow();
        using (_lock.EnterScope())
        {
            var ready = new List<(int I, double Score)>();
            var resting = new List<(int I, DateTimeOffset FailedAt)>();
            for (var i = 0; i < Routes.Count; i++)
            {
                var id = Routes[i].Route.Id;
                // A route failed 4 minutes ago is resting; one failed 6 minutes ago is back among
                // the ready, scored by its old average.
                if (_failedAt.TryGetValue(id, out var failed) && now - failed < Rest)
                {
                    resting.Add((i, failed));
                }
                else
                {
                    ready.Add((i, _averageMs.GetValueOrDefault(id, Unmeasured + i)));
                }
            }
            // Ready answers first, ordered by how fast they have been;
            // then the ones at rest, the one that failed longest ago first.
            // Both are given a try: whichever it is, someone asking gets the
            // slower one rather than silence.
            return ready.OrderBy(r => r.Score).Select(r => Routes[r.I])
                .Concat(resting.OrderBy(r => r.FailedAt).Select(r => Routes[r.I])).ToList();
        }
    }

    public bool AllDown
    {
        // Read under the lock, so it can't see _failedAt halfway through a change from another
        // thread.
        get { using (_lock.EnterScope()) { return IsDown(); } }
    }

    /// <summary>
    /// Whether a question is worth sending to the network once everything
    /// has been found at rest. Trying again has to be paid for by the
    /// question that comes next: otherwise a busy flood sends every one of
    /// its lookups to a network that isn't answering. So the decision is
    /// taken once every few seconds, and the questions in between are
    /// answered without the network.
    /// </summary>
    public bool TakeDownTry()
    {
        var now = _time.GetUtcNow();
        using (_lock.EnterScope())
        {
            // With a try at 0 s, one asked at 4 s is refused and one at 10 s is granted, opening
            // the next 10 s window. It doesn't look at whether the chain is down.
            if (now - _lastDownTry < DownRetry)
            {
                return false;
            }
            _lastDownTry = now;
            return true;
        }
    }

    public void Answered(FamilyRoute route, TimeSpan took)
    {
        bool rescued;
        using (_lock.EnterScope())
        {
            // Worked out before this route's failure is removed: true only if every route had a
            // failure recorded, and an answer from any of them brings the chain back.
            rescued = IsDown();
            var ms = took.TotalMilliseconds;
            // With a previous average of 100 ms and a reply taking 200 ms the average becomes 130
            // ms; the first reading is taken as it is.
            _averageMs[route.Id] = _averageMs.TryGetValue(route.Id, out var previous) ? previous + (ms - previous) * 0.3 : ms;
            _failedAt.Remove(route.Id);
        }
        if (rescued)
        {
            // Raised after the lock is left, so handlers don't run while other threads wait on it.
            DownChanged?.Invoke(false);
        }
    }

    public void Failed(FamilyRoute route)
    {
        bool wentDown;
        using (_lock.EnterScope())
        {
            var wasDown = IsDown();
            // A second failure on the same route only moves its time on; since the chain was
            // already down, nothing is raised again.
            _failedAt[route.Id] = _time.GetUtcNow();
            // True only on the step from up to down, which happens when the last route without a
            // failure fails.
            wentDown = !wasDown && IsDown();
            if (wentDown)
            {
                // The question that just failed counts as the try: the next
                // one waits its turn.
                _lastDownTry = _time.GetUtcNow();
            }
        }
        if (wentDown)
        {
            DownChanged?.Invoke(true);
        }
    }

    /// <summary>
    /// The network underneath has changed: what each channel's timings were
    /// measured on no longer says anything of the path the queries go, so it
    /// starts again from nothing.
    /// </summary>
    public void NetworkChanged()
    {
        bool rescued;
        using (_lock.EnterScope())
        {
            rescued = IsDown();
            _averageMs.Clear();
            // With every failure cleared the chain is up, which is why a chain that was down
            // raises DownChanged(false) below.
            _failedAt.Clear();
            _lastDownTry = DateTimeOffset.MinValue;
        }
        if (rescued)
        {
            DownChanged?.Invoke(false);
        }
    }

    public event Action<bool>? DownChanged;

    /// <summary>
    /// A chain with no routes never counts as down.
    /// </summary>
    private bool IsDown() => Routes.Count > 0 && Routes.All(r => _failedAt.ContainsKey(r.Route.Id));
}
