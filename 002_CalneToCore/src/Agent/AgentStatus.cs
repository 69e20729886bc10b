using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Agent;

/// <summary>One reading of the agent's status: its state and how many seconds it has been in that state.</summary>
public sealed record AgentStatus(
    [property: JsonPropertyName("state")][property: JsonConverter(typeof(JsonStringEnumConverter<AgentState>))] AgentState State,
    [property: JsonPropertyName("forSeconds")] long ForSeconds);
