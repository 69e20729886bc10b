/*
 * Every member returns its wording through Lang.T for fixed text or Lang.F for text with numbers
 * or names put into {0} slots. Each property is expression-bodied, so the lookup runs again on
 * every read rather than once. Counts choose between a singular and a plural key before the
 * lookup, because a string with "1" written into it is a separate key. Badge members read a
 * BadgeCell's kind, earned flag, days and times to pick its name, spoken text, sheet title and
 * sheet line. No state is kept between calls.
 */
using System;
using CalneTo.Core.Languages;
using CalneTo.Core.Me;
using CalneTo.Core.Moments;

namespace CalneTo.App.You;

/// <summary>
/// The words a user sees on their own profile.
/// </summary>
internal static class ProfileWords
{
    public static string Title => Lang.T("Profile");
    public static string Guest => Lang.T("Guest");
    public static string NoName => Lang.T("Your profile");
    public static string Ember => Lang.T("Your Ember");
    public static string YourPhoto => Lang.T("Your photo");
    public static string Held => Lang.T("Being checked");

    /// <summary>
    /// The time is converted to local time before formatting, so a sign-up near midnight UTC shows
    /// the user's own month; "MMM yyyy" takes the current culture's short month names.
    /// </summary>
    public static string Since(DateTimeOffset at) =>
        Lang.F("On CalneTo since {0}", at.ToLocalTime().ToString("MMM yyyy"));

    public static string Edit => Lang.T("Edit profile");
    public static string Share => Lang.T("Share");
    public static string SignIn => Lang.T("Sign in");
    public static string AddPhoto => Lang.T("Add your photo");
    public static string Settings => Lang.T("Settings");
    public static string SettingsHelp => Lang.T("Open CalneTo’s settings");
    public static string EditHelp => Lang.T("Change your name and photo");
    public static string ShareHelp => Lang.T("Share a link to your profile");
    public static string SignInHelp => Lang.T("Sign in to save your streak");
    public static string ProfileCopied => Lang.T("Link to your profile copied.");

    // ── The stats row ──
    public static string DayStreak => Lang.T("day streak");
    public static string BestStreak => Lang.T("best streak");
    public static string NewSpark => Lang.T("New spark today");
    public static string BadgesEarned => Lang.T("badges earned");

    /// <summary>
    /// Only the following count goes into this string; it has no slot for a follower number.
    /// </summary>
    public static string FollowersLine(int following) =>
        Lang.F("followers · {0} following", following);

    // ── Badges ──
    public static string YourPeople => Lang.T("Your people");
    public static string NewCount(int n) => Lang.F("{0} new", n);
    public static string SeeAll => Lang.T("See all");

    // ── The calendar ──
    public static string Calendar => Lang.T("Your calendar");
    public static string Less => Lang.T("Less");
    public static string More => Lang.T("More");
    public static string Today => Lang.T("Today");
    public static string DayOn => Lang.T("Streak day");
    public static string DayOff => Lang.T("No activity");

    /// <summary>
    /// Only exactly 1 takes the singular key; 0 and negative values take the plural, so 0 gives "0
    /// days with a streak".
    /// </summary>
    public static string StreakDays(int n) => n == 1
        ? Lang.T("1 day with a streak")
        : Lang.F("{0} days with a streak", n);

    /// <summary>
    /// Both values are DateTime and are formatted as given, with no local-time conversion; the dash
    /// between them is not translated.
    /// </summary>
    public static string Span(DateTime from, DateTime to) =>
        from.ToString("MMM yyyy") + " – " + to.ToString("MMM yyyy");

    // ── The shelf ──
    public static string Streaks => Lang.T("Your streaks");

    /// <summary>
    /// Like StreakDays, only 1 is singular; 0 reads "days".
    /// </summary>
    public static string Unit(int n) => n == 1 ? Lang.T("day") : Lang.T("days");

    public static string ShelfFlame(int n) => n == 1
        ? Lang.T("A streak kept for 1 day")
        : Lang.F("A streak kept for {0} days", n);

    /// <summary>
    /// Each half picks its own form, so Kept(1, 5) gives "1 streak kept · 5 days in all"; the " · "
    /// separator is not translated.
    /// </summary>
    public static string Kept(int n, int days) =>
        (n == 1 ? Lang.T("1 streak kept") : Lang.F("{0} streaks kept", n)) +
        " · " + (days == 1 ? Lang.T("1 day in all") : Lang.F("{0} days in all", days));

    // ── What others see ──
    public static string SeenTitle => Lang.T("What others see");
    public static string SeenLine =>
        Lang.T("This is you on the boards, in challenges and on your profile.");
    public static string SeenDays(int n) => Lang.F("{0} day streak", n);
    public static string SeenPhoto => Lang.T("My photo");

    public static string SeenPhotoOn =>
        Lang.T("Your face, with your Ember in the corner");
    public static string SeenPhotoOff => Lang.T("Others see your Ember");
    public static string SeenPhotoHeld => Lang.T("Being checked: others see your Ember for now");
    public static string SeenAlways => Lang.T("Always shown");

    public static string SeenAlwaysLine =>
        Lang.T("Your Ember, name, streak, best and earned badges");

    public static string Done => Lang.T("Done");

    // ── The badges panel ──
    public static string Badges => Lang.T("Badges");
    public static string BadgesOpen => Lang.T("Badges. See all your badges");

    /// <summary>
    /// The form follows the total, not the earned count, so Of(1) gives "of 1 badge earned".
    /// </summary>
    public static string Of(int total) =>
        total == 1 ? Lang.T("of 1 badge earned") : Lang.F("of {0} badges earned", total);

