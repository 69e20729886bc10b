/*
 * Supplies the wording for the profile and settings page. Each member hands an English source text
 * to the shared language lookup and returns what comes back. Plain properties go through L.
 * Members that take values go through F with a format string, or switch over core enums and line
 * types to pick one wording, with a catch-all arm for anything not listed. Dates are turned into
 * local time and formatted with the current culture by Short and Day, which several members reuse,
 * so the output follows the PC's clock and region. Nothing is stored: every read calls the lookup
 * again, and members can be called in any order.
 */
using System;
using System.Globalization;

namespace CalneTo.App.You;

/// <summary>What the You page says.</summary>
internal static class YouWords
{
    /// <summary>The text in the user's language. <c>Lang</c> picks the right one.</summary>
    private static string L(string text) => CalneTo.Core.Languages.Lang.T(text);

    /// <summary>
    /// The format text goes to Lang.F before any value is filled in, so the lookup always receives
    /// the same text whatever the arguments are; the arguments then fill its numbered placeholders.
    /// </summary>
    private static string F(string text, params object[] args) => CalneTo.Core.Languages.Lang.F(text, args);

    /// <summary>
    /// A constant rather than a lookup, so it never passes through the language lookup and reads
    /// the same in every language, as does WebsiteHost below.
    /// </summary>
    public const string EditionName = "calneto.example edition";

    /// <summary>The website's host.</summary>
    public const string WebsiteHost = "calneto.example";

    // ---- The page itself --------------------------------------------------

    public static string Settings => L("Settings");
    public static string OnThisPage => L("On this page");

    /// <summary>The shortcut for the page.</summary>
    public static string ShortcutNote => L("Press ⌘, to open Settings from anywhere.").Replace("⌘,", "Ctrl+,", StringComparison.Ordinal);
    public static string SearchSettings => L("Search settings");
    public static string ClearSearch => L("Clear the search");
    public static string TryAnother => L("Try another word.");
    /// <summary>
    /// The query is placed between curly quotes exactly as typed, so an empty query yields a pair
    /// of empty quotes.
    /// </summary>
    public static string NothingMatches(string query) => F("Nothing in Settings matches “{0}”", query);

    // ---- The profile header ----------------------------------------------

    public static string Account => L("Account");
    /// <summary>
    /// Returns the same source text as Guest and NoName further down, so all three read alike in
    /// any language the lookup returns.
    /// </summary>
    public static string YourProfile => L("Your profile");

    public static string SignIn => L("Sign in");
    public static string SignInLine => L("Save your streak to an account");

    public static string Named => L("Your account");
    public static string Warrior => L("Warrior");

    /// <summary>
    /// Only Monthly and Yearly have their own arms; Lifetime and any other MePlan value all read
    /// "Lifetime", and WarriorText relies on this when it passes Lifetime in directly.
    /// </summary>
    public static string Plan(CalneTo.Core.Me.MePlan plan) => plan switch
    {
        CalneTo.Core.Me.MePlan.Monthly  => L("Monthly"),
        CalneTo.Core.Me.MePlan.Yearly   => L("Yearly"),
        _                             => L("Lifetime")
    };

    /// <summary>The whole Warrior line for the header: the plan and where it stands.</summary>
    public static string WarriorText(CalneTo.Core.Me.WarriorLine line) => line switch
    {
        CalneTo.Core.Me.WarriorLine.Active a        => L("Active"),
        CalneTo.Core.Me.WarriorLine.Lifetime        => Plan(CalneTo.Core.Me.MePlan.Lifetime),
        CalneTo.Core.Me.WarriorLine.Plan p          => Plan(p.Name),
        CalneTo.Core.Me.WarriorLine.Renews r        => F("{0} · renews {1}", Plan(r.Name), Day(r.At)),
        CalneTo.Core.Me.WarriorLine.Ends e          => F("{0} · ends {1}", Plan(e.Name), Day(e.At)),
        CalneTo.Core.Me.WarriorLine.Ended d         => F("Your plan ended on {0}", Day(d.At)),
        _                                         => L("See plans"),
    };

    /// <summary>A renewal date, without a year unless it is not this one.</summary>
    public static string Day(DateTimeOffset at)
    {
        // Converting to local time first means the year compared is the one the user sees, not the
        // UTC year, which can differ near the turn of the year.
        var local = at.ToLocalTime();
        // DateTimeOffset.Now.Year is also a local year, so both sides match; a date in any other
        // year, earlier or later, gets its year written out, while one in the current year goes to
        // Short, which converts the original value to local time again and shows month and day
        // only.
        return local.Year != DateTimeOffset.Now.Year
            ? local.ToString("MMM d, yyyy", CultureInfo.CurrentCulture)
            : Short(at);
    }

