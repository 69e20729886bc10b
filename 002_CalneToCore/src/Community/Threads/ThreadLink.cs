/*
 * Recognizes thread links on the app's own web hosts and extracts the thread id, returning null
 * for other schemes, hosts or paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Community.Threads;

public static class ThreadLink
{
    private static readonly HashSet<string> Hosts = ["app.example", "www.app.example"];

    public static string? Parse(Uri url)
    {
        var scheme = url.Scheme.ToLowerInvariant();
        if (scheme != "https" && scheme != "http") return null;
        if (!Hosts.Contains(url.Host.ToLowerInvariant())) return null;
        // Empty segments are dropped, so doubled or trailing slashes still match. Segments after
        // the id are ignored.
        var parts = url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || parts[0] != "community" || parts[1] != "t") return null;
        var id = parts[2];
        // The id must be exactly 8 lowercase ASCII letters or digits.
        if (id.Length != 8 || !id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9')) return null;
        return id;
    }

    public static bool IsWebsite(Uri url) => Hosts.Contains(url.Host.ToLowerInvariant());
}
