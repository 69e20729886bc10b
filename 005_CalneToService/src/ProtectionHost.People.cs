/*
 * The people's part of RemoveAll: what CalneTo wrote under each person's account. Every profile
 * the machine lists for a person has its CalneTo folder cleared (PersonalData); in each signed-in
 * person's hive, the sign-in start entry and the notification activator that point at the
 * installed CalneTo.exe are taken away, with the activator's icon (PersonalKeys). A profile that
 * can't be read is passed over and the others still go.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using CalneTo.Protection.People;
using CalneTo.Service.Ipc;

namespace CalneTo.Service;

internal sealed partial class ProtectionHost
{
    /// <summary>Where Windows lists each account's profile folder, by SID.</summary>
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>Clears each person's CalneTo folder and takes CalneTo's run entry and activator out of their hive.</summary>
    private static void RemovePersonal(ILogger logger)
    {
        using var profiles = Registry.LocalMachine.OpenSubKey(ProfileList);
        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        foreach (string sid in profiles?.GetSubKeyNames() ?? [])
        {
            if (!PersonalData.IsPerson(sid)) continue;
            try
            {
                string? profile;
                using (var account = profiles!.OpenSubKey(sid))
                    profile = account?.GetValue("ProfileImagePath") as string;
                if (profile is not null && PersonalData.FolderOf(profile) is { } folder
                    && PersonalData.Clear(folder).Outcome == PersonalData.Outcome.Partly)
                    logger.LogWarning("Some of a person's CalneTo files couldn't be removed.");
                using (var run = users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Run", true))
                    foreach (string name in run?.GetValueNames() ?? [])
                        if (run!.GetValue(name) is string value && PersonalKeys.IsCalneToRun(value, CallerCheck.InstallFolder))
                            run.DeleteValue(name, false);
                using var classes = users.OpenSubKey(sid + @"\Software\Classes\CLSID", true);
                foreach (string guid in classes?.GetSubKeyNames() ?? [])
                {
                    if (!PersonalKeys.IsGuidName(guid)) continue;
                    using (var server = classes!.OpenSubKey(guid + @"\LocalServer32"))
                        if (server?.GetValue(null) is not string line
                            || !PersonalKeys.IsCalneToActivator(line, CallerCheck.InstallFolder)) continue;
                    classes.DeleteSubKeyTree(guid, false);
                    // A profile path that isn't one gives no icon.
                    if (PersonalKeys.IconOf(profile!, guid) is { } icon) File.Delete(icon);
                }
            }
            catch (Exception e) when (e is IOException
                or UnauthorizedAccessException or SecurityException) { }
        }
    }
}
