/*
 * Decides which windows the guard must leave alone and what key an app's allowance is stored
 * under, working only from strings the caller supplies. IdFor builds a prefixed key from a package
 * family, from signer details, or from a path. The exemption checks (IsNeverRested, IsSystemApp,
 * IsSosReach) compare a WindowsApp's path and package family against the install and Windows
 * folders. Every path comparison first goes through Normalize, so both sides have one shape: an
 * upper-case drive letter, backslashes, and no '.' or '..' segments. Normalize returns null for
 * anything relative or malformed, and every check treats null as no match.
 */
namespace CalneTo.Core.Guard;

/// <summary>
/// Pure rules about the Windows shell's own windows. Nothing in this file
/// touches an API: every caller that asks "is that window one we must not
/// close" gets the same answer from one place.
/// </summary>
public static class WindowsApps
{
    /// <summary>
    /// An app from a package. The prefix keeps <see cref="IdFor"/>'s three
    /// shapes from colliding.
    /// </summary>
    public const string PackagedPrefix = "pkg:";

    /// <summary>
    /// A signed program, keyed by who signed it, its product name and its
    /// original file name.
    /// </summary>
    public const string SignedPrefix = "exe:";

    /// <summary>
    /// A path, for the programs neither of the above applies to.
    /// </summary>
    public const string PathPrefix = "path:";

    /// <summary>
    /// The identity of the Phone Link package.
    /// </summary>
    public const string PhoneLink = "pkg:Microsoft.YourPhone_8wekyb3d8bbwe";

    /// <summary>
    /// The identity an app's allowance keys on, namespaced by kind so the
    /// three kinds of key cannot collide: the package family when there is
    /// one, else the signer with product and original file name when all
    /// three are known, else the normalised, lower-cased path.
    /// </summary>
    public static string IdFor(string path, string? signer, string? packageFamily, string? product = null, string? originalFile = null)
    {
        // The null check comes before the package and signer branches, so a null path throws even
        // when those branches would not use it.
        ArgumentNullException.ThrowIfNull(path);
        // The package family wins over every other detail, so a packaged app keeps one key
        // wherever it is installed.
        if (WindowsApp.Blank(packageFamily) is { } family)
        {
            return PackagedPrefix + family;
        }

        // All three signer parts must be present. If any one is missing, the key falls back to the
        // path rather than using a partial signer key.
        if (WindowsApp.Blank(signer) is { } publisher && Part(product) is { } name && Part(originalFile) is { } file)
        {
            // Only product and file pass through Part, so only they are cleaned and lower-cased
            // here. For example, product 'Tool' and file 'Tool.EXE' end the key in
            // '/tool/tool.exe'.
            return SignedPrefix + publisher + "/" + name + "/" + file;
        }

        // When Normalize rejects the path, the trimmed raw text is used instead, so every path
        // still yields a key. For example, 'c:/Apps/./Tool.exe' normalises to 'C:\Apps\Tool.exe'
        // and ends as 'path:c:\apps\tool.exe'.
        return PathPrefix + (Normalize(path) ?? path.Trim()).ToLowerInvariant();
    }

    /// <summary>
    /// One component of a <see cref="SignedPrefix"/> key: null characters
    /// become spaces, '/' and '\' (the separators) become spaces, and the
    /// text is lower-cased.
    /// </summary>
    static string? Part(string? name)
    {
        // Null characters are replaced before Blank sees the name.
        var text = WindowsApp.Blank(name?.Replace('\0', ' '));
        // Replacing the separators stops a component from adding extra '/' segments, so the three
        // parts of a signed key stay distinguishable.
        return text?.Replace('/', ' ').Replace('\\', ' ').ToLowerInvariant();
    }

    /// <summary>
    /// Packaged apps whose windows are trusted when they run from the
    /// WindowsApps install folder; see <see cref="IsSosReach"/>.
    /// </summary>
    public static readonly IReadOnlySet<string> SosReach = new HashSet<string>(StringComparer.Ordinal)
    {
        PhoneLink,
    };

    /// <summary>
    /// File names of the shell's own programs, compared case-insensitively.
    /// They only count when they run from the Windows folder itself.
    /// </summary>
    public static readonly IReadOnlySet<string> WindowsParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // The shell's own screens.
        "explorer.exe", "LogonUI.exe", "consent.exe", "LockApp.exe", "ctfmon.exe",
        "TextInputHost.exe", "ShellExperienceHost.exe", "StartMenuExperienceHost.exe",
        "SearchHost.exe", "SearchApp.exe", "SystemSettings.exe",
        "ApplicationFrameHost.exe", "Narrator.exe", "osk.exe", "Magnify.exe",
        "sethc.exe", "utilman.exe", "ShellHost.exe", "CredentialUIBroker.exe",

