/*
 * Caches the people-panel flag in a static field after the first read. Later reads never touch the
 * disk, and a set writes only when the value changes.
 */
namespace CalneTo.App.Services;

using System;
using System.IO;

/// Whether the people panel is shown: a Windows-surface preference, kept in its own small file and not inside Core’s guard fact.
public static class PeoplePanelStore {
    private const string ShownWord = "shown";
    private const string HiddenWord = "hidden";

    /// <summary>
    /// Null until the first get or set.
    /// </summary>
    private static bool? _shown;

    private static string File => Path.Combine(AppInfo.DataFolder, "people-panel.txt");

    /// Hidden until the file says shown; a failed read counts as hidden.
    public static bool Shown {
        get {
            if (_shown is { } cached) return cached;
            // Anything but exactly "shown" after trimming counts as hidden. A failed read is
            // cached as false and is not retried.
            try { _shown = System.IO.File.Exists(File) && System.IO.File.ReadAllText(File).Trim() == ShownWord; } catch (IOException) { _shown = false; } catch (UnauthorizedAccessException) { _shown = false; }
            return _shown.Value;
        }
        set {
            // The first set before any get always writes, since null never equals a bool.
            if (_shown == value) return;
            _shown = value;
            // The write result is ignored, so the cached value holds for this run even when the
            // file was not updated.
            Files.WriteWhole(File, value ? ShownWord : HiddenWord);
        }
    }
}
