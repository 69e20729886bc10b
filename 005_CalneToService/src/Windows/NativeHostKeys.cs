/*
 * Manages the machine-wide Native Messaging host registrations and reads browser and machine
 * policy state from the registry. Ensure, Registered and Remove walk every registration in
 * NativeHostRegistration.Keys in both the 64-bit and 32-bit registry views, writing or comparing
 * each key's default value against the path of the matching file in the host folder. Shadowed
 * scans the loaded user hives for registrations that IsShadow judges to stand in front of the
 * host. Managed looks for a domain, a cloud join or a device management enrollment, and KeepsOut
 * hands ManagedBrowsers readers over the browser's HKLM policy key. Read failures become an empty
 * or false answer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;
using CalneTo.Core.Extension;
using CalneTo.Service.Ipc;

namespace CalneTo.Service.Windows;

/// <summary>
/// Where CalneTo's Native Messaging host is registered for the browsers, and the browser policy state
/// the service reads.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class NativeHostKeys
{
    /// <summary>
    /// The Native Messaging host's folder.
    /// </summary>
    public static string Folder => Path.Combine(CallerCheck.InstallFolder, "Browsers");

    public static string HostPath => Path.Combine(Folder, "calneto-nmh.exe");

    /// <summary>
    /// Both views are handled, so 64-bit and 32-bit readers of HKLM each find the registration.
    /// </summary>
    private static readonly RegistryView[] Views = [RegistryView.Registry64, RegistryView.Registry32];

    /// <summary>
    /// Points the browsers at the host, where something else has taken a name, puts CalneTo's back.
    /// </summary>
    /// <returns>The number of registrations that had to be written.</returns>
    public static int Ensure()
    {
        if (!File.Exists(HostPath))
            return 0; // the core files are not here yet, nothing to point them at

        // Counts writes across both views, e.g. three registrations that are wrong in both views
        // give 6.
        var corrected = 0;

        foreach (var view in Views)
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

            foreach (var (registration, file) in NativeHostRegistration.Keys)
            {
                var destination = Path.Combine(Folder, file);

                // CreateSubKey makes a missing registration key, so a missing key is written like
                // a wrong one.
                using var key = machine.CreateSubKey(registration, true)!;

                // A value that already matches, ignoring case, is left as it is and not counted.
                if (string.Equals(key.GetValue(null) as string, destination, StringComparison.OrdinalIgnoreCase))
                    continue;

                key.SetValue(null, destination, RegistryValueKind.String);

                corrected++;
            }
        }

        return corrected;
    }

    /// <summary>
    /// Whether every machine-wide registration, in both registry views, points at CalneTo's host.
    /// </summary>
    public static bool Registered()
    {
        foreach (var view in Views)
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

            foreach (var (registration, file) in NativeHostRegistration.Keys)
            {
                var destination = Path.Combine(Folder, file);

                using var key = machine.OpenSubKey(registration);

                // A missing key reads as null, fails the comparison and makes the answer false.
                if (!string.Equals(key?.GetValue(null) as string, destination, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }

        return true;
    }

    public static void Remove()
    {
        foreach (var view in Views)
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

            foreach (var (registration, _) in NativeHostRegistration.Keys)
                machine.DeleteSubKeyTree(registration, throwOnMissingSubKey: false);
        }
    }

    /// <summary>
    /// The browsers for which a user's own registration, in any loaded user hive, stands in front of
    /// CalneTo's host.
    /// </summary>
    public static HashSet<LockedBrowser> Shadowed()
    {
        var browsers = new HashSet<LockedBrowser>();

        try
        {
            // Only hives loaded under HKEY_USERS are seen.
            foreach (var sid in Registry.Users.GetSubKeyNames())
            {
                // a user profile's hive, not its classes hive
                if (!(sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) ||
                      sid.StartsWith("S-1-12-1-", StringComparison.Ordinal)) ||
                    sid.EndsWith("_Classes", StringComparison.Ordinal))
                {
                    continue;
                }

                foreach (var file in NativeHostRegistration.UserKeys)
                {
                    using var key = Registry.Users.OpenSubKey($@"{sid}\{file}");

                    if (key is null)
                        continue;

                    // ReadSmall is passed as the way to read a file the registration names.
                    if (NativeHostRegistration.IsShadow(key.GetValue(null) as string, ReadSmall, HostPath))
                        browsers.UnionWith(NativeHostRegistration.Shadows(file));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }

        return browsers;
    }

    private static string? ReadSmall(string path)
    {
        try
        {
            var file = new FileInfo(path);

            // Files of 64 KiB or more, and missing ones, read as null.
            return file.Exists && file.Length < 65536 ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                           or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether someone else's policy is already shaping this machine: a domain, a cloud domain join or a
    /// device management enrollment.
    /// </summary>
    public static bool Managed()
    {
        try
        {
            // A non-empty domain name is enough to count as managed.
            if (!string.IsNullOrEmpty(IPGlobalProperties.GetIPGlobalProperties().DomainName))
                return true;

            using var join = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo");

            // Any subkey under JoinInfo counts as a cloud domain join.
            if (join is { SubKeyCount: > 0 })
                return true;

            // an enrollment with a provider, in state 1
            using var enrollments = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments");

            foreach (var name in enrollments?.GetSubKeyNames() ?? [])
            {
                // enrollments cannot be null here, because a null key makes the loop run over an
                // empty array.
                using var enrollment = enrollments!.OpenSubKey(name);

                // Needs a non-empty ProviderID and an EnrollmentState stored as an int equal to 1.
                if (enrollment?.GetValue("ProviderID") is string provider && provider.Length > 0 &&
                    enrollment.GetValue("EnrollmentState") is int state && state == 1)
                {
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException
                                           or NetworkInformationException) { }

        // Also reached when a read throws, so unreadable state counts as not managed.
        return false;
    }

    /// <summary>
    /// Whether the browser's machine policy keeps out what <see cref="ManagedBrowsers"/> checks for.
    /// </summary>
    /// <returns>
    /// False too where the policy cannot be read.
    /// </returns>
    public static bool KeepsOut(LockedBrowser browser)
    {
        var key = ManagedBrowsers.PolicyKey(browser);

        try
        {
            return ManagedBrowsers.KeepsOut(
                browser,
                name =>
                {
                    // Reads a list policy: every string value under the named subkey, and an empty
                    // list when the subkey is absent.
                    using var entries = Registry.LocalMachine.OpenSubKey($@"{key}\{name}");

                    return entries is null
                               ? []
                               :
                               [
                                   .. entries.GetValueNames().Select(entry => entries.GetValue(entry)).OfType<string>()
                               ];
                },
                name =>
                {
                    using var set = Registry.LocalMachine.OpenSubKey(key);

                    // Reads a single policy value. A multi-string value is joined with newlines,
                    // e.g. ["a", "b"] gives "a\nb", and a missing value gives null.
                    return set?.GetValue(name) as string ?? (set?.GetValue(name) as string[] is { } list ? string.Join("\n", list) : null);
                });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // An unreadable policy answers false, as the returns note says.
            return false;
        }
    }
}
