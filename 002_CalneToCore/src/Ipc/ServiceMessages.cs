using System.Text.Json.Serialization;

namespace CalneTo.Core.Ipc;

/// What a program sends to CalneTo's own service - one JSON message
/// down the pipe, then one message back. On the wire each message is
/// preceded by its length as four bytes.
public sealed record ServiceRequest(
    /// Protocol version.
    [property: JsonPropertyName("v")] int V,

    /// Request number - the service sends it back in its answer.
    [property: JsonPropertyName("id")] long Id,

    /// What the program asks the service for, e.g. 'status'.
    [property: JsonPropertyName("op")] string Op,

    /// Optional text sent alongside.
    [property: JsonPropertyName("body")] string? Body = null
);

/// The service's answer to a program.
public sealed record ServiceAnswer(
    /// Protocol version.
    [property: JsonPropertyName("v")] int V,

    /// The number of the request this answers.
    [property: JsonPropertyName("id")] long Id,

    [property: JsonPropertyName("ok")] bool Ok,

    /// The error message set when something goes wrong.
    [property: JsonPropertyName("error")] string? Error = null,

    /// The service's protection status, when asked for.
    [property: JsonPropertyName("status")] ProtectionStatus? Status = null,

    /// Optional text sent back alongside.
    [property: JsonPropertyName("body")] string? Body = null
);
