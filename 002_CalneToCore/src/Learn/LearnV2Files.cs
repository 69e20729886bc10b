/*
 * Holds the disk shared by the caches and turns slugs and languages into file-name parts.
 */
using System.Text;

namespace CalneTo.Core.Learn;

public sealed class LearnV2Files(ILearnDisk disk)
{
    public ILearnDisk Disk { get; } = disk;

    /// <summary>A slug or language as a file-name part; any other character becomes
    /// an underscore (max 96).</summary>
    public static string Safe(string part)
    {
        var clean = new StringBuilder();
        foreach (var rune in part.ToLowerInvariant().EnumerateRunes())
        {
            // The length check comes before each append, so the result is at most 96 characters,
            // and every rejected rune adds a single underscore.
            if (clean.Length == 96) break;
            var c = rune.Value;
            clean.Append((c is >= 97 and <= 122 || c is >= 48 and <= 57 || c == 45) ? (char)rune.Value : '_');
        }
        return clean.ToString();
    }
}
