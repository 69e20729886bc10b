namespace CalneTo.Core.Community;

/// <summary>
/// Mutes / hides of the embedded community — per-person mute, per-message hide.
/// </summary>
public sealed class CommunityHidden
{
    /// <summary>People hidden, keyed by id. Value is a display name.</summary>
    public Dictionary<string, string> People { get; } = [];
    /// <summary>Individual messages hidden, by id.</summary>
    public HashSet<string> Messages { get; } = [];
}
