/*
 * Caches whether the Learn contents were shown, persisted as a marker file whose existence alone
 * means true; only the first read checks the disk.
 */
using System;
using System.IO;
using CalneTo.App.Services;
namespace CalneTo.App.Learn;

/// <summary>Remembers whether the Learn contents have been shown, kept as a marker file
/// so the choice survives restarts.</summary>
internal static class LearnContents
{
    private static string File => Path.Combine(LearnLink.Folder, "learn", "contents-shown");
    private static bool? _shown;
    public static bool Shown
    {
        get => _shown ??= System.IO.File.Exists(File);
        set
        {
            // The cache is set before the disk write, so a swallowed IO failure still holds for
            // this session.
            _shown = value;
            try
            {
                if (value) { Directory.CreateDirectory(Path.GetDirectoryName(File)!); System.IO.File.WriteAllText(File, "1"); }
                else System.IO.File.Delete(File);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
