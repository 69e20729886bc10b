using System;
using System.Collections.Generic;

namespace CalneTo.Core.Updates;

/// <summary>How version strings compare, part by part.</summary>
public static class AppVersionOrder
{
    public static bool IsNewer(string latest, string current)
    {
        var newer = Parts(latest);
        var older = Parts(current);
        if (newer.Count == 0 || older.Count == 0) return false;

        for (var i = 0; i < Math.Max(newer.Count, older.Count); i++)
        {
            var left  = i < newer.Count ? newer[i] : 0L;
            var right = i < older.Count ? older[i] : 0L;
            if (left != right) return left > right;
        }

        return false;
    }

    /// <summary>
    /// Skips one leading v, then reads digit runs joined by dots and stops at anything else, so
    /// v1.2.3-beta gives 1, 2, 3. The extra pass past the end flushes the last run, and a run too
    /// big for long becomes long.MaxValue.
    /// </summary>
    internal static List<long> Parts(string version)
    {
        var parts = new List<long>();
        if (string.IsNullOrWhiteSpace(version)) return parts;

        var text = version.Trim().AsSpan();
        if (text.Length > 0 && text[0] is 'V' or 'v') text = text.Slice(1);

        var start = -1;
        for (var i = 0; i <= text.Length; i++)
        {
            var c = i < text.Length ? text[i] : '\0';
            if (c >= '0' && c <= '9')
            {
                if (start < 0) start = i;
                continue;
            }

            if (start < 0) break;

            parts.Add(long.TryParse(text.Slice(start, i - start), out var number) ? number : long.MaxValue);
            start = -1;

            if (c != '.') break;
        }

        return parts;
    }

    public static bool Runs(string os, string minimum)
    {
        return Parts(minimum).Count == 0 || !IsNewer(minimum, os);
    }
}
