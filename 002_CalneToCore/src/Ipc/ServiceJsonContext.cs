using System.Text.Json.Serialization;
using CalneTo.Core.Protect;

namespace CalneTo.Core.Ipc;

[JsonSerializable(typeof(ServiceRequest))]
[JsonSerializable(typeof(ServiceAnswer))]
[JsonSerializable(typeof(BrowsingStatus))]
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
internal sealed partial class ServiceJson : JsonSerializerContext;
