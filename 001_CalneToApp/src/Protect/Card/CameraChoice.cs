/*
 * Keeps the last chosen camera id as one text file under local app data, reads it back trimmed,
 * and picks that camera from a fresh list while it is still present. Read and write failures are
 * ignored, so a lost preference only falls back to the first camera.
 */
namespace CalneTo.App.Protect.Card;

/// <summary>
/// Which camera was last used, kept in a file under LocalApplicationData. It holds a single
/// line and decides nothing beyond which camera is asked for first.
/// </summary>
internal static class CameraChoice
{
    private static string File => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalneTo", "card-camera.txt");

    public static string? Read()
    {
        // Trim drops any whitespace or line break around the stored id.
        try { return System.IO.File.Exists(File) ? System.IO.File.ReadAllText(File).Trim() : null; }
        // An unreadable file just means there is no camera to prefer.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Remember(string id)
    {
        try
        {
            // The folder may not exist on first use, and WriteAllText then replaces any earlier
            // id.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, id);
        }
        // Losing the preference costs one picker press the next time.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The camera that was remembered if it is still there, else the first one found.
    /// </summary>
    public static CameraInfo? Pick(IReadOnlyList<CameraInfo> cameras, string? remembered) =>
        cameras.FirstOrDefault(c => c.Id == remembered) ?? cameras.FirstOrDefault();
}
