/*
 * Maps app and device language tags to thread language groups and builds the default language
 * filter.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Community.Threads;

// Folds language tags into the groups threads are tagged with: "in"→"id",
// "iw"→"he", and Chinese tags to zh-Hans or zh-Hant.
public static class ThreadsLanguageGroups
{
    public static IReadOnlyList<string> Defaults(string appLanguage)
    {
        var code = Group(appLanguage);
        var tag = code.Length == 0 ? "en" : code;
        // A blank tag falls back to English. English is always included, placed after the app's
        // own group.
        return tag == "en" ? ["en"] : [tag, "en"];
    }

    public static string Group(string tag)
    {
        // Null counts as empty and underscores count as hyphens. "zh_TW" gives zh-Hant, "zh" alone
        // gives zh-Hans, and "pt-BR" keeps only "pt".
        var parts = (tag ?? "").Trim().Replace('_', '-').Split('-');
        var language = parts[0].ToLowerInvariant();
        return language switch
        {
            "in" => "id",
            "iw" => "he",
            "zh" => parts.Skip(1).Any(p =>
                p.ToLowerInvariant() is "hant" or "tw" or "hk" or "mo")
                ? "zh-Hant" : "zh-Hans",
            _ => language,
        };
    }
}
