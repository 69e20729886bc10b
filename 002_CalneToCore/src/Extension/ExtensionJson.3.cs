using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

[JsonSerializable(typeof(BeatAsk))]
[JsonSerializable(typeof(ExtensionView))]
[JsonSerializable(typeof(WatchAsk))]
[JsonSerializable(typeof(HostRequest))]
[JsonSerializable(typeof(SiteUsage))]
[JsonSerializable(typeof(CopiesReport))]
[JsonSerializable(typeof(BrowsersStatus))]
[JsonSerializable(typeof(TakenRequests))]
[JsonSerializable(typeof(AppliedRequests))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Converters = [typeof(JsonStringEnumConverter<HostRequestKind>)])]
public sealed partial class ExtensionJson : JsonSerializerContext;
