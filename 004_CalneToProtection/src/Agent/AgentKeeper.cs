/*
 * Decides which sessions a helper agent should be started in, and reports how long each session's
 * agent has been running or absent. ToStart first records the given sessions and the current need
 * through Observe. It then picks sessions with no agent running that are past the sign-in delay
 * and still have a start left in their ReopenBudget. SignedIn, Gone and ShuttingDown are event
 * calls that change what later ToStart passes allow. StatusOf reads only what the latest ToStart
 * recorded, so it returns null for sessions that pass did not list.
 */
using CalneTo.Core.Agent;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Agent;

/// <summary>
/// One session an agent may be started in: its number, and whether an agent process is already
/// running there.
/// </summary>
/// <param name="Id">The session.</param>
/// <param name="AgentRunning">Whether an agent process is running in it.</param>
public sealed record AgentSession(uint Id, bool AgentRunning);

/// <summary>
/// The starts one session is still allowed within a sliding window.
/// </summary>
public sealed class ReopenBudget
{
    /// <summary>The length of the window.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The times starts were given. Entries at least Window old are dropped on each ask.
    /// </summary>
    private readonly List<DateTimeOffset> _opened = new();

    /// <summary>
    /// Asks for one start, at this moment. A start is given while fewer than five were given in the
    /// window, and what is given is counted against it.
    /// </summary>
    public bool MayOpen(DateTimeOffset now)
    {
        // Starts that have left the window no longer count.
        _opened.RemoveAll(at => now - at >= Window);
        // For example, with starts at 0, 2, 4, 6 and 8 minutes, an ask at 9 is refused. An ask at
        // 10 drops the start at 0 and is given.
        if (_opened.Count >= 5)
        {
            return false;
        }
        _opened.Add(now);
        return true;
    }
}

/// <summary>
/// Keeps one agent process running in each session. An agent is started in a session where it is
/// not running, once the sign-in delay has passed and within the session's budget of starts.
/// </summary>
/// <remarks>
/// Nothing is started while agents are not needed or while the product is shutting down.
/// </remarks>
public sealed class AgentKeeper
{
    /// <summary>How long after signing in to wait before starting the agent.</summary>
    public static readonly TimeSpan SignInDelay = TimeSpan.FromSeconds(3);

    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// A budget is made on a session's first start request and kept until Gone, so the limit holds
    /// across passes.
    /// </summary>
    private readonly Dictionary<uint, ReopenBudget> _budgets = new();

    // When each session's user signed in, as seen by this process.
    private readonly Dictionary<uint, DateTimeOffset> _signedIn = new();

    // The sessions whose agent is ending its own work: no start is made for them.
    private readonly HashSet<uint> _ending = new();

    // Set once the product is shutting down: nothing is started afterwards.
    private bool _shuttingDown;

    // The sessions the latest pass saw.
    private readonly HashSet<uint> _active = new();

    // For each session, whether the agent was running there and since when. Cleared whenever the
    // need for agents changes.
    private readonly Dictionary<uint, (bool Running, DateTimeOffset Since)> _states = new();
    private bool _needed;
    /// <summary>
    /// Null until the first Observe. It is reset whenever the need flips, and it dates the
    /// NotNeeded status.
    /// </summary>
    private DateTimeOffset? _neededSince;

    /// <summary>A keeper with its own clock.</summary>
    /// <param name="now">The moment to judge by: by default, now.</param>
    public AgentKeeper(Func<DateTimeOffset>? now = null)
        => _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <summary>A user signed in to the session: the agent is started there once the delay has passed.</summary>
    public void SignedIn(uint session)
    {
        _ending.Remove(session);
        // Signing in again restarts the delay.
        _signedIn[session] = _now();
    }

    /// <summary>A session is gone: everything kept for it is forgotten.</summary>
    public void Gone(uint session)
    {
        _ending.Remove(session);
        _signedIn.Remove(session);
        _budgets.Remove(session);
        _states.Remove(session);
        _active.Remove(session);
    }

