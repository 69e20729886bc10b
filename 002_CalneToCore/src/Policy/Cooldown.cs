/*
 * Records one waiting period as a start moment, an end moment and a provisional flag. Locks keeps
 * these by action name, and two cooldowns are equal when all three values match.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// A cooldown: a waiting period with a start and an end (see <see cref="Locks"/>).
/// </summary>
public sealed record Cooldown
{
    /// <summary>
    /// Used with an object initializer or by the JSON deserializer. Because StartedAt and EndsAt
    /// are required, both must be supplied, and JSON lacking startedAt or endsAt fails to
    /// deserialize.
    /// </summary>
    public Cooldown()
    {
    }

    /// <summary>
    /// SetsRequiredMembers tells the compiler that this constructor fills the required properties,
    /// so new Cooldown(start, end) compiles without an initializer, and Provisional defaults to
    /// false.
    /// </summary>
    [SetsRequiredMembers]
    public Cooldown(DateTimeOffset startedAt, DateTimeOffset endsAt, bool provisional = false)
    {
        StartedAt = startedAt;
        EndsAt = endsAt;
        Provisional = provisional;
    }

    /// <summary>When the cooldown started.</summary>
    [JsonPropertyName("startedAt")]
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>When the cooldown ends (allow the change).</summary>
    [JsonPropertyName("endsAt")]
    public required DateTimeOffset EndsAt { get; init; }

    /// <summary>
    /// Whether this cooldown is provisional. Left out of the written form when false.
    /// </summary>
    [JsonPropertyName("provisional")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Provisional { get; init; }
}
