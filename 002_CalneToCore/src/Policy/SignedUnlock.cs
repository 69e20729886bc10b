/*
 * Holds the base64 payload, the signature and an optional key id, which TimeAnswer.Read decodes
 * from a server answer and TimeVerifier.Verify checks.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// The signed wire format shared by unlock grants and /time answers: the
/// payload and its signature as base64 strings, decoded strictly.
/// 
/// `payload` is the exact signed JSON, base64 of its bytes, which removes
/// canonicalisation as a failure mode. `kid` names the signing key, and is
/// `null` where none was named.
/// </summary>
public sealed record SignedUnlock : IJsonOnDeserialized
{
    /// <summary>
    /// Lets the JSON deserializer create the record and then set the required properties.
    /// </summary>
    public SignedUnlock() { }

    [SetsRequiredMembers]
    public SignedUnlock(string payload, string sig, string? kid = null)
    {
        Payload = payload;
        Sig = sig;
        Kid = kid;
    }

    [JsonPropertyName("payload")] public required string Payload { get; init; }
    [JsonPropertyName("sig")] public required string Sig { get; init; }
    [JsonPropertyName("kid")] public string? Kid { get; init; }

    void IJsonOnDeserialized.OnDeserialized()
    {
        // Required properties may still arrive as JSON null. This throw makes such an envelope
        // fail to deserialize.
        if (Payload is null || Sig is null)
            throw new JsonException("An envelope needs its payload and sig.");
    }
}
