/*
 * Decides whether registry values under a person's account belong to the installed app. Each check
 * depends on IsInstalledCalneTo: a path counts only if it names CalneTo.exe directly inside the
 * install folder. IsCalneToRun applies it to a startup entry, and IsCalneToActivator applies it to a
 * notification activator's command line. IsGuidName and IconOf find the matching icon file from a
 * key name in braces.
 */
namespace CalneTo.Protection.People;

/// <summary>
/// Recognises what CalneTo registered under a person's account — its sign-in start entry and
/// its notification activator — and only where it points at the installed CalneTo.exe.
/// </summary>
public static class PersonalKeys
{
    /// <summary>Whether <paramref name="path"/> is a real CalneTo.exe in our own install folder.</summary>
    /// <remarks>
    /// A path that points anywhere else is not ours, even when it ends in CalneTo.exe.
    /// </remarks>
    public static bool IsInstalledCalneTo(string path, string installFolder)
    {
        // Both paths must be fully qualified, so neither side is resolved against the current
        // directory.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathFullyQualified(path) || !System.IO.Path.IsPathFullyQualified(installFolder))
        {
            return false;
        }
        string given, ours;
        try
        {
            given = System.IO.Path.GetFullPath(path);
            // Separators at the end are trimmed so they compare equal to GetDirectoryName's
            // result. For example, a path of C:\Apps\CalneTo\..\CalneTo\calneto.EXE with an install
            // folder of C:\Apps\CalneTo\ becomes C:\Apps\CalneTo and calneto.EXE, and both comparisons
            // pass.
            ours = System.IO.Path.GetFullPath(installFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.NotSupportedException or System.IO.PathTooLongException)
        {
            return false;
        }
        // Only the direct parent counts, so CalneTo.exe in a subfolder of the install folder is
        // refused.
        return string.Equals(System.IO.Path.GetDirectoryName(given), ours, System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(System.IO.Path.GetFileName(given), "CalneTo.exe", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a startup entry's value starts CalneTo on sign-in and points at a real one.
    /// </summary>
    public static bool IsCalneToRun(string value, string installFolder)
    {
        // Both checks must hold; the entry is only recognised when the second one confirms the
        // path it gives.
        return Core.Tray.SignInStart.IsCalneTo(value) && IsInstalledCalneTo(Core.Tray.SignInStart.PathOf(value), installFolder);
    }

    /// <summary>
    /// Whether a Notifications key is the COM activator CalneTo registered for itself, whose
    /// <c>LocalServer32</c> is written as <c>"&lt;exe&gt;" ----AppNotificationActivated:</c>.
    /// </summary>
    public static bool IsCalneToActivator(string localServer, string installFolder)
    {
        if (string.IsNullOrWhiteSpace(localServer))
        {
            return false;
        }
        string command = localServer.Trim();
        string exe, rest;
        // A quoted executable ends at the closing quote. An unquoted one ends at the first space,
        // so an unquoted path with a space in it is cut short and then fails the install check.
        if (command.StartsWith('"'))
        {
            int close = command.IndexOf('"', 1);
            if (close < 0)
            {
                return false;
            }
            exe = command.Substring(1, close - 1);
            rest = command.Substring(close + 1);
        }
        else
        {
            int space = command.IndexOf(' ');
            exe = space < 0 ? command : command.Substring(0, space);
            rest = space < 0 ? "" : command.Substring(space);
        }
        // For example, "C:\Apps\CalneTo\CalneTo.exe" ----AppNotificationActivated: splits into that
        // path and the flag, and leading spaces after the quote are trimmed before the prefix
        // test.
        return IsInstalledCalneTo(exe, installFolder) && rest.Trim().StartsWith("----AppNotificationActivated:", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether a name is a GUID written in braces.</summary>
    public static bool IsGuidName(string name)
    {
        // 38 is 32 hex digits, four hyphens and two braces, so a GUID without braces or with extra
        // text is refused before parsing.
        return name != null && name.Length == 38 && name[0] == '{' && name[37] == '}' && System.Guid.TryParse(name, out _);
    }

    /// <summary>Where that icon is, for a profile path it is; <c>null</c> for a profile path it is not.</summary>
    public static string IconOf(string profile, string guidName)
    {
        // Requiring the braced GUID form keeps separators or .. out of the file name that is
        // combined below.
        if (string.IsNullOrWhiteSpace(profile) || !System.IO.Path.IsPathFullyQualified(profile) || !IsGuidName(guidName))
        {
            return null;
        }
        return System.IO.Path.Combine(profile, "AppData", "Local", "Microsoft", "WindowsAppSDK", guidName + ".png");
    }

    /// <summary>What is still there, which is enough to ask a person to finish.</summary>
    /// <param name="Run">Startup entries.</param>
    /// <param name="Registrations">Other registrations, such as the COM activator.</param>
    public readonly record struct Taken(int Run, int Registrations);
}
