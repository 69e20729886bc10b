/*
 * Keeps only the most recent failure: each call overwrites app-error.txt with the time, the
 * exception type, its HResult in hex and its stack trace, but not the message.
 */
namespace CalneTo.App.Services;

/// <summary>Writes the last failure to disk.</summary>
internal static class AppErrors
{
    public static void Note(Exception e)
    {
        try
        {
            var folder = AppInfo.DataFolder;
            const string file = "app-error.txt";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, file),
                DateTimeOffset.Now.ToString("O") + " " + e.GetType().FullName
                + " 0x" + e.HResult.ToString("X8") + Environment.NewLine + e.StackTrace);
        }
        catch (Exception) { } // losing this too, we tried
    }
}
