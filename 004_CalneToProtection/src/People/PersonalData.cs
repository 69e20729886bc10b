/*
 * Deletes what the app wrote into one person's local app-data folder, and reports how that went.
 * IsPerson and FolderOf pick out an account and its folder, and Clear does the removal. Clear will
 * not touch a folder that is a link or that holds none of the names in Signs. Otherwise Empty
 * walks the tree depth first and counts what it removed and what it left, Remove deletes one entry
 * at a time, and Clear takes the folder itself only when nothing inside it stayed behind.
 */
using System.Linq;

namespace CalneTo.Protection.People;

/// <summary>
/// Takes out what CalneTo wrote about whoever this is, and leaves it as if they had never been
/// here.
/// </summary>
public static class PersonalData
{
    /// <summary>
    /// Whether a SID is a person's account.
    ///
    /// <c>S-1-5-21-</c> is an account on a computer or a domain; <c>S-1-12-1-</c> is an
    /// account that Microsoft accounts and Entra have.
    /// </summary>
    public static bool IsPerson(string sid)
    {
        // Both prefixes are compared ordinally, so case matters and a SID in lower case is not
        // counted as a person.
        return sid.StartsWith("S-1-5-21-", System.StringComparison.Ordinal) || sid.StartsWith("S-1-12-1-", System.StringComparison.Ordinal);
    }

    /// <summary>Where that account's folder is, or <c>null</c> for a profile path that is not one.</summary>
    public static string FolderOf(string profile)
    {
        // A relative profile path is refused, so the result can never be resolved against the
        // process's current directory.
        if (string.IsNullOrWhiteSpace(profile) || !System.IO.Path.IsPathFullyQualified(profile))
        {
            return null;
        }
        return System.IO.Path.Combine(profile, "AppData", "Local", "CalneTo");
    }

    /// <summary>
    /// Every name that CalneTo writes into that folder.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Signs { get; } =
    [
        "device-id",
        "first-run.json",
        "WebView2",
        "appearance.txt",
        "streak-sync.json",
        "streak-kept.json",
        "streak.json",
        "on-guard.txt",
        "daily-log.json",
        "journey-marks.json",
        "kip-outbox.json",
        "sos.json",
        "learn-progress.json",
        "garden-rows.json",
        "garden-global.json",
        "today-morning.txt",
        "challenge-notes.json",
        "agent-error.txt",
        "app-error.txt",
        "agent-trace.txt",
        "community",
        "moments",
        "slips",
        "learn",
        "debug",
        "reminders.json",
        "sign-in-start.json",
    ];

    /// <summary>Empty the folder, and remove it if that is all there was.</summary>
    public static PersonalData.Result Clear(string folder)
    {
        // A null folder throws, while a missing folder is reported as NotThere with both counts at
        // zero.
        System.ArgumentNullException.ThrowIfNull(folder);
        var dir = new System.IO.DirectoryInfo(folder);
        if (!dir.Exists)
        {
            return new Result(Outcome.NotThere, 0, 0);
        }
        // The link test comes first, so a folder that is a link is never listed or emptied
        // through.
        if (dir.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint) || !IsCalneTo(dir))
        {
            return new Result(Outcome.NotCalneTo, 0, 0);
        }
        int removed = 0;
        int left = 0;
        // Both counts include entries in nested subfolders, not only the top level.
        Empty(dir, ref removed, ref left);
        // The folder itself is only tried when nothing stayed inside it, and it then counts once
        // more on whichever side it lands. For example, two files removed and one locked gives
        // Empty 2 and 1, then the folder is not tried and Left becomes 2, so the outcome is
        // Partly.
        if (left == 0 && Remove(dir))
        {
            removed++;
        }
        else
        {
            left++;
        }
        return new Result(left == 0 ? Outcome.Cleared : Outcome.Partly, removed, left);
    }

    /// <summary>
    /// The thing being taken out is CalneTo's own folder, and nobody else's: it holds at least
    /// one of the names CalneTo writes.
    /// </summary>
    private static bool IsCalneTo(System.IO.DirectoryInfo folder)
    {
        try
        {
            // Only the folder's own entries are checked, not its subfolders, and one
            // case-insensitive match anywhere in Signs is enough.
            return folder.EnumerateFileSystemInfos().Any(e => Signs.Contains(e.Name, System.StringComparer.OrdinalIgnoreCase));
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Cannot be looked at, so it cannot be checked either, and
            // nothing is taken out on that.
            return false;
        }
    }

    /// <summary>
    /// Keep going past a failure — a file that is locked somewhere is no reason to leave the
    /// rest of it behind. A subfolder that will not empty is left in place.
    /// </summary>
    private static void Empty(System.IO.DirectoryInfo folder, ref int removed, ref int left)
    {
        System.Collections.Generic.List<System.IO.FileSystemInfo> entries;
        try
        {
            // A folder that cannot be listed is left alone and counted as left.
            entries = folder.EnumerateFileSystemInfos().ToList();
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Nothing in an unlistable folder is counted one by one; the whole folder adds exactly
            // one to left.
            left++;
            return;
        }
        foreach (var entry in entries)
        {
            // Linked subfolders are not descended into; they fall through to Remove and go as a
            // single entry.
            bool linked = entry.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint);
            if (entry is System.IO.DirectoryInfo dir && !linked)
            {
                int before = left;
                Empty(dir, ref removed, ref left);
                // If anything inside the subfolder stayed, the subfolder is kept and is not
                // counted again, because its contents are already in left.
                if (left > before)
                {
                    continue;
                }
            }
            if (Remove(entry))
            {
                removed++;
            }
            else
            {
                left++;
            }
        }
    }

    /// <summary>Whether it is gone now.</summary>
    private static bool Remove(System.IO.FileSystemInfo entry)
    {
        try
        {
            if (entry is System.IO.DirectoryInfo dir)
            {
                // The delete is not recursive, so a folder only goes when it is already empty, and
                // nothing Empty missed is taken with it.
                dir.Delete(recursive: false);
            }
            else
            {
                // A read-only file is made writable first, or a person who set their notes
                // read-only is left with them. A link is taken away rather than followed.
                if (!entry.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint) && entry.Attributes.HasFlag(System.IO.FileAttributes.ReadOnly))
                {
                    // Only the read-only bit is cleared; every other attribute the file has is
                    // kept.
                    entry.Attributes &= ~System.IO.FileAttributes.ReadOnly;
                }
                entry.Delete();
            }
            return true;
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>What it came to.</summary>
    public enum Outcome
    {
        /// <summary>There was no folder for that person — nothing had ever opened CalneTo there, or it is already cleared.</summary>
        NotThere,

        /// <summary>The folder is not CalneTo's, or is a link, and is left as it is.</summary>
        NotCalneTo,

        /// <summary>Every file it held is gone and the folder with them.</summary>
        Cleared,

        /// <summary>Something was there that would not go — a file that is locked, or a folder that could not be emptied.</summary>
        Partly,
    }

    /// <summary>What it came to, in one piece.</summary>
    public readonly record struct Result(Outcome Outcome, int Removed, int Left);
}
