/*
 * Gathers the facts about this running copy that the services share: its short version and
 * edition, whether it runs from the installer's folder, the per-user data folder, and a random
 * device id kept in that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CalneTo.Core.Updates;

namespace CalneTo.App.Services;

/// <summary>Where this app is running and what it is.</summary>
public static class AppInfo
{
    /// <summary>Three numbers - the only version a person can act on. The
    /// fourth, the build count, is left out.</summary>
    public static string Version
    {
        get
        {
            var v = typeof(AppInfo).Assembly.GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Whether this build is a release edition.</summary>
    public static bool Release => Build.Release;

    /// <summary>True when the executable sits under Program Files - where the
    /// installer puts it.</summary>
    public static bool Installed =>
        AppContext.BaseDirectory.StartsWith(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CalneTo") + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Where this PC keeps time and account state. LocalAppData either
    /// way, because an installed app's folder is not writable and a portable
    /// one's may move.</summary>
    public static string DataFolder
    {
        get
        {
            // The folder is created on every read, so a caller can write into the returned path
            // straight away.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalneTo");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>Stable random identity for this PC's purchases, unlocks, and
    /// sync. Never the Windows machine id - opaque and meaningless to anyone
    /// who does not hold this account.</summary>
    public static string DeviceId
    {
        get
        {
            var file = Path.Combine(DataFolder, "device-id");
            try
            {
                // The file is read on every access; content is only accepted when it is 8 to 64
                // characters of ASCII letters, digits, hyphens or underscores.
                var id = File.ReadAllText(file).Trim();
                if (id.Length is >= 8 and <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
                    return id;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // A missing or rejected id is replaced by 32 hex digits, which then passes the check
            // above on later reads.
            var fresh = Guid.NewGuid().ToString("N");
            File.WriteAllText(file, fresh);
            return fresh;
        }
    }

    /// <summary>The exact build of this app, with the edition named in the
    /// assembly's metadata.</summary>
    public static AppBuild Build { get; } = AppBuild.From(
        typeof(AppInfo).Assembly.GetName().Version,
        typeof(AppInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "CalneToEdition")?.Value);
}
