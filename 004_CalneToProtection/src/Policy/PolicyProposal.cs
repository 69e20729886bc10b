/*
 * JSON wire records for a proposed policy change and for a removal answer, bound to fixed property
 * names through System.Text.Json attributes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Policy;

/// <summary>
/// Only policy and op are required; the other members fall back to null, or false for removing,
/// when the JSON omits them.
/// </summary>
public sealed record PolicyProposal(
    [property: JsonPropertyName("policy")] PolicyDocument Policy,
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("baseVersion"), SuppressMessage("Minor Bug", "S3459", Justification = "Assigned by deserialization.")] long? BaseVersion = null,
    [property: JsonPropertyName("unlock")] SignedUnlock? Unlock = null,
    [property: JsonPropertyName("proof")] string? Proof = null,
    [property: JsonPropertyName("device")] string? Device = null,
    [property: JsonPropertyName("removing")] bool Removing = false
    );

/// <summary>
/// Kind is a free string, and until stays null when the answer carries no time.
/// </summary>
public sealed record RemovalGateAnswer(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("until")] DateTimeOffset? Until = null
    );
