/*
 * Remembers whether the sidebar is shown as a one-word file in the data folder, read once and then
 * cached in _shown for the process.
 */
using System;
using System.IO;

namespace CalneTo.App.Services;

/// <summary>How the sidebar is - shown, or hidden since its owner last hid it.</summary>
public static class SidebarStore
{
    private const string ShownWord = "shown";
    private const string HiddenWord = "hidden";

    private static bool? _shown;

    /// <summary>True when the sidebar has never been hidden or the file is broken.</summary>
    public static bool Shown
    {
        get
        {
            if (_shown is { } loaded) return loaded;
            // A missing file, or any content other than the hidden word after trimming, reads as
            // shown.
            try { _shown = !System.IO.File.Exists(File) || System.IO.File.ReadAllText(File).Trim() != HiddenWord; }
            catch (IOException) { _shown = true; }
            catch (UnauthorizedAccessException) { _shown = true; }
            return _shown.Value;
        }
        set
        {
            // An unchanged value is not rewritten, but before the first read _shown is null, so
            // any set writes the file.
            if (_shown == value) return;
            _shown = value;
            Files.WriteWhole(File, value ? ShownWord : HiddenWord);
        }
    }

    private static string File => Path.Combine(AppInfo.DataFolder, "sidebar.txt");
}