    /// <summary>The product is shutting down: nothing is started for the rest of its life.</summary>
    public void ShuttingDown()
        => _shuttingDown = true;

    /// <summary>
    /// The sessions an agent ought to be started in now. None are returned while agents are not
    /// needed or the product is shutting down.
    /// </summary>
    public IReadOnlyList<uint> ToStart(IReadOnlyList<AgentSession> sessions, bool needed)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        DateTimeOffset now = _now();
        Observe(sessions, needed, now);
        // Observe has already run, so the latest sessions and the need are recorded even on passes
        // that start nothing.
        if (!needed || _shuttingDown)
        {
            return Array.Empty<uint>();
        }
        List<uint> starts = new();
        foreach (AgentSession session in sessions)
        {
            // A session with no recorded sign-in is not delayed. The budget is asked last, so only
            // a session that passes every other test uses up a start; a session that signed in 2
            // seconds ago costs none.
            if (!session.AgentRunning && !_ending.Contains(session.Id)
                && (!_signedIn.TryGetValue(session.Id, out DateTimeOffset at) || now - at >= SignInDelay)
                && (_budgets.TryGetValue(session.Id, out ReopenBudget? budget) ? budget : _budgets[session.Id] = new()).MayOpen(now))
            {
                starts.Add(session.Id);
            }
        }
        return starts;
    }

    private void Observe(IReadOnlyList<AgentSession> sessions, bool needed, DateTimeOffset now)
    {
        // A flip of the need restarts the state clock of every session.
        if (needed != _needed || _neededSince is null)
        {
            _needed = needed;
            _neededSince = now;
            _states.Clear();
        }
        _active.Clear();
        foreach (AgentSession session in sessions)
        {
            _active.Add(session.Id);
        }
        // States of sessions missing from this pass are dropped, but their budgets and sign-in
        // times stay until Gone.
        foreach (uint id in _states.Keys.Where(id => !_active.Contains(id)).ToList())
        {
            _states.Remove(id);
        }
        if (!needed)
        {
            // While agents are not needed, no session state is recorded.
            return;
        }
        foreach (AgentSession session in sessions)
        {
            // Since moves only when the running flag changes, so a steady state keeps counting up.
            if (!_states.TryGetValue(session.Id, out (bool Running, DateTimeOffset Since) state) || state.Running != session.AgentRunning)
            {
                _states[session.Id] = (session.AgentRunning, now);
            }
        }
    }

    /// <summary>
    /// The state of the agent in the given session and how many whole seconds it has held, or
    /// <c>null</c> where the session is not known to the latest pass.
    /// </summary>
    public AgentStatus? StatusOf(uint? session, bool needed)
    {
        if (session is not { } id || !_active.Contains(id))
        {
            return null;
        }
        DateTimeOffset now = _now();
        if (needed != _needed || _neededSince is not { } since)
        {
            // The latest pass did not see this need yet.
            return new AgentStatus(needed ? AgentState.NotRunning : AgentState.NotNeeded, 0);
        }
        if (!needed)
        {
            return new AgentStatus(AgentState.NotNeeded, Seconds(now - since));
        }
        return _states.TryGetValue(id, out (bool Running, DateTimeOffset Since) state)
            ? new AgentStatus(state.Running ? AgentState.Running : AgentState.NotRunning, Seconds(now - state.Since))
            : new AgentStatus(AgentState.NotRunning, 0);

        // Spans that are zero or negative count as 0, and fractions are cut off: 59.9 seconds
        // gives 59.
        static long Seconds(TimeSpan span) => span > TimeSpan.Zero ? (long)span.TotalSeconds : 0;
    }

    /// <summary>True while the policy needs agents at this moment.</summary>
    public static bool Needed(PolicyDocument? policy, DateTimeOffset now)
        => AgentWork.Needs(policy, now);
}
