/*
 * Turns raw counts, timestamps, durations and language tags into short display text for thread
 * screens, with localized words from Lang. The helpful, reply and member labels all share Count.
 * Times switch from relative units to calendar dates after a week.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Community.Threads;

// Compact counts ("1.2k"), relative dates ("4d"), helpful labels.
public static class ThreadsFormat
{
    public static string Count(int value)
    {
        // Negative values show as 0.
        long n = Math.Max(value, 0);
        if (n < 1000) return n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Truncates rather than rounds: 1234 gives "1.2k", 1999 gives "1.9k", and 1000 gives
        // "1.0k", which becomes "1k".
        if (n < 10000) return $"{n / 1000}.{n % 1000 / 100}k".Replace(".0k", "k", StringComparison.Ordinal);
        // Whole thousands, so 12500 gives "12k", and millions truncate the same way.
        if (n < 1000000) return $"{n / 1000}k";
        return $"{n / 1000000}M";
    }

    /// <summary>
    /// Returns null for zero or less so callers can omit the label. A value of 1 uses its own
    /// singular string.
    /// </summary>
    public static string? Helpful(int value) => value switch
    {
        <= 0 => null,
        1 => Lang.T("1 helpful"),
        _ => Lang.F("{0} helpful", Count(value)),
    };

    public static string? Replies(int value) => value switch
    {
        <= 0 => null,
        1 => Lang.T("1 reply"),
        _ => Lang.F("{0} replies", Count(value)),
    };

    public static string? Members(int? value)
        => value is { } n ? Lang.F("{0} members", Count(n)) : null;

    public static string? Time(DateTimeOffset? at, DateTimeOffset now)
    {
        if (at is not { } date) return null;
        // Future times clamp to zero and read as just now.
        double seconds = Math.Max(0, (now - date).TotalSeconds);
        if (seconds < 60) return ThreadsWords.JustNow;
        if (seconds < 3600) return Lang.F("{0}m", (int)(seconds / 60));
        // Units are floored, so 7200 seconds gives "2h". 604,800 seconds is seven days.
        if (seconds < 86400) return Lang.F("{0}h", (int)(seconds / 3600));
        if (seconds < 604_800) return Lang.F("{0}d", (int)(seconds / 86400));
        var local = date.ToLocalTime();
        // English uses invariant month names, and other languages use the current culture.
        var culture = Lang.Current == "en"
            ? System.Globalization.CultureInfo.InvariantCulture
            : System.Globalization.CultureInfo.CurrentCulture;
        var month = local.ToString("d MMM", culture);
        // The year is added only when the date falls outside the current local year.
        if (local.Year == now.ToLocalTime().Year) return month;
        return $"{month} {local.Year}";
    }

    public static string Clock(int seconds)
    {
        int s = Math.Max(seconds, 0);
        // 125 gives "2:05", and a negative value gives "0:00".
        return $"{s / 60}:{s % 60:00}";
    }

    public static string Link(CommunityThread thread)
        => "https://app.example/community/t/" + thread.Id
            + (thread.Slug.Length == 0 ? "" : "/" + thread.Slug) + "?s=ios";

    public static string Link(string communitySlug)
        => "https://app.example/community/" + communitySlug + "?s=ios";

    public static readonly IReadOnlyList<string> Starters =
    [
        "urges", "first-30-days", "after-a-slip", "sleep", "ask-anything",
    ];

    public static string Control(ThreadSort sort, IReadOnlyList<string> languages, bool withSort)
    {
        var tags = Languages(languages);
        return withSort ? ThreadsWords.SortName(sort) + " · " + tags : tags;
    }

    public static string Languages(IReadOnlyList<string> tags)
        => tags.Count == 0 ? Lang.T("Every language")
            : string.Join(", ", tags.Select(NativeName));

    // A language's own word for itself.
    public static string NativeName(string tag) => tag switch
    {
        "en" => "English",
        "es" => "Español",
        "pt" => "Português",
        "fr" => "Français",
        "de" => "Deutsch",
        "it" => "Italiano",
        "nl" => "Nederlands",
        "hi" => "हिन्दी",
        "id" => "Bahasa Indonesia",
        "tr" => "Türkçe",
        "ru" => "Русский",
        "pl" => "Polski",
        "ja" => "日本語",
        "ko" => "한국어",
        "zh-Hans" => "简体中文",
        "zh-Hant" => "繁體中文",
        "ar" => "العربية",
        "he" => "עברית",
        _ => tag,
    };
}
