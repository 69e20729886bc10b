using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>All JSON crossing the wire that we define: compile-time serializer.</summary>
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = [typeof(JsonStringEnumConverter<HostRequestKind>)])]
[JsonSerializable(typeof(HostRequest))]
[JsonSerializable(typeof(BeatAsk))]
[JsonSerializable(typeof(ExtensionView))]
[JsonSerializable(typeof(WatchAsk))]
[JsonSerializable(typeof(SiteUsage))]
[JsonSerializable(typeof(CopiesReport))]
[JsonSerializable(typeof(BrowsersStatus))]
[JsonSerializable(typeof(TakenRequests))]
[JsonSerializable(typeof(AppliedRequests))]
public sealed partial class ExtensionJson : JsonSerializerContext;
