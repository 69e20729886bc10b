/*
 * Pairs each reason with a fixed snake_case key for the file and finds the reason again from a
 * key. All lists the enum values in declaration order.
 */
namespace CalneTo.Core.Sos;

/// <summary>
/// What the sit was about, spoken one way: the file stores the key, the
/// screen the words.
/// </summary>
public static class SosReasons
{
    /// <summary>In the order the screen speaks them.</summary>
    public static readonly IReadOnlyList<SosReason> All = Enum.GetValues<SosReason>();

    /// <summary>
    /// The last arm catches any remaining value and gives "faith".
    /// </summary>
    public static string Key(this SosReason r) => r switch
    {
        SosReason.Relationships => "relationships",
        SosReason.Focus => "focus",
        SosReason.SelfRespect => "self_respect",
        SosReason.Health => "health",
        SosReason.Energy => "energy",
        SosReason.Family => "family",
        SosReason.Confidence => "confidence",
        SosReason.Future => "future",
        SosReason.Freedom => "freedom",
        _ => "faith"
    };

    /// <summary>
    /// The cast to nullable makes a null or unknown key give null rather than the enum's first
    /// value.
    /// </summary>
    public static SosReason? FromKey(string? key) =>
        All.Cast<SosReason?>().FirstOrDefault(r => r!.Value.Key() == key);
}