    // ---- Appearance -------------------------------------------------------

    public static string AppearanceTitle => L("Appearance");
    public static string AppearanceLine => L("Ember stays purple in every theme.");
    public static string Lilac => L("Lilac & lime");
    public static string MoreColours => L("More colours are on their way.");

    /// <summary>
    /// Light and Dark have their own words; every other Appearance value, not just Auto, reads
    /// "Auto".
    /// </summary>
    public static string Mode(CalneTo.Core.Me.Appearance mode) => mode switch
    {
        CalneTo.Core.Me.Appearance.Light => L("Light"),
        CalneTo.Core.Me.Appearance.Dark  => L("Dark"),
        _                              => L("Auto")
    };

    // ---- About ------------------------------------------------------------

    public static string More => L("More");
    public static string Learn => L("Learn");
    public static string Share => L("Share CalneTo");
    /// <summary>
    /// Shown after the share link has been put on the clipboard, and so worded as a done action.
    /// </summary>
    public static string ShareCopied => L("Link copied. Paste it to share CalneTo.");
    public static string About => L("About");
    public static string By => L("by brideza.in");
    /// <summary>
    /// The version string is inserted unchanged, so whatever form the caller passes is what the
    /// user reads.
    /// </summary>
    public static string Version(string version) => F("Version {0}", version);

    public static string Edition => L("Edition");
    public static string Updates => L("Updates");
    public static string UpdatesButton => L("Get the newest version");
    public static string Legal => L("Legal & support");
    public static string Help => L("Help & support");
    public static string HelpLine => L("Contact us");
    public static string Website => L("Our website");
    public static string Terms => L("Terms of service");
    public static string Privacy => L("Privacy policy");
    public static string AboutText => L("CalneTo is made by brideza.in, a company working on digital safety. Ember blocks adult content across your PC, and your streak grows while he’s on guard.");
    public static string Rights => L("© 2026 brideza.in. All rights reserved.");
    /// <summary>Sign out, under its older name.</summary>
    public static string Leave => L("Sign out");
    /// <summary>
    /// Leave above returns the very same source text, so the two members always read identically
    /// and either can be used.
    /// </summary>
    public static string SignOut => L("Sign out");
    public static string Delete => L("Delete account");

    /// <summary>One line under the account: how the lock stands.</summary>
    public static string ExitLine(CalneTo.Core.Me.ExitLock held) => held switch
    {
        CalneTo.Core.Me.ExitLock.Until u    => F("Locked until {0} · Uninstall lock is on", Short(u.At)),
        _                                 => L("Locked until your key or card opens it · Uninstall lock is on"),
    };

    // ---- The two doors, and the lock asking first ------------------------

    public static string SignOutTitle => L("Sign out?");

    /// <summary>The line on the sign-out prompt, with the streak when there is one.</summary>
    public static string SignOutLine(int? day) => day switch
    {
        null => L("I keep guarding this PC. Sign in again any time to pick your account back up."),
        > 0  => F("Your {0}-day streak stays in your account, and I keep guarding this PC. Sign in again any time.", day),
        _    => L("Your streak stays in your account, and I keep guarding this PC. Sign in again any time."),
    };

    public static string SignOutKeep => L("Stay signed in");
    public static string SignOutEmber => L("Ember, holding on");
    /// <summary>
    /// The title used when sign-out is refused; LockedLine supplies the body for both this title
    /// and the delete one below.
    /// </summary>
    public static string LockedSignOut => L("Sign out is locked");
    public static string LockedDelete => L("Delete account is locked");

