/*
 * Builds the two file paths inside a single folder.
 */
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Rules;

/// <summary>
/// Where the downloaded bundle and the download state live. There is no
/// guarantee a bundle sits here at all; an absent file means starting from
/// the baseline, not a problem.
/// </summary>
public sealed record RulesFiles(string Folder)
{
    /// <summary>
    /// Both paths are fixed names, so the two files always sit side by side.
    /// </summary>
    public string Bundle => Path.Combine(Folder, "current.sxrb");
    public string State => Path.Combine(Folder, "state.json");
}
