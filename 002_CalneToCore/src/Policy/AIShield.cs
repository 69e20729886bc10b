using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// The AI Shield setting.
/// </summary>
public sealed record AIShield
{
    /// <summary>Whether the shield is active.</summary>
    [JsonPropertyName("on")]
    public bool On { get; set; }

    /// <summary>Returns a copy of this setting.</summary>
    public AIShield Copy() => this with { };
}
