/*
 * Decides whether the background agent has anything to enforce, based on the policy it holds and
 * the current time.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.Agent;

/// <summary>
/// The one question the agent's poll asks of the policy it holds.
/// </summary>
public static class AgentWork
{
    /// <summary>
    /// True while sleep is on, an SOS has not run out, new apps are
    /// blocked, any app is listed, or browsers must run CalneTo.
    /// </summary>
    public static bool Needs(PolicyDocument policy, DateTimeOffset now)
    {
        // A null policy throws instead of reading as no work.
        ArgumentNullException.ThrowIfNull(policy);

        if (policy.Sleep.On)
            return true;

        // An SOS counts only while its end lies strictly after now; an end equal to now no longer
        // counts.
        if (policy.SosUntil is { } sos && sos > now)
            return true;

        return policy.Workarounds.NewApps
            || policy.Apps.Count > 0
            || policy.Browsers.RequireCalneTo;
    }
}
