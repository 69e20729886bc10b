/*
 * Connects the shared sign-in-start logic to the current user's Run key, Explorer's
 * StartupApproved entry and a note file in the data folder. Ensure decides whether this copy
 * counts as installed and passes that, the executable path and a Store to SignInStart.Ensure,
 * returning the state it reports. The Store only reads the two registry values and the note's
 * presence, writes the Run value, and replaces the note.
 */
using System;
using System.IO;
using Microsoft.Win32;
using CalneTo.Core.Tray;

namespace CalneTo.App.Services;

/// <summary>How the installed app starts at sign-in - the one wiring of
/// <see cref="SignInStart"/> to the registry and this machine's paths. The
/// installed app always keeps itself in the startup list; a portable one
/// keeps nothing there, or it would start at sign-in forever after its
/// folder is deleted.</summary>
internal static class SignInStartLink
{
    /// <summary>The note whose presence the store reports when it reads.</summary>
    private static string NotePath => Path.Combine(AppInfo.DataFolder, "sign-in-start.json");

    /// <summary>The state left behind now - what the tray shows before the
    /// guard has run, so the row never says something other than what the
    /// registry holds while the guard is still reading.</summary>
    public static SignInStart.State Ensure()
    {
        try
        {
            // All three conditions must hold, so the empty path passed below only ever goes with
            // installed being false.
            var installed = AppInfo.Installed &&
                            OnGuardMemory.Reached() is not null &&
                            Environment.ProcessPath is not null;
            return SignInStart.Ensure(new Store(), installed, Environment.ProcessPath ?? "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Startup registration is an extra convenience on top of the
            // update safety floor. A broken registry hive, Group Policy
            // lock, or read-only environment must not turn launch into a
            // failure; the next successful Ensure pass can repair it.
            return SignInStart.State.Off;
        }
    }

    private sealed class Store : SignInStart.IStore
    {
        public SignInStart.Reading Read()
        {
            // Both keys open read-only; a missing key gives null, and the reading then carries
            // null for that value instead of failing.
            using var run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            using var approved = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run");
            // A value of some other registry type reads as null through the as casts, the same as
            // an absent one.
            return new SignInStart.Reading(
                run?.GetValue("CalneTo") as string,
                approved?.GetValue("CalneTo") as byte[],
                File.Exists(NotePath));
        }

        public void WriteRun(string data)
        {
            // CreateSubKey opens the key or creates it, so writing works even when the Run key is
            // absent.
            using var run = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", writable: true);
            run.SetValue("CalneTo", data, RegistryValueKind.String);
        }

        public void Note()
        {
            var path = NotePath;
            // Writing a sibling file and moving it over the note replaces the note in one step
            // rather than truncating and refilling it.
            var temporary = path + ".new";
            File.WriteAllText(temporary, $"{{\"written\":\"{DateTimeOffset.UtcNow:O}\"}}");
            File.Move(temporary, path, overwrite: true);
        }
    }
}
