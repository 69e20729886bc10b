/*
 * Lists the content languages and reduces a device culture name to one of them. From turns
 * underscores into hyphens, lowercases the first subtag and returns it if listed, with a separate
 * path for Chinese scripts. Anything else becomes en.
 */
namespace CalneTo.Core.Learn;

// The app's thirty-two languages, and the fallback that turns a device's system language into a
// request.
public static class LearnLanguage
{
    // English first: it is the fallback, so a client always has something to show and never sends
    // a request the content doesn't have a column for.
    public static readonly IReadOnlyList<string> All =
    [
        "en", "hi", "bn", "ta", "te", "mr", "gu", "kn", "ml", "pa", "or", "ur",
        "ar", "fa", "es", "pt", "id", "ru", "de", "fr", "ja", "ko", "tr", "vi",
        "th", "it", "pl", "nl", "sv", "ro", "uk", "zh-Hans",
    ];

    // The device's language tag — a culture code or BCP-47 tag — reduced to one of All, English on
    // anything unrecognised. Never throws: the language is a preference, and a read that fails
    // should cost the learner nothing.
    public static string From(string? cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName)) return "en";
        // Both pt_BR and pt-BR split into pt and BR, so the region is ignored and pt is returned.
        var parts = cultureName.Trim().Replace('_', '-').Split('-');
        var primary = parts[0].ToLowerInvariant();

        // Chinese is the one language whose two scripts are different languages.
        if (primary == "zh")
        {
            var rest = parts.Skip(1).Select(p => p.ToLowerInvariant()).ToList();
            if (rest.Contains("hans")) return "zh-Hans";
            // Traditional has no column; a tag that names no script reads as Simplified.
            return rest.Contains("hant") || rest.Any(p => p is "tw" or "hk" or "mo") ? "en" : "zh-Hans";
        }

        // primary is already lowercase, so ES matches es.
        return All.Contains(primary, StringComparer.Ordinal) ? primary : "en";
    }
}
