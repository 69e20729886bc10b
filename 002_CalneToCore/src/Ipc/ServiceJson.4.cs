using System.Text.Json.Serialization;
using CalneTo.Core.Protect;
namespace CalneTo.Core.Ipc;

[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ServiceRequest))]
[JsonSerializable(typeof(ServiceAnswer))]
[JsonSerializable(typeof(BrowsingStatus))]
internal sealed partial class ServiceJson : JsonSerializerContext { }
