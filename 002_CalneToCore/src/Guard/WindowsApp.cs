/*
 * Records one program file. Of derives its id from all inputs but stores only the path, signer and
 * package family, the last two trimmed.
 */
namespace CalneTo.Core.Guard;

/// <summary>
/// What one program file is: its id, its path, its signer and its package family.
/// </summary>
public sealed record WindowsApp(string Id, string Path, string? Signer, string? PackageFamily)
{
    /// <summary>Builds the program from its path, signer and package family.</summary>
    public static WindowsApp Of(string path, string? signer, string? packageFamily, string? product = null, string? originalFile = null) =>
        new(WindowsApps.IdFor(path, signer, packageFamily, product, originalFile), path, Blank(signer), Blank(packageFamily));

    /// <summary>
    /// Null or whitespace-only text becomes null; other text is trimmed.
    /// </summary>
    internal static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
