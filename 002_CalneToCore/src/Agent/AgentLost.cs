/*
 * Decides whether to show the agent-lost banner from the guarding flag, the policy, the latest
 * agent reading and the clock.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.Agent;

/// <summary>When to admit the agent is gone: only while the agent has work to do – else mere inactivity would read as agent-down – and only past the grace, so the banner waits out a cold start instead of flashing during it.</summary>
public static class AgentLost
{
    /// <summary>How long the agent must have been not running before it is reported lost.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A null policy or null reading gives false; the check is inclusive, so exactly 30 seconds not
    /// running already shows.
    /// </summary>
    public static bool Shows(bool guarding, PolicyDocument? policy, AgentStatus? agent, DateTimeOffset now) =>
        guarding && policy is not null && AgentWork.Needs(policy, now) &&
        agent is { State: AgentState.NotRunning, ForSeconds: var forSeconds } && forSeconds >= Grace.TotalSeconds;
}
