/*
 * Picks the program to start for a locked browser from candidate paths and registered open
 * commands. A candidate counts when, once its quotes and arguments are stripped, it names the
 * browser's own program file and that file exists. Candidates are read only as far as the first
 * one that counts.
 */
using CalneTo.Core.Extension;

namespace CalneTo.App.Services;

/// <summary>Chooses which program file starts a browser.</summary>
internal static class BrowserLaunch
{
    /// <summary>The first candidate that is the browser's own program and exists, or null.</summary>
    public static string? Choose(LockedBrowser browser, IEnumerable<string?> candidates)
    {
        var program = Path.GetFileName(LockedBrowsers.Program(browser));
        foreach (var candidate in candidates)
        {
            if (ProgramOf(candidate) is not { } path) continue;
            if (string.Equals(Path.GetFileName(path), program, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                return path;
        }
        return null;
    }

    /// <summary>The program part of a path or command line: the quoted part, or up to ".exe".</summary>
    private static string? ProgramOf(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        line = line.Trim();
        if (line.StartsWith('"'))
        {
            var close = line.IndexOf('"', 1);
            return close > 1 ? line[1..close] : null;
        }
        var exe = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe < 0 ? line : line[..(exe + 4)];
    }
}