        // The desktop window manager and the shell infrastructure host.
        "dwm.exe", "sihost.exe",
    };

    /// <summary>
    /// These suffixes are matched against the end of a package family. IsSystemApp and IsSystemId
    /// share them, so the app check and the id check agree.
    /// </summary>
    static readonly string[] MicrosoftPublisherIds =
    [
        "_8wekyb3d8bbwe",
        "_cw5n1h2txyewy",
    ];

    /// <summary>
    /// The programs that are never rested no matter what the rest list says:
    /// anything inside the install folder, and the shell's own parts running
    /// from the Windows folder.
    /// </summary>
    public static bool IsNeverRested(WindowsApp app, string installFolder, string windowsFolder)
    {
        // && binds tighter than ||, so a shell file name counts only together with its folder,
        // while anything inside the install folder is exempt on its own. An explorer.exe in a
        // download folder is not exempt.
        ArgumentNullException.ThrowIfNull(app);
        return IsInside(app.Path, installFolder)
            || WindowsParts.Contains(FileName(app.Path)) && IsInWindowsOwnFolder(app.Path, windowsFolder);
    }

    /// <summary>
    /// Whether an app is part of the machine rather than something the user
    /// installed - packages whose publisher id is Microsoft's own, or a
    /// program running out of the Windows folder's own directories.
    /// </summary>
    public static bool IsSystemApp(WindowsApp app, string windowsFolder)
    {
        ArgumentNullException.ThrowIfNull(app);
        // Only the ending of the package family is checked. A packaged app without a matching
        // suffix still gets the folder test below.
        if (app.PackageFamily is { } family)
        {
            foreach (var id in MicrosoftPublisherIds)
            {
                if (family.EndsWith(id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return IsInWindowsOwnFolder(app.Path, windowsFolder);
    }

    /// <summary>
    /// The identity-only mirror of <see cref="IsSystemApp"/>: a packaged id
    /// whose publisher id is Microsoft's own.
    /// </summary>
    public static bool IsSystemId(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        // Signed and path ids never match here because they carry a different prefix.
        return id.StartsWith(PackagedPrefix, StringComparison.OrdinalIgnoreCase)
            && MicrosoftPublisherIds.Any(p => id.EndsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether an app is one of <see cref="SosReach"/>, identified by its
    /// package family, and runs from inside the WindowsApps folder on the
    /// Windows drive.
    /// </summary>
    public static bool IsSosReach(WindowsApp app, string windowsFolder)
    {
        ArgumentNullException.ThrowIfNull(app);
        // All three conditions must hold: the id is listed, the app has a package family, and the
        // id is exactly that family with the prefix. So a listed id only counts when it comes from
        // the app's own package family.
        if (!SosReach.Contains(app.Id)
            || app.PackageFamily is null
            || !string.Equals(PackagedPrefix + app.PackageFamily, app.Id, StringComparison.Ordinal))
        {
            return false;
        }

        // The WindowsApps folder is taken on the same drive as the Windows folder: for
        // 'c:\Windows' the check is against 'C:\Program Files\WindowsApps'. A UNC Windows folder
        // has no ':' at index 1, so it yields false.
        var windows = Normalize(windowsFolder);
        return windows is { Length: >= 2 }
            && windows[1] == ':'
            && IsInside(app.Path, windows[..2] + "\\Program Files\\WindowsApps");
    }

    /// <summary>
    /// Whether a program sits directly in the Windows folder, in its
    /// System32, SysWOW64 or ImmersiveControlPanel, or in an immediate child
    /// of its SystemApps folder - case-insensitively, with '\' and '/'
    /// interchangeable. Anything else inside the Windows folder gets no
    /// exemption.
    /// </summary>
    public static bool IsInWindowsOwnFolder(string path, string windowsFolder)
    {
        // If either path fails to normalise, there is no exemption.
        if (Normalize(path) is not { } normal || Normalize(windowsFolder) is not { } windows)
        {
            return false;
        }

        // A bare root such as 'C:', which Normalize returns without a backslash, is rejected here.
        var cut = normal.LastIndexOf('\\');
        if (cut <= 0)
        {
            return false;
        }

        // The containing folder is compared for equality, not as a prefix. So
        // 'C:\Windows\System32\drivers\x.exe' fails, because its folder is System32\drivers.
        var folder = normal[..cut];
        // For 'C:\Windows\SystemApps\Shell\a.exe' the folder is '...\SystemApps\Shell', which
        // passes. The length check demands a non-empty child name, and the IndexOf check rejects
        // any deeper folder.
        return Same(folder, windows)
            || Same(folder, windows + "\\System32")
            || Same(folder, windows + "\\SysWOW64")
            || Same(folder, windows + "\\ImmersiveControlPanel")
            // Only an immediate child of SystemApps.
            || folder.StartsWith(windows + "\\SystemApps\\", StringComparison.OrdinalIgnoreCase)
                && folder.Length > windows.Length + "\\SystemApps\\".Length
                && folder.IndexOf('\\', windows.Length + "\\SystemApps\\".Length) < 0;
    }

    /// <summary>
    /// Whether <paramref name="path"/> lies strictly inside
    /// <paramref name="folder"/> (the folder itself does not count).
    /// Case-insensitive, with '\' and '/' interchangeable.
    /// </summary>
    internal static bool IsInside(string path, string folder)
    {
        // Length greater than the parent plus one ensures at least one character after the
        // separator. With the root 'C:' the prefix is 'C:\', so every path on that drive counts as
        // inside.
        return Normalize(path) is { } normal
            && Normalize(folder) is { } parent
            && normal.Length > parent.Length + 1
            && normal.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The final component of a path, whichever separator shapes it.</summary>
    internal static string FileName(string path)
    {
        // Both separators are searched because IsNeverRested passes the raw, unnormalised path
        // here.
        var cut = path.LastIndexOfAny(['\\', '/']);
        return (cut < 0 ? path : path[(cut + 1)..]).Trim();
    }

    /// <summary>
    /// The comparison form of a path: the "\\?\" and "\\.\" prefixes are
    /// stripped, '/' is folded to '\', the drive letter is uppercased, and
    /// '.' and '..' components are resolved textually. Null for blank and
    /// relative paths, malformed UNC roots, and a '..' that would climb above
    /// the root. A root-only path returns the root itself.
    /// </summary>
    internal static string? Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var full = path.Trim().Replace('/', '\\');
        // The UNC long form is rewritten to a plain UNC path before the generic prefix strip.
        // Otherwise that strip would leave 'UNC\srv\share', which fails both root tests and
        // returns null.
        if (full.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            // For example, '\\?\UNC\srv\share\a' becomes '\\srv\share\a'.
            full = @"\\" + full[8..];
        }
        else if (full.StartsWith(@"\\?\", StringComparison.Ordinal) || full.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            full = full[4..];
        }

        string root;
        string rest;
        // Only drive paths with a separator after the colon are accepted. 'C:' alone and 'C:foo'
        // fall through to null.
        if (full.Length >= 3 && char.IsAsciiLetter(full[0]) && full[1] == ':' && full[2] == '\\')
        {
            var drive = char.ToUpperInvariant(full[0]);
            root = drive + @":";
            rest = full[3..];
        }
        else if (full.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // Splitting into at most three pieces separates server, share and remainder:
            // '\\srv\share\a\b' gives 'srv', 'share' and 'a\b'.
            var share = full[2..].Split('\\', 3);
            // A missing server or share, as in '\\srv' or '\\\share', counts as malformed.
            if (share.Length < 2 || share[0].Length == 0 || share[1].Length == 0)
            {
                return null;
            }

            root = @"\\" + share[0] + @"\" + share[1];
            rest = share.Length > 2 ? share[2] : "";
        }
        else
        {
            return null;
        }

        var parts = new List<string>();
        foreach (var part in rest.Split('\\'))
        {
            // Empty and '.' segments drop out, which also collapses doubled and trailing
            // separators.
            if (part.Length == 0 || part == ".")
            {
                continue;
            }

            if (part == "..")
            {
                // A '..' with nothing left to pop returns null rather than stopping at the root,
                // so 'C:\a\..\..' is null.
                if (parts.Count == 0)
                {
                    return null;
                }

                parts.RemoveAt(parts.Count - 1);
            }
            else
            {
                parts.Add(part);
            }
        }

        // 'C:\' and 'C:\.' both give 'C:' with no trailing separator. IsInside relies on this when
        // it appends '\'.
        return parts.Count == 0 ? root : root + @"\" + string.Join('\\', parts);
    }

    static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

}
