using System.Text.Json.Serialization;
namespace CalneTo.Core.Ipc;
/// <summary>An Agent restart-question: { "v":1,"id":14,"body":{ "pid":901,"front":true,
/// "idle":2.3 } }.</summary>
public sealed record RestAsk(
	[property: JsonPropertyName("pid")] uint Pid,
	[property: JsonPropertyName("front")] bool? Front = null,
	[property: JsonPropertyName("idle")] double? Idle = null
);