    /// <summary>
    /// Returns only the word, without the number, so the caller shows the count beside it.
    /// </summary>
    public static string Earned(int n) =>
        n == 1 ? Lang.T("badge earned") : Lang.T("badges earned");

    public static string Next(string name) => Lang.F("Next: {0}", name);

    /// <summary>
    /// Zero and negative values use the plural key, so 0 gives "0 days to go".
    /// </summary>
    public static string ToGo(int n) => n == 1
        ? Lang.T("1 day to go")
        : Lang.F("{0} days to go", n);

    public static string OnWay => Lang.T("On its way");
    public static string StreakBadges => Lang.T("Streaks");
    public static string Challenges => Lang.T("Challenges");
    public static string Locked => Lang.T("Locked");

    public static string Wins(int n) =>
        n == 1 ? Lang.T("1 win") : Lang.F("{0} wins", n);

    public static string Note => Lang.T(
        "Badges stay yours, even after a reset. A streak badge is earned once, the " +
        "first time a streak reaches it; the challenge badge, once for every " +
        "challenge you win.");

    public static string FailedTitle => Lang.T("Couldn’t load your badges");
    public static string FailedLine => Lang.T("Check your connection and try again.");
    public static string TryAgain => Lang.T("Try again");
    public static string UnitDays => Lang.T("DAYS");
    public static string Back => Lang.T("Back");
    public static string BadgeCopied => Lang.T("Link to your badge copied.");

    /// <summary>
    /// Any value other than Rare, Epic or Legendary, including an undefined enum value, reads
    /// "Standard".
    /// </summary>
    public static string Tier(BadgeTier t) => t switch
    {
        BadgeTier.Rare => Lang.T("Rare"),
        BadgeTier.Epic => Lang.T("Epic"),
        BadgeTier.Legendary => Lang.T("Legendary"),
        _ => Lang.T("Standard"),
    };

    /// <summary>
    /// The tier name is translated first and then placed into the pattern, so Epic gives "Epic
    /// badge" in English.
    /// </summary>
    public static string TierBadge(BadgeTier t) => Lang.F("{0} badge", Tier(t));

    /// <summary>A streak badge's name is its number; a challenge's is "Winner".</summary>
    public static string Name(BadgeCell c) => c.Kind switch
    {
        BadgeKind.Streak s => s.Days == 1
            ? Lang.T("1 day")
            : Lang.F("{0} days", s.Days),
        BadgeKind.Win => Lang.T("Winner"),
        _ => c.Title,
    };

    /// <summary>Read out aloud, where a bare number would not say what it is.</summary>
    public static string Spoken(BadgeCell c)
    {
        // The streak form puts the day count into the text, so a bare "30" would be spoken as
        // "30-day badge"; kinds other than Streak and Win fall back to the cell's own Title.
        var title = c.Kind switch
        {
            BadgeKind.Streak s => Lang.F("{0}-day badge", s.Days),
            BadgeKind.Win => Lang.T("Challenge won"),
            _ => c.Title,
        };
        // Unearned badges get a suffix, so a locked 30-day badge is read as "30-day badge, not
        // earned yet".
        return c.Earned ? title : Lang.F("{0}, not earned yet", title);
    }

    /// <summary>
    /// Kinds other than Streak and Win fall back to c.Title, as in Name and Spoken.
    /// </summary>
    public static string SheetTitle(BadgeCell c) => c.Kind switch
    {
        BadgeKind.Streak s => Lang.F("{0}-day streak", s.Days),
        BadgeKind.Win => Lang.T("Challenge champion"),
        _ => c.Title,
    };

    public static string SheetLine(BadgeCell c)
    {
        // A null Days becomes 0; the value is used only in the unearned streak message below.
        var days = c.Days ?? 0;
        if (c.Earned)
        {
            // For a win badge, the number of entries in Times is the win count, so three entries
            // give "You’ve won 3 challenges."
            if (c.Kind is BadgeKind.Win)
                return c.Times.Count == 1
                    ? Lang.T("You’ve won 1 challenge.")
                    : Lang.F("You’ve won {0} challenges.", c.Times.Count);
            // Other earned badges show the first entry of Times as a full local date; an empty
            // Times gives a bare "Earned".
            return c.Times.Count > 0
                ? Lang.F("Earned on {0}", c.Times[0].ToLocalTime().ToString("MMMM d, yyyy"))
                : Lang.T("Earned");
        }
        // Unearned kinds other than Streak and Win get an empty line.
        return c.Kind switch
        {
            BadgeKind.Streak => days == 1
                ? Lang.T("Earned the first time a streak reaches 1 day.")
                : Lang.F("Earned the first time a streak reaches {0} days.", days),
            BadgeKind.Win => Lang.T("Win a challenge to earn it. Every challenge you win adds to it."),
            _ => "",
        };
    }

    public static string DayOf(int day, int of) => Lang.F("Day {0} of {1}", day, of);
    /// <summary>
    /// Only 1 is singular, so AndMore(2) gives "and 2 more".
    /// </summary>
    public static string AndMore(int n) => n == 1 ? Lang.T("and 1 more") : Lang.F("and {0} more", n);

    /// <summary>A badge grid cell's second line.</summary>
    public static string Line(BadgeLine line) => line switch
    {
        BadgeLine.Wins w => Wins(w.Count),
        BadgeLine.EarnedOn e => e.At is { } at
            ? at.ToLocalTime().ToString("MMM d")
            : string.Empty,
        BadgeLine.ToGo g => ToGo(g.Days),
        BadgeLine.OnWay => OnWay,
        _ => Locked,
    };
}
