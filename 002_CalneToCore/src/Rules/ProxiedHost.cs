/*
 * Recognises host names built by translation and AMP proxies, which fold the real host into a
 * single label in front of a fixed suffix, and unfolds that label back into a normalised host
 * name.
 */
using System.Text;

namespace CalneTo.Core.Rules;

/// <summary>
/// Hosts reached through a proxy that carries the real host's name in
/// its first label.
/// </summary>
public static class ProxiedHost
{
    public static readonly string[] ProxySuffixes = [".translate.goog", ".cdn.ampproject.org"];

    /// <summary>The carried host, or null when the name isn't one</summary>
    public static string? Carried(string host)
    {
        // Suffixes are matched ordinally, so case matters.
        var suffix = ProxySuffixes.FirstOrDefault(s => host.EndsWith(s, StringComparison.Ordinal));
        if (suffix is null) return null;
        var label = host[..^suffix.Length];
        // Empty labels are rejected. So is "a.b.translate.goog", because more than one label sits
        // before the suffix.
        if (label.Length == 0 || label.Contains('.')) return null;  // glued proxies only
        return Decode(label);
    }
    
    // MARK: - internals

    internal static string? Decode(string label)
    {
        // Google's transform, "-" within a label for "." and "--" for a
        // literal hyphen (sci--hub-se.translate.goog is sci-hub.se)
        var sb = new StringBuilder(label.Length);
        for (var i = 0; i < label.Length; i++)
        {
            if (label[i] != '-') { sb.Append(label[i]); continue; }
            if (i + 1 < label.Length && label[i + 1] == '-')
            { sb.Append('-'); i++; }
            else sb.Append('.');
        }
        var decoded = sb.ToString();
        // For example, "localhost" with no single hyphen decodes to a name without a dot, and
        // gives null.
        if (!decoded.Contains('.')) return null;  // a single label carries no host
        return HostName.Normalised(decoded);
    }
}
