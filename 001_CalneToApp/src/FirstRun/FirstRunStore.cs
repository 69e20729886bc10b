/*
 * Stores first-run walkthrough progress as JSON in the app data folder; Load and Save swallow IO
 * and access errors, so callers never see them.
 */
using System;
using System.IO;
using CalneTo.App.Services;
using CalneTo.Core.FirstRun;

namespace CalneTo.App.FirstRun;

/// <summary>Reads and writes the first-run progress to first-run.json via an atomic .new → rename. A
/// missing or unreadable file loads as null — a fresh walkthrough.</summary>
public static class FirstRunStore
{
    /// <summary>
    /// Recomputed from AppInfo.DataFolder on each access.
    /// </summary>
    private static string File => System.IO.Path.Combine(AppInfo.DataFolder, "first-run.json");

    public static FirstRunProgress? Load()
    {
        try
        {
            // When the file is absent, null is returned without a read.
            return System.IO.File.Exists(File) ? FirstRunProgress.FromJson(System.IO.File.ReadAllText(File)) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static void Save(FirstRunProgress progress)
    {
        try
        {
            // Creates the folder on the first save.
            Directory.CreateDirectory(AppInfo.DataFolder);
            var tempPath = File + ".new";
            System.IO.File.WriteAllText(tempPath, progress.ToJson());
            // Overwrite replaces earlier progress; any IO failure is swallowed, so progress is
            // silently not saved.
            System.IO.File.Move(tempPath, File, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