    /// <summary>The reason plainly, with its date when it has one, rather than making the reader guess what held it.</summary>
    public static string LockedLine(CalneTo.Core.Me.ExitLock held) => held switch
    {
        CalneTo.Core.Me.ExitLock.Until u => F("You locked me until {0}. Signing out and deleting your account both wait until then.", u.At.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture)),
        _                              => L("You locked me with a key or a card. Signing out and deleting your account both wait until it opens."),
    };

    public static string LockedOk => L("Got it");
    public static string LockedSee => L("See my lock");
    public static string LockedEmber => L("Ember, holding on to his lock");

    /// <summary>Said when CalneTo cannot read the lock at all, which is not the same as the lock letting go.</summary>
    public static string LockUnreadableTitle => L("Ember can’t check your lock");
    /// <summary>
    /// A third case, separate from both arms of LockedLine: the lock's state is unknown, and the
    /// text says both exits wait rather than treating the unknown as open or shut.
    /// </summary>
    public static string LockUnreadableLine => L("CalneTo can’t reach its protection on this PC right now, so it can’t tell whether your Uninstall lock holds. Signing out and deleting your account wait until it can.");

    // ---- Delete account: the last word on the account -------------------

    /// <summary>The prompt, followed by the keep-word gate.</summary>
    public static string DeleteTitle => L("Delete your account?");
    /// <summary>
    /// Lists what the deletion erases on the servers and says the blocking on this PC carries on,
    /// keeping account and protection apart in the user's mind.
    /// </summary>
    public static string DeleteLine => L("This erases your account and what it keeps on our servers: streak history, Warrior’s link, challenges and messages. It can’t be undone. CalneTo keeps guarding this PC.");
    public static string DeleteBilling => L("Warrior keeps renewing");
    /// <summary>
    /// The billing warning is its own pair of strings, so it can be shown or left out apart from
    /// the main delete text.
    /// </summary>
    public static string DeleteBillingLine => L("Cancel your plan where you bought it first, or it keeps renewing.");
    public static string DeleteKeep => L("Keep my account");
    public static string DeleteContinue => L("Continue");
    public static string DeleteEmber => L("Ember, looking worried");
    /// <summary>
    /// Opens the typed-word gate whose target is Word; TypeThis, Placeholder and Field label the
    /// parts of that same step.
    /// </summary>
    public static string Plea => L("Still want to go? Type the word below.");
    public static string TypeThis => L("Type this");
    /// <summary>
    /// The word to type also goes through the lookup, so the user types whatever it returns in
    /// their language rather than a fixed English word.
    /// </summary>
    public static string Word => L("delete");
    public static string Placeholder => L("Type it here");
    public static string Field => L("Type the word");
    /// <summary>
    /// Mismatch and Typed are the two feedback lines for the typed word, one when it does not match
    /// and one when it does.
    /// </summary>
    public static string Mismatch => L("That’s not quite it.");
    public static string Typed => L("Typed.");
    public static string Proceed => L("Continue");

    // ---- Before you go ---------------------------------------------------

    public static string Ask => L("Before you go, why are you leaving?");
    public static string Back => L("Back");

    /// <summary>
    /// Each listed reason has its own label; any other value reads "Something else", so the list
    /// always shows a label for every reason.
    /// </summary>
    public static string Label(CalneTo.Core.Me.LeavingReason reason) => reason switch
    {
        CalneTo.Core.Me.LeavingReason.Urge     => L("I’m having an urge"),
        CalneTo.Core.Me.LeavingReason.BlocksTooMuch   => L("It blocks things I need"),
        CalneTo.Core.Me.LeavingReason.Slow     => L("It slows my PC down"),
        CalneTo.Core.Me.LeavingReason.NotWorking   => L("Something isn’t working"),
        CalneTo.Core.Me.LeavingReason.Privacy  => L("I’m worried about privacy"),
        CalneTo.Core.Me.LeavingReason.Price    => L("Warrior costs too much"),
        CalneTo.Core.Me.LeavingReason.NotNeeded => L("I don’t need it any more"),
        _                                    => L("Something else"),
    };

    /// <summary>An answer to the reason for leaving, or null when there is none.</summary>
    public static (string Helps, string Mind)? Reply(CalneTo.Core.Me.LeavingReason? reason) => reason switch
    {
        CalneTo.Core.Me.LeavingReason.Urge     => (L("This urge will pass in a few minutes. You’re stronger than it."), ""),
        CalneTo.Core.Me.LeavingReason.Privacy  => (L("CalneTo never keeps or sends what you browse: the blocking happens on this PC. We never sell your data, and there are no ads."), ""),
        CalneTo.Core.Me.LeavingReason.Price    => (L("Write to us about the price. We’ll do our best to help."), ""),
        CalneTo.Core.Me.LeavingReason.NotWorking   => (L("Tell us what’s wrong. We’ll fix it as fast as we can."), ""),
        CalneTo.Core.Me.LeavingReason.Slow     => (L("Tell us which PC you have. We’ll work on making Ember lighter."), ""),
        _                                    => null,
    };

    public static string Stay => L("Stay with Ember");
    /// <summary>
    /// Offered next to Stay, for the reasons whose reply asks the user to get in touch.
    /// </summary>
    public static string Write => L("Write to us");

    public static string Improve => L("One last thing. How could we do better?");
    public static string NotePlaceholder => L("Tell us anything, or leave it empty.");
    public static string NoteField => L("How we could do better");
    /// <summary>
    /// The last button of the leaving flow names the deletion outright instead of a softer
    /// "Continue", as the step that acts.
    /// </summary>
    public static string Go => L("Delete my account");
    /// <summary>
    /// The StayedTitle, StayedLine, StayedDone and StayedEmber group covers the other ending, when
    /// the user keeps the account.
    /// </summary>
    public static string StayedTitle => L("Proud of you.");
    public static string StayedLine => L("Let’s keep growing, together.");
    public static string StayedDone => L("Done");
    public static string StayedEmber => L("Ember, cheering");

    /// <summary>"Jun 1", a date written short.</summary>
    public static string Short(DateTimeOffset at) => at.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture);

    // ---- The card above the account: who you are, and what you have built -----

    public static string Edit => L("Edit profile");
    public static string EditHelp => L("Change your name and photo");
    public static string ShareProfile => L("Share");
    public static string ShareHelp => L("Copy a link to your profile");
    public static string ProfileCopied => L("Link to your profile copied.");
    public static string SettingsHelp => L("Open CalneTo’s settings");

    /// <summary>The name the card shows when the account has none of its own yet.</summary>
    public static string Guest => L("Your profile");
    public static string SignInHelp => L("Sign in to save your streak");
    /// <summary>
    /// Same source text as Guest and YourProfile, so a nameless account and a guest show one label.
    /// </summary>
    public static string NoName => L("Your profile");
    public static string Held => L("Being checked");

    public static string YourEmber => L("Your Ember");
    public static string YourPhoto => L("Your photo");

    /// <summary>
    /// Shows only the month and the year, in local time and current-culture month names, so the
    /// exact day of joining is never shown.
    /// </summary>
    public static string Since(DateTimeOffset at) => F("On CalneTo since {0}", at.ToLocalTime().ToString("MMM yyyy", CultureInfo.CurrentCulture));

    public static string NewSpark => L("New spark today");
    public static string DayStreak => L("day streak");
    public static string BestStreak => L("best streak");

    // ---- The month grid --------------------------------------------------

    public static string Calendar => L("Your calendar");
    public static string Streaks => L("Your streaks");

    public static string BadgesTitle => L("Badges");
    public static string SeeAll => L("See all");
    public static string BadgesOpen => L("Badges. See all your badges");

    public static string DayOn => L("Streak day");
    public static string DayOff => L("No activity");
    public static string Less => L("Less");

    public static string Today => L("Today");

    /// <summary>"Jan 2026 – Today", for the label above the grid.</summary>
    public static string Span(DateTime from, DateTime to) => $"{from.ToString("MMM yyyy", CultureInfo.CurrentCulture)} – {to.ToString("MMM yyyy", CultureInfo.CurrentCulture)}";

    /// <summary>"12 days with a streak", for under the label.</summary>
    public static string StreakDays(int n) => n == 1 ? L("1 day with a streak") : F("{0} days with a streak", n);

    /// <summary>
    /// Singular only for exactly 1; zero and every other count take the plural form, so 0 reads "A
    /// streak kept for 0 days".
    /// </summary>
    public static string ShelfFlame(int n) => n == 1 ? L("A streak kept for 1 day") : F("A streak kept for {0} days", n);

    /// <summary>How much is on the shelf, said in one line.</summary>
    public static string Kept(int n, int days) =>
        (n == 1 ? L("1 streak kept") : F("{0} streaks kept", n)) + " · " + (days == 1 ? L("1 day in all") : F("{0} days in all", days));

    /// <summary>
    /// The text begins with "of" and carries only the total, so it reads as the second half of a
    /// count, as in "3" followed by "of 10 badges earned".
    /// </summary>
    public static string BadgesOf(int total) => total == 1 ? L("of 1 badge earned") : F("of {0} badges earned", total);
    /// <summary>
    /// The number is not written into the text; n only chooses singular or plural, so 0 gets
    /// "badges earned".
    /// </summary>
    public static string BadgesEarned(int n) => n == 1 ? L("badge earned") : L("badges earned");

    /// <summary>
    /// The badge name is inserted untranslated; only the "Next:" frame goes through the lookup.
    /// </summary>
    public static string Next(string name) => F("Next: {0}", name);

    /// <summary>How far off the next badge is, in days.</summary>
    public static string ToGo(int n) => n == 1 ? L("1 day to go") : F("{0} days to go", n);

    public static string OnWay => L("On its way");
    public static string StreakBadges => L("Streaks");
    public static string Challenges => L("Challenges");
    public static string Locked => L("Locked");

    /// <summary>"3 wins", under a challenge badge that has been won three times.</summary>
    public static string Wins(int n) => n == 1 ? L("1 win") : F("{0} wins", n);

    /// <summary>A line at the bottom of the shelf: the two rules, set out once.</summary>
    public static string BadgesNote => L("Badges stay yours, even after a reset. A streak badge is earned once, the first time a streak reaches it; the challenge badge, once for every challenge you win.");

    /// <summary>
    /// The failure title, body and TryAgain button form one set for when the badges cannot be
    /// loaded.
    /// </summary>
    public static string BadgesFailedTitle => L("Couldn’t load your badges");
    public static string BadgesFailedLine => L("Check your connection and try again.");
    public static string TryAgain => L("Try again");

    /// <summary>The words next to the rosette, so the tier is not carried by colour alone.</summary>
    public static string Tier(CalneTo.Core.Me.BadgeTier t) => t switch
    {
        CalneTo.Core.Me.BadgeTier.Rare      => L("Rare"),
        CalneTo.Core.Me.BadgeTier.Epic      => L("Epic"),
        CalneTo.Core.Me.BadgeTier.Legendary => L("Legendary"),
        _                                 => L("Standard"),
    };

    /// <summary>The short name under the badge in the row: "14 days" for a streak, "Winner" for a challenge.</summary>
    public static string BadgeName(CalneTo.Core.Me.BadgeCell c) => c.Kind switch
    {
        CalneTo.Core.Moments.BadgeKind.Streak s => s.Days == 1 ? L("1 day") : F("{0} days", s.Days),
        CalneTo.Core.Moments.BadgeKind.Win       => L("Winner"),
        _                                       => c.Title,
    };

    /// <summary>How a badge reads aloud: its name, and whether it has been earned.</summary>
    public static string Spoken(CalneTo.Core.Me.BadgeCell c)
    {
        // Streak badges are named from the day count carried in their kind, challenge badges get
        // one fixed phrase, and any other kind falls back to the badge's own Title.
        var name = c.Kind switch
        {
            CalneTo.Core.Moments.BadgeKind.Streak s => F("{0}-day badge", s.Days),
            CalneTo.Core.Moments.BadgeKind.Win     => L("Challenge won"),
            _                                     => c.Title,
        };
        // An unearned badge keeps its name and gets a suffix, so a 7-day streak badge not yet won
        // is read as "7-day badge, not earned yet".
        return c.Earned ? name : F("{0}, not earned yet", name);
    }

    /// <summary>The title of the badge's own sheet.</summary>
    public static string SheetTitle(CalneTo.Core.Me.BadgeCell c) => c.Kind switch
    {
        CalneTo.Core.Moments.BadgeKind.Streak s => F("{0}-day streak", s.Days),
        CalneTo.Core.Moments.BadgeKind.Win     => L("Challenge champion"),
        _                                     => c.Title,
    };

    /// <summary>What a badge means, and — once earned — when it was won.</summary>
    public static string SheetLine(CalneTo.Core.Me.BadgeCell c)
    {
        // A missing Days becomes 0, used only in the unearned streak wording; 0 is not 1, so it
        // takes the plural sentence and reads "reaches 0 days". This value comes from the cell
        // itself, not from the day count inside the kind that the other methods use.
        var days = c.Days ?? 0;

        // Earned badges are described from Times, not from Days.
        if (c.Earned)
        {
            // For a challenge badge the number of entries in Times is the number of wins: 1 gives
            // the singular sentence, 3 gives "You’ve won 3 challenges.", and an empty list gives
            // "You’ve won 0 challenges."
            if (c.Kind is CalneTo.Core.Moments.BadgeKind.Win)
                return c.Times.Count == 1
                    ? L("You’ve won 1 challenge.")
                    : F("You’ve won {0} challenges.", c.Times.Count);

            // Other earned badges take the first entry of Times as their date, in local time with
            // the full month name; when Times is empty only "Earned" is shown, so an empty list
            // never reaches the index.
            return c.Times.Count > 0
                ? F("Earned on {0}", c.Times[0].ToLocalTime().ToString("MMMM d, yyyy", CultureInfo.CurrentCulture))
                : L("Earned");
        }

        // Unearned badges explain how to earn them. Streak and Win have sentences, and any other
        // kind gets an empty string rather than its title.
        return c.Kind switch
        {
            CalneTo.Core.Moments.BadgeKind.Streak => days == 1
                ? L("Earned the first time a streak reaches 1 day.")
                : F("Earned the first time a streak reaches {0} days.", days),
            CalneTo.Core.Moments.BadgeKind.Win => L("Win a challenge to earn it. Every challenge you win adds to it."),
            _ => "",
        };
    }

    /// <summary>
    /// Same source text as Edit, the card's button, so the sheet title matches the button that
    /// opens it.
    /// </summary>
    public static string EditTitle => L("Edit profile");
    public static string PhotoLabel => L("Your profile photo");
    public static string Name => L("Name");
    public static string NameHint => L("Your name");

    /// <summary>
    /// The message for a name left blank.
    /// </summary>
    public static string NameEmpty => L("Your name can’t be empty");

    public static string Email => L("Email");
    /// <summary>
    /// Explains why the email is shown but cannot be changed on this sheet.
    /// </summary>
    public static string EmailLine => L("It comes from how you signed in, so it can’t be changed here.");

    public static string Save => L("Save");
    public static string Cancel => L("Cancel");
    /// <summary>
    /// DiscardTitle, DiscardLine, DiscardKeep and DiscardGo make up the prompt about an unsaved
    /// name change; its line speaks only of the name.
    /// </summary>
    public static string DiscardTitle => L("Discard your change?");
    public static string DiscardLine => L("Your new name isn’t saved yet.");
    public static string DiscardKeep => L("Keep editing");
    public static string DiscardGo => L("Discard");

    public static string AddPhoto => L("Add your photo");
    /// <summary>
    /// Change and Remove are short button words for when a photo exists; AddPhoto is used before
    /// there is one.
    /// </summary>
    public static string ChangePhoto => L("Change");
    public static string RemovePhoto => L("Remove");
    public static string ChooseFile => L("Choose a file");

    public static string ShowTitle => L("Show my photo");
    /// <summary>
    /// Describes both states of the switch in one line: on, others see the face with Ember, off,
    /// they see Ember alone.
    /// </summary>
    public static string ShowLine => L("Others see your face with your Ember. Off: they see your Ember.");

    public static string CropTitle => L("Place your photo");
    public static string CropTurn => L("Turn the photo");
    /// <summary>
    /// Names three ways to move the photo: dragging, scrolling and the arrow keys.
    /// </summary>
    public static string CropHint => L("Drag, scroll or use the arrow keys to place it");
    public static string CropZoom => L("Zoom");
    public static string CropOut => L("Zoom out");
    public static string CropIn => L("Zoom in");
    /// <summary>
    /// CropPreview heads the preview of the photo, and CropProfile, CropLists and CropGroups label
    /// its three places: profile, lists and groups.
    /// </summary>
    public static string CropPreview => L("How others see it");
    public static string CropProfile => L("Profile");
    public static string CropLists => L("Lists");
    public static string CropGroups => L("Groups");
    public static string CropUse => L("Use this");

    public static string RemoveTitle => L("Remove your photo?");
    /// <summary>
    /// Says what removal does both here and for others, and that the photo is deleted from the
    /// servers, before RemoveGo is pressed.
    /// </summary>
    public static string RemoveLine => L("Everyone sees your Ember again, here and on older versions of the app. We delete the photo from our servers.");
    public static string RemoveGo => L("Remove photo");
    public static string RemoveKeep => L("Keep it");

    public static string PhotoUp => L("Your photo is up. Ember’s in it too.");
    /// <summary>
    /// Shown when the chosen file does not open as an image, naming JPEG and PNG as formats to try.
    /// </summary>
    public static string Unreadable => L("That file didn’t open. Try a JPEG or PNG.");

    /// <summary>"1/3", a count out of its most.</summary>
    /// <remarks>Numerals, not words, so this one is fixed rather than translated.</remarks>
    public static string Count(int n, int max) => $"{n}/{max}";
}
