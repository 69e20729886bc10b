/*
 * Defines a positional record whose only required argument is the outcome; the policy, time and
 * field list default to null when omitted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Policy;

/// <summary>
/// Record equality compares Fields by list reference, so two decisions listing the same names in
/// separate lists are not equal.
/// </summary>
public sealed record PolicyDecision(
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("policy")] PolicyDocument? Policy = null,
    [property: JsonPropertyName("until")] DateTimeOffset? Until = null,
    [property: JsonPropertyName("fields")] IReadOnlyList<string>? Fields = null);
