/*
 * Agent lifecycle states with fixed JSON names.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Agent;

/// <summary>The machine-facing lifecycle label.</summary>
public enum AgentState
{
    /// <summary>
    /// These names apply only when System.Text.Json uses a string enum converter; otherwise the
    /// values go as 0, 1 and 2.
    /// </summary>
    [JsonStringEnumMemberName("notNeeded")]
    NotNeeded,
    [JsonStringEnumMemberName("running")]
    Running,
    [JsonStringEnumMemberName("notRunning")]
    NotRunning,
}
