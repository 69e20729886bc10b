using CalneTo.Core;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>
/// Source-generated AOT-safe JSON context for the CalneTo browser extension protocol.
/// </summary>
[JsonSerializable(typeof(ExtensionView))]
[JsonSerializable(typeof(AppliedRequests))]
[JsonSerializable(typeof(BeatAsk))]
[JsonSerializable(typeof(WatchAsk))]
[JsonSerializable(typeof(HostRequest))]
[JsonSerializable(typeof(SiteUsage))]
[JsonSerializable(typeof(CopiesReport))]
[JsonSerializable(typeof(BrowsersStatus))]
[JsonSerializable(typeof(TakenRequests))]
[JsonSourceGenerationOptions(
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	Converters = new[] { typeof(JsonStringEnumConverter<HostRequestKind>) })]
public sealed partial class ExtensionJson: JsonSerializerContext {}
