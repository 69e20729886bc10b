using System.Text.Json.Serialization;
namespace CalneTo.Core.Ipc;
/// <summary>Fast-poll reply: { "v":1, "id":3, "ok":true, "body":{
///   "needed":false, "policyVersion":12 } }
/// policyVersion: the answering service's current policy version.
/// needed: whether the asking side has to act now. Default false.</summary>
public sealed record AgentBeat(
	[property: JsonPropertyName("needed")] bool Needed,
	[property: JsonPropertyName("policyVersion")] long PolicyVersion
);
