/*
 * Defines the JSON envelopes that carry requests to the protection service and answers back, plus
 * a source-generated serializer context covering them and BrowsingStatus. The context omits null
 * properties, so a request without a body is written without a "body" field.
 */
using System.Text.Json.Serialization;
using CalneTo.Core.Extension;
using CalneTo.Core.Protect;

namespace CalneTo.Core.Ipc
{
    /// <summary>
    /// Request envelope traveling over the IPC transport.
    /// </summary>
    public sealed class ServiceRequest
    {
        /// <summary>
        /// Parameter names match the property names, so the deserializer can bind the lowercase
        /// JSON fields through this constructor; Body defaults to null.
        /// </summary>
        public ServiceRequest(int V, long Id, string Op, string? Body = null)
        {
            this.V = V;
            this.Id = Id;
            this.Op = Op;
            this.Body = Body;
        }

        /// <summary>
        /// Short lowercase names keep the serialized message compact.
        /// </summary>
        [JsonPropertyName("v")]
        public int V { get; init; }

        [JsonPropertyName("id")]
        public long Id { get; init; }

        /// <summary>
        /// Operation name.
        /// </summary>
        [JsonPropertyName("op")]
        public string Op { get; init; }

        /// <summary>
        /// Serialized operation body, or null when the operation carries none.
        /// </summary>
        [JsonPropertyName("body")]
        public string? Body { get; init; }
    }

    /// <summary>
    /// Answer envelope traveling back from the service to the caller.
    /// </summary>
    public sealed class ServiceAnswer
    {
        /// <summary>
        /// Answer properties carry no JsonPropertyName, so they are written under their C# names,
        /// such as "Ok" and "Error".
        /// </summary>
        public int V { get; set; }

        public long Id { get; set; }

        public bool Ok { get; set; }

        public string? Body { get; set; }

        public string? Error { get; set; }

        public object? Data { get; set; }
    }

    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(ServiceRequest))]
    [JsonSerializable(typeof(ServiceAnswer))]
    [JsonSerializable(typeof(BrowsingStatus))]
    internal sealed partial class ServiceJson : JsonSerializerContext;
}
