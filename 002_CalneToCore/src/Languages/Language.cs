/*
 * Chooses the display language from a fixed list of shipped languages. Pick tries the user's
 * pinned tag, then walks their Windows languages through Match, which normalises each tag with
 * Shipped, and settles on English when nothing fits. All is the single list behind lookups and
 * also sets the picker's order. IsRightToLeft flags the tags whose layout runs right to left, and
 * nothing here holds state beyond the list.
 */
namespace CalneTo.Core.Languages;

/// <summary>
/// One language the plugin ships, keyed by the BCP 47 tag Windows reports.
/// </summary>
/// <remarks>
/// Record rather than class: two <c>Language</c> values with the same tag and names are the same
/// language.
/// </remarks>
public sealed record Language(string Tag, string Native, string English);

/// <summary>
/// The languages this plugin ships catalogs for, and how to pick one.
/// </summary>
/// <remarks>
/// Only Simplified Chinese ships; Taiwanese, Hong Kong and Macau locales match no language.
/// </remarks>
public static class AppLanguage
{
    /// <summary>
    /// Pick's last fallback; it equals the "en" that LangTable.Load reads as its base table.
    /// </summary>
    public const string EnglishTag = "en";

    /// <summary>
    /// Every language the portal translates, in the picker's order — English first.
    /// </summary>
    public static IReadOnlyList<Language> All { get; } =
    [
        new("en", "English", null!),
        new("hi", "हिन्दी", "Hindi"),
        new("bn", "বাংলা", "Bengali"),
        new("ta", "தமிழ்", "Tamil"),
        new("te", "తెలుగు", "Telugu"),
        new("mr", "मराठी", "Marathi"),
        new("gu", "ગુજરાતી", "Gujarati"),
        new("kn", "ಕನ್ನಡ", "Kannada"),
        new("ml", "മലയാളം", "Malayalam"),
        new("pa", "ਪੰਜਾਬੀ", "Punjabi"),
        new("or", "ଓଡ଼ିଆ", "Odia"),
        new("ur", "اردو", "Urdu"),
        new("ar", "العربية", "Arabic"),
        new("fa", "فارسی", "Persian"),
        new("es", "Español", "Spanish"),
        new("pt", "Português", "Portuguese"),
        new("id", "Bahasa Indonesia", "Indonesian"),
        new("ru", "Русский", "Russian"),
        new("de", "Deutsch", "German"),
        new("fr", "Français", "French"),
        new("ja", "日本語", "Japanese"),
        new("ko", "한국어", "Korean"),
        new("tr", "Türkçe", "Turkish"),
        new("vi", "Tiếng Việt", "Vietnamese"),
        new("th", "ไทย", "Thai"),
        new("it", "Italiano", "Italian"),
        new("pl", "Polski", "Polish"),
        new("nl", "Nederlands", "Dutch"),
        new("sv", "Svenska", "Swedish"),
        new("ro", "Română", "Romanian"),
        new("uk", "Українська", "Ukrainian"),
        new("zh-Hans", "中文", "Chinese")
    ];

    /// <summary>
    /// Exact, case-sensitive comparison against the listed tags, so "EN" or "pt-BR" find nothing;
    /// Pick depends on this to drop a pinned tag that is no longer listed.
    /// </summary>
    public static Language? Find(string? tag) => All.FirstOrDefault(l => l.Tag == tag);

    /// <summary>
    /// Lang.RightToLeft asks this with the installed table's tag.
    /// </summary>
    public static bool IsRightToLeft(string tag) => tag is "ar" or "fa" or "ur";

    /// <summary>
    /// The tag of the shipped language for one Windows tag, or <c>null</c> when none ships.
    /// </summary>
    /// <param name="windowsTag"><c>GlobalizationPreferences.WindowsLanguageOverride</c> — empty when the user has none.</param>
    public static string? Shipped(string? windowsTag)
    {
        // Null, empty or blank tags map to nothing, so Match moves on to the next preferred
        // language.
        if (string.IsNullOrWhiteSpace(windowsTag)) return null;
        // "pt-BR".Split('-') is ["pt","BR"]; the tag Windows hands over is either form.
        var parts = windowsTag.Trim().Replace('_', '-').Split('-', System.StringSplitOptions.RemoveEmptyEntries);
        // Reached only when the tag is nothing but separators, such as "-" or "__".
        if (parts.Length == 0) return null;
        // Only the primary subtag decides, lower-cased: "PT_br" becomes ["PT","br"] and then "pt",
        // so every regional variant lands on its base language.
        string language = parts[0].ToLowerInvariant();
        if (language == "zh")
        {
            // Windows sends zh-CN (not zh-Hans-CN), zh-TW, zh-HK, zh-MO. Only Simplified ships, so Taiwanese and Hong Kong locales match nothing.
            if (parts.Length == 1) return "zh-Hans";
            // The second subtag is a script or a region: "zh-Hans-CN" gives "hans" and "zh-CN"
            // gives "cn", and both map to zh-Hans, while "zh-TW" gives "tw" and the method returns
            // null.
            var marker = parts[1].ToLowerInvariant();
            if (marker is not ("hans" or "cn" or "sg")) return null;
            return "zh-Hans";
        }
        // The ISO 639-1 code for Indonesian is "id"; Android, Java and
        // IETF language tags still use the outdated alias "in".
        if (language == "in") language = "id";
        // Any other primary subtag must match a listed tag exactly; "xx-YY" returns null.
        return All.FirstOrDefault(l => l.Tag == language)?.Tag;
    }

    /// <summary>
    /// The first language, in the user's own list, that the picker shows — or <c>null</c>.
    /// </summary>
    /// <param name="preferred">The user's preferred language tags, in order.</param>
    public static string? Match(IEnumerable<string>? preferred)
    {
        if (preferred is null) return null;
        // Order decides: the first preferred tag that maps to a shipped language wins, so
        // ["fr-CA", "de"] gives "fr". Pick("xx", ["de-DE"]) finds no "xx" and lands here with
        // "de"; Pick(null, null) ends at "en".
        foreach (var tag in preferred)
        {
            string? shipped = Shipped(tag);
            if (shipped is not null) return shipped;
        }
        return null;
    }

    /// <summary>
    /// The language to show: the user's pinned choice while it is still shipped, else the first
    /// of their Windows languages we ship, else English.
    /// </summary>
    public static string Pick(string? pinned, IEnumerable<string>? windows)
        => Find(pinned)?.Tag ?? Match(windows) ?? EnglishTag;
}
