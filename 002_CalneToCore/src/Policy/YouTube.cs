/*
 * Keeps the channel part of a policy as one mode plus one list of handles, and turns pasted text
 * into bare handles with Handle. Deserialization runs every incoming entry through Handle and
 * drops what fails, then removes repeats and caps the list. Copy and Equals let a document clone
 * and compare it, with list order mattering.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// Which channels YouTube may open, by handle, kept to two hundred.
///
/// A list of one kind never names the other: `contains(handles, item) == (mode == block)`.
/// One list and one mode cannot drift apart the way two lists would.
public sealed class YouTube : IEquatable<YouTube>, IJsonOnDeserialized
{
    public const int MaxChannels = 200;

    [JsonPropertyName("channelMode")] public ChannelMode ChannelMode { get; set; }

    /// Handles without the `@`, lower cased. Deserialization normalizes whatever came off the
    /// wire, so a rule authored as `@MrBeast` matches a capture of `mrbeast`.
    [JsonPropertyName("channels")]
    public List<string> Channels
    {
        get { return channels; }
        // A null assignment, as from a JSON null, becomes an empty list, so Channels is never
        // null.
        [param: global::System.Diagnostics.CodeAnalysis.AllowNull]
        set { channels = value ?? new List<string>(); }
    }
    private List<string> channels = new();

    /// The handle a raw string names. Accepts `@handle`, `youtube.com/@handle`, or an
    /// `https://www.youtube.com/@handle` URL — a pasted URL with a path or query is the
    /// editor's whole point. Null for anything that isn't a handle. Never throws.
    public static string? Handle(string raw)
    {
        string value = raw.Trim().ToLowerInvariant();
        int slash = value.IndexOf("/@", StringComparison.Ordinal);
        if (slash >= 0) value = value[(slash + 2)..];
        int cut = value.IndexOfAny(new[] { '/', '?', '#' });
        if (cut >= 0) value = value[..cut];
        // TrimStart removes every leading `@`, which covers a bare `@handle` where no `/@` was
        // found.
        value = value.TrimStart('@');
        return value.Length is >= 1 and <= 100
            && value.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c is '_' or '-' or '.')
            ? value : null;
    }

    void IJsonOnDeserialized.OnDeserialized()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // `seen.Add` returns false on a repeat, so the first occurrence wins; Take runs after
        // de-duplication, so up to 200 distinct handles survive.
        Channels = Channels.Select(Handle).OfType<string>()
                           .Where(seen.Add).Take(MaxChannels).ToList();
    }

    public YouTube Copy()
    {
        return new YouTube { ChannelMode = ChannelMode, Channels = Channels.ToList() };
    }

    public bool Equals(YouTube? other)
    {
        return other != null
            && ChannelMode == other.ChannelMode
            && Channels.SequenceEqual(other.Channels, StringComparer.Ordinal);
    }

    public override bool Equals(object? obj) => Equals(obj as YouTube);
    /// <summary>
    /// Hashes only the count, which equal instances always share, so it stays consistent with the
    /// order-sensitive Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ChannelMode, Channels.Count);
}
