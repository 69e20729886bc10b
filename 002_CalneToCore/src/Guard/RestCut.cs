/*
 * Decides whether a resting Store app is ended rather than suspended. Any missing input ends it:
 * no package family, or a path or Windows folder that does not normalize. Otherwise the
 * executable's folder is compared as text with the Windows folder and its System32 and SysWOW64
 * subfolders, and only an exact match allows suspending.
 */
namespace CalneTo.Core.Guard;

/// <summary>
/// The cut fallback rule (spec §7.6): a resting Store app is ended instead of suspended when its
/// session cannot be suspended — a family-less launch, or an executable that does not sit directly in
/// the Windows folder, System32 or SysWOW64.
/// </summary>
public static class RestCut
{
    /// <summary>
    /// True when a Store app must be ended instead of suspended: no family, an unanswerable path, or an
    /// executable whose containing folder is none of the normalized %WINDIR%, %WINDIR%\System32 or
    /// %WINDIR%\SysWOW64 — a lexical, case-insensitive comparison.
    /// </summary>
    public static bool Cuts(WindowsApp app, string windowsFolder)
    {
        ArgumentNullException.ThrowIfNull(app);
        if (app.PackageFamily is null) return true; //a family-less session cannot be suspended
        string? exe = WindowsApps.Normalize(app.Path), windows = WindowsApps.Normalize(windowsFolder);
        if (exe is null || windows is null) return true; //unanswerable — cut
        int slash = exe.LastIndexOf('\\');
        // The containing folder is the text before the last backslash; C:\Windows\System32\x.exe
        // gives C:\Windows\System32. A deeper subfolder therefore never equals its parent and is
        // cut.
        string containing = slash <= 0 ? exe : exe[..slash];
        return !Same(containing, windows) && !Same(containing, windows + @"\System32")
            && !Same(containing, windows + @"\SysWOW64");
    }

    /// <summary>Case-insensitive ordinal comparison (no file system is consulted).</summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
