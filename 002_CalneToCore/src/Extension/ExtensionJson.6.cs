#pragma warning disable CS1591

namespace CalneTo.Core.Extension
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// Source-generated serializer for every message on the host protocol.
    /// </summary>
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Converters = [typeof(JsonStringEnumConverter<HostRequestKind>)])]
    [JsonSerializable(typeof(BeatAsk))]
    [JsonSerializable(typeof(ExtensionView))]
    [JsonSerializable(typeof(WatchAsk))]
    [JsonSerializable(typeof(HostRequest))]
    [JsonSerializable(typeof(SiteUsage))]
    [JsonSerializable(typeof(CopiesReport))]
    [JsonSerializable(typeof(BrowsersStatus))]
    [JsonSerializable(typeof(TakenRequests))]
    [JsonSerializable(typeof(AppliedRequests))]
    public sealed partial class ExtensionJson : JsonSerializerContext
    {
    }
}
