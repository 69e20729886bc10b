/*
 * Turns raw text into a lowercase host name checked for length, label size and characters. It also
 * lists the host with every parent domain, so that suffix rules can be looked up one by one.
 */
namespace CalneTo.Core.Rules;

/// Host-name normalisation and the suffix walk used by rule matching.
public static class HostName
{
    /// RFC 1035 limit for a host name.
    public const int MaxLength = 253;

    /// Normalised host name, or null when the text cannot be one.
    public static string? Normalised(string? raw)
    {
        if (raw is null) return null;
        var host = raw.Trim().ToLowerInvariant();
        // Only one trailing dot is removed: "a.com." becomes "a.com", while "a.com.." keeps a dot
        // and fails on its empty last label.
        if (host.EndsWith('.')) host = host[..^1];
        if (host.Length == 0 || host.Length > MaxLength) return null;
        int labelLength = 0;
        foreach (var ch in host)
        {
            if (ch == '.')
            {
                if (labelLength == 0) return null;                             // empty label
                labelLength = 0;
                continue;
            }
            if (!(char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_')) return null;
            if (++labelLength > 63) return null;
        }
        return labelLength == 0 ? null : host;
    }

    /// The host followed by each suffix left of it: "a.b.c" -> "a.b.c", "b.c", "c".
    public static List<string> Suffixes(string host)
    {
        // The order is longest first and includes the top-level label; a host with no dot gives
        // just itself.
        var result = new List<string> { host };
        int dot = host.IndexOf('.');
        while (dot >= 0)
        {
            result.Add(host[(dot + 1)..]);
            dot = host.IndexOf('.', dot + 1);
        }
        return result;
    }
}
