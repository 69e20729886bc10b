/*
 * Turns challenge data into display strings: kinds, counts, ordinals, dates and date spans in a
 * zone, invite text and codes, and result status lines. Numbers and dates use the invariant
 * culture when the app language is English and the current culture otherwise. All text goes
 * through Lang for translation.
 */
using CalneTo.Core.Languages;
using System.Globalization;
using System.Text;

namespace CalneTo.Core.Challenges;

/// <summary>Pure formatting for challenge display.</summary>
public static class ChallengeFormat
{
    public static string Brand => "CalneTo";

    static CultureInfo En => Lang.Current == "en" ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;

    public static string Kind(Challenge c) => !c.Official
        ? c.Role == ChallengeRole.Creator ? Lang.T("Private · yours") : Lang.F("Private · by {0}", c.Creator ?? "")
        : Lang.F("Public · by {0}", Brand);

    public static string Number(int n) => n.ToString("N0", En);

    public static string Ordinal(int n)
    {
        if (Lang.Current != "en") return Number(n);
        // Only English gets suffixes. The numbers 11 to 13 of each hundred take th, so 112 gives
        // 112th, while 21 gives 21st and 1001 gives 1,001st.
        int two = n % 100, one = n % 10;
        return Number(n) + (two is >= 11 and <= 13 ? "th" : one switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" });
    }

    static DateTime Local(long at, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(at), zone).DateTime;

    public static string WeekdayDate(long at, TimeZoneInfo zone, bool year = false)
    {
        DateTime d = Local(at, zone);
        return d.ToString(year ? "ddd, MMM d, yyyy" : "ddd, MMM d", En);
    }

    public static string MonthDay(long at, TimeZoneInfo zone) => Local(at, zone).ToString("MMM d", En);

    public static string ShortSpan(long start, long last, TimeZoneInfo zone)
    {
        DateTime a = Local(start, zone), b = Local(last, zone);
        // The end date shows the year only when the two dates fall in different local years.
        return a.ToString("MMM d", En) + " – " + b.ToString(a.Year == b.Year ? "MMM d" : "MMM d, yyyy", En);
    }

    public static string Span(long start, long last, TimeZoneInfo zone) =>
        WeekdayDate(start, zone) + " – " + WeekdayDate(last, zone, !SameYear(start, last, zone));

    public static bool SameYear(long a, long b, TimeZoneInfo zone) => Local(a, zone).Year == Local(b, zone).Year;

    public static string MonthName(long at, TimeZoneInfo zone) => Local(at, zone).ToString("MMMM", En);

    public static string Name(Challenge c, TimeZoneInfo zone) =>
        ChallengesLogic.WholeMonth(c, zone) is { } month ? MonthName(month, zone) : KeepTogether(c.Title);

    /// <summary>
    /// Zero or negative days read as Today, one reads as Tomorrow, and more return null.
    /// </summary>
    public static string? Soon(int inDays) => inDays > 0 ? inDays == 1 ? Lang.T("Tomorrow") : null : Lang.T("Today");

    public static string Days(int n) => n == 1 ? Lang.T("1 day") : Lang.F("{0} days", Number(n));

    /// <summary>
    /// Hours show only when they are fewer than days times 24. For example, 3 days with 50 hours
    /// gives 2d 2h.
    /// </summary>
    public static string RunLength(int days, int? hours) =>
        hours is { } h && h < days * 24 ? Lang.F("{0}d {1}h", h / 24, h % 24) : Days(days);

    public static string KeepTogether(string title)
    {
        string[] words = title.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A one-word title is returned untrimmed.
        if (words.Length < 2) return title;
        // Trailing words with no letter or digit, such as emoji, are joined to the last real word
        // with no-break spaces, so they never wrap onto a line alone.
        int last = words.Length;
        while (last > 1 && !words[last - 1].Any(char.IsLetterOrDigit)) last--;
        // If no word has a letter or digit, last stops at 1 and every word is joined.
        int start = Math.Max(last - 1, 0);
        string joined = string.Join('\u00A0', words[start..].Select(JoinEmoji));
        return start == 0 ? joined : string.Join(' ', words[..start]) + " " + joined;
    }

    internal static string JoinEmoji(string word)
    {
        StringBuilder result = new();
        int? previous = null;
        foreach (System.Text.Rune rune in word.EnumerateRunes())
        {
            int value = rune.Value;
            // Skin-tone modifiers, variation selectors, zero-width joiners, tag characters and the
            // rune right after a joiner count as glue, so they stay attached to what precedes
            // them.
            bool glue = value is >= 0x1F3FB and <= 0x1F3FF || value is >= 0xFE00 and <= 0xFE0F or 0x200D || value is >= 0xE0020 and <= 0xE007F || previous == 0x200D;
            // A word joiner goes before every other rune at or above U+2190 that follows another
            // rune, discouraging line breaks inside runs of emoji.
            if (previous is { } before && value is >= 0x2190 && !glue)
                result.Append('\u2060');
            result.Append(rune.ToString());
            previous = value;
        }
        return result.ToString();
    }

    public static string Invite(string title, string id, string? code) =>
        string.Join('\n', [
            Lang.F("Join my challenge “{0}” on {1}.", title.Trim(), Brand),
            $"https://quitapp.example/challenge/{id}",
            code is { } v ? Lang.F("Invite code {0}", Pretty(v)) : Lang.F("Challenge ID: {0}", id),
        ]);

    /// <summary>
    /// Six-character codes split three and three, so ABCDEF becomes ABC-DEF. CleanCode undoes this
    /// by keeping only ASCII letters and digits, upper-cased.
    /// </summary>
    public static string Pretty(string code) =>
        code.Length == ChallengeCodes.Length ? code[..3] + "-" + code[3..] : code;

    public static string CleanCode(string text) =>
        new([.. text.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant)]);

    public static string HeldLine(Challenge c, int days) => c.Rank is not { } rank
        ? Lang.F("Held all {0} days", days)
        : c.SharedWith is { } shared && shared > 1
            ? Lang.F("Held all {0} days · {1}, shared with {2}", days, Ordinal(rank), Number(shared - 1))
            : Lang.F("Held all {0} days · {1}", days, Ordinal(rank));

    public static string BestLine(Challenge c, int days, int best) => c.Rank is not { } rank
        ? Lang.F("Best run {0} of {1} days", best, days)
        : Lang.F("Best run {0} of {1} days · {2}", best, days, Ordinal(rank));

    public static string EndedLine(Challenge c, int onDay, int run) => c.Role == ChallengeRole.Creator
        ? Lang.F("You ended it on day {0} · your run: {1} days", onDay, run)
        : Lang.F("Ended early by {0} on day {1} · your run: {2} days", c.Creator ?? "", onDay, run);

    /// <summary>
    /// A Standing without a rank falls through to the plain Standing label.
    /// </summary>
    public static string You(ChallengeYou you) => you switch
    {
        ChallengeYou.Off => Lang.T("Turn on Ember"),
        ChallengeYou.Seed seed => Lang.F("New seed · day {0}", seed.Day),
        ChallengeYou.Standing { Rank: { } rank } standing =>
            standing.Shared ? Lang.F("{0}, shared", Ordinal(rank)) : Ordinal(rank),
        _ => Lang.T("Standing"),
    };

    public static string Challenges(int n) => n == 1 ? Lang.T("1 challenge") : Lang.F("{0} challenges", Number(n));
}
