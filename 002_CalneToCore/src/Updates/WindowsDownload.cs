/*
 * Builds the link to the Windows download page, tagged with the place in the app it was opened
 * from, so the update banner and the About page send people to the same file.
 */
namespace CalneTo.Core.Updates;

/// <summary>Where the newest CalneTo for Windows is downloaded.</summary>
public static class WindowsDownload
{
    /// <summary>The download page.</summary>
    public const string Link = "https://product.example/download/windows";

    /// <summary>The download page with a tag naming where it was opened from.</summary>
    public static Uri For(string from) => new($"{Link}?s={Uri.EscapeDataString(from)}");
}
