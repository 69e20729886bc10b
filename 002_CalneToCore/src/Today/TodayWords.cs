/*
 * Turns the home screen's state into display text. Every string passes through Lang.T or, when it
 * has placeholders, Lang.F. StatusTitle, StatusLine, Bubble and Banner each pick words by a status
 * or banner kind. Row turns each kind of TodayRow into PowerWords, and the overall TodayStatus can
 * replace a row's own line. Ladder, LadderSpoken and Level describe the count of layers on, out of
 * five, each rung named by GuardName. The streak lines take their stages from EmberStages, and
 * Clock and Window format minutes of the day. The class keeps no state, so calls can come in any
 * order, and culture and time zone fall back to the current ones when not given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CalneTo.Core.Extension;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;

namespace CalneTo.Core.Today;

/// <summary>The one screen's words, in one place, none of them spoken twice.</summary>
public static class TodayWords
{
    /// <summary>The powers card's heading.</summary>
    public static string PowersTitle => Lang.T("Ember’s powers");

    public static string On => Lang.T("On");

    public static string Warrior => Lang.T("Warrior");

    /// <summary>
    /// Spoken also returns this when its under flag is set, so both places show the same words.
    /// </summary>
    public static string Day0 => Lang.T("Day 0");

    /// <summary>The streak card's line when protection isn't on.</summary>
    public static string OffCardLine => Lang.T("Your streak starts when Ember is on");

    /// <summary>The action that turns a layer on.</summary>
    public static string TurnOn => Lang.T("Turn on");

    /// <summary>One word, whatever the state.</summary>
    public static string StatusTitle(TodayStatus status) => status switch
    {
        TodayStatus.OnGuard => Lang.T("On guard"),
        TodayStatus.Strict => Lang.T("Strict"),
        TodayStatus.Paused => Lang.T("Paused"),
        TodayStatus.Checking => Lang.T("Checking…"),
        TodayStatus.Unreachable => Lang.T("Not connected"),
        _ => Lang.T("Off"),
    };

    /// <summary>The one line under that word, what's guarding.</summary>
    public static string StatusLine(TodayStatus status) => status switch
    {
        TodayStatus.OnGuard => Lang.T("Adult sites blocked"),
        TodayStatus.Strict => Lang.T("Adult sites blocked · Uninstall lock on"),
        TodayStatus.Off => Lang.T("Nothing is blocked right now"),
        TodayStatus.Paused => Lang.T("Website blocking for every browser and app is off"),
        TodayStatus.Checking => Lang.T("Asking your protection how it stands"),
        TodayStatus.Unreachable => Lang.T("CalneTo can’t reach its protection right now"),
        TodayStatus.NotSetUp => Lang.T("Protection isn’t set up on this PC yet"),
        _ => "",
    };

    /// <summary>Ember's speech bubble for the state, or <c>null</c> while checking.</summary>
    public static string Bubble(
        TodayStatus status,
        bool sleeping = false,
        bool justOn = false,
        int? kept = null,
        int? days = null) => status switch
    {
        TodayStatus.Checking => null,
        TodayStatus.Off => Lang.T("I can’t block anything right now."),
        TodayStatus.NotSetUp => Lang.T("Ready when you are. Switch me on and we light a spark."),
        TodayStatus.Paused => Lang.T("One of my powers was switched off."),
        TodayStatus.Unreachable => Lang.T("I can’t reach my powers right now."),
        TodayStatus.Strict => Lang.T("Hi-yah! Nothing gets past me."),
        _ => sleeping ? Lang.T("Zzz… still on guard.")
            : justOn ? Lang.T("My spark is lit. Let’s grow!")
            : kept.HasValue ? Lang.T("New spark. I’m still on guard.")
            : days.GetValueOrDefault() == 0 ? Lang.T("First day! I’m on guard.")
            : Lang.T("I’m on guard."),
    };

    /// <summary>The one banner's words, or its blank.</summary>
    public static BannerWords Banner(TodayBanner banner, bool cantAsk = false, CultureInfo culture = null)
    {
        // A null banner throws here, before its Kind is read.
        ArgumentNullException.ThrowIfNull(banner);
        // Switch arms match from top to bottom, so each guarded arm must stay above its plain
        // twin. A Lost banner whose layer is Agent gets FixAgent, and every other Lost banner gets
        // FixRouting. Unreachable with cantAsk gets CantAsk and no button, because its action is
        // null. Sleeping with no ToMinute uses 0, which Clock shows as midnight. BrowserAsk needs
        // a non-empty Ask list and takes its words from the first entry. Anything unmatched,
        // including BrowserAsk with a null or empty list, gets a blank banner with an empty id.
        return banner.Kind switch
        {
            TodayBannerKind.Lost when banner.Lost.GetValueOrDefault() == LostLayer.Agent => new BannerWords(
                BannerId.FixAgent,
                BannerTone.Lost,
                Lang.T("Ember lost a power"),
                Lang.T("Block windows stopped, so apps you limited can open."),
                Lang.T("Fix")),
            TodayBannerKind.Lost => new BannerWords(
                BannerId.FixRouting,
                BannerTone.Lost,
                Lang.T("Ember lost a power"),
                Lang.T("Website blocking stopped for every browser and app. Nothing is blocked until it’s back."),
                Lang.T("Fix")),
            TodayBannerKind.NotSetUp => new BannerWords(
                BannerId.SetUp,
                BannerTone.Info,
                Lang.T("Finish setting up CalneTo"),
                Lang.T("Switch on takes a moment, and Ember is on guard."),
                Lang.T("Set up")),
            TodayBannerKind.Unreachable when cantAsk => new BannerWords(
                BannerId.CantAsk,
                BannerTone.Info,
                Lang.T("This copy of CalneTo can’t ask"),
                Lang.T("Only CalneTo as installed on this PC can ask its service how protection stands. Open CalneTo from the Start menu."),
                null),
            TodayBannerKind.Unreachable => new BannerWords(
                BannerId.Retry,
                BannerTone.Info,
                Lang.T("CalneTo can’t reach its protection"),
                Lang.T("Your streak is safe. Nothing changes until it answers."),
                Lang.T("Try again")),
            TodayBannerKind.Sleeping => new BannerWords(
                BannerId.Sleep,
                BannerTone.Night,
                Lang.F("Sleep mode until {0}", Clock(banner.ToMinute.GetValueOrDefault(), culture)),
                Lang.T("Ember keeps watch until then."),
                null),
            TodayBannerKind.BrowserProtectionLost => new BannerWords(
                BannerId.BrowserProtection,
                BannerTone.Lost,
                Lang.T("Ember lost a power"),
                ExtensionPowers.ProtectionRemoved,
                Lang.T("Put it back")),
            TodayBannerKind.BrowserAsk when banner.Ask is { Count: > 0 } ask => new BannerWords(
                BannerId.BrowserAsk,
                BannerTone.Info,
                ExtensionBoard.AskTitle(ask),
                ask[0].Text,
                ask[0].Primary is { } primary ? ExtensionBoard.Button(primary, ask[0].Browser) : null),
            _ => new BannerWords("", BannerTone.Info, "", "", null),
        };
    }

    /// <summary>One power's words, its line and its badge.</summary>
    public static PowerWords Row(
        TodayRow row,
        TodayStatus status,
        bool free,
        TimeZoneInfo zone = null,
        CultureInfo culture = null)
    {
        // A null row throws before any type test.
        ArgumentNullException.ThrowIfNull(row);

        // Only the uninstall lock and sleep rows use this, when they are switched off. Free users
        // then see the Warrior badge, and everyone else sees none.
        var offBadge = free ? PowerBadge.Warrior : PowerBadge.None;

        // The type patterns are tried in order. The BrowsersRow arm that needs a non-null Row must
        // come before the bare BrowsersRow arm, or it would never match.
        switch (row)
        {
            case UninstallLockRow lockRow:
            {
                var title = Lang.T("Uninstall lock");
                var removed = Lang.T("CalneTo can’t be removed");

                // A lock that is off skips Body, so its line stays the same whatever the overall
                // status.
                if (!lockRow.On)
                {
                    return Plain(title, removed, offBadge);
                }

                // The line depends on Until. Null gives the "can't be removed" line, and the
                // no-date value that Locks.IsNoDate recognises gives the key-or-card line. Any
                // other value is converted to the given zone (the local zone by default) and shown
                // as a short month name and day of month.
                var rest = lockRow.Until is { } until
                    ? Locks.IsNoDate(until)
                        ? Lang.T("Opens with your key or card")
                        : Lang.F("Until {0}",
                            TimeZoneInfo.ConvertTime(until, zone ?? TimeZoneInfo.Local)
                                .ToString("MMM d", culture ?? CultureInfo.CurrentCulture))
                    : removed;

                // Body may swap this line for the paused or needs-on wording. The badge is On only
                // when neither applies.
                var (body, accent) = Body(rest);
                return Plain(title, body, accent);
            }
            case BlockAppsRow apps:
            {
                var title = Lang.T("Block apps");

                // A null, zero or negative app count shows the prompt with no badge, even while
                // paused or off.
                if (apps.Apps is not { } count || count <= 0)
                {
                    return Plain(title, Lang.T("Pick the apps that pull you in"), PowerBadge.None);
                }

                // A count of 3 gives "3 apps", and 1 gets its own singular wording.
                var rest = count == 1 ? Lang.T("1 app") : Lang.F("{0} apps", count);
                var (body, accent) = Body(rest);
                return Plain(title, body, accent);
            }
            // This row takes its title, line and badge straight from the shield, with no Body
            // override. On and Warrior carry no extra words. SetUp and Locked become Act, and
            // Broken becomes Fix. Value with empty Words shows no badge, while Value with words,
            // and any other kind, falls to Note.
            case BrowsersRow { Row: { } shield }:
            {
                var (badge, words) = shield.Mark.Kind switch
                {
                    MarkKind.On => (PowerBadge.On, null),
                    MarkKind.SetUp or MarkKind.Locked => (PowerBadge.Act, shield.Mark.Words),
                    MarkKind.Broken => (PowerBadge.Fix, shield.Mark.Words),
                    MarkKind.Warrior => (PowerBadge.Warrior, null),
                    MarkKind.Value when shield.Mark.Words.Length == 0 => (PowerBadge.None, null),
                    _ => (PowerBadge.Note, shield.Mark.Words),
                };

                return new PowerWords(row.Id, shield.Title, shield.Line, badge, row.Opens, words);
            }
            // Reached only when Row is null, because the arm above takes every non-null one.
            case BrowsersRow _:
                return Plain(ProtectWords.EveryBrowser, ProtectWords.EveryBrowserLine, PowerBadge.None);
            case SitesRow sites:
            {
                // Counts that are null or zero are left out. Sites 2 and Words 1 give "2 sites · 1
                // word", and when both are missing the prompt below is shown instead.
                var parts = new List<string>();
                if (sites.Sites is { } blocked && blocked > 0)
                {
                    parts.Add(blocked == 1 ? Lang.T("1 site") : Lang.F("{0} sites", blocked));
                }

                if (sites.Words is { } words && words > 0)
                {
                    parts.Add(words == 1 ? Lang.T("1 word") : Lang.F("{0} words", words));
                }

                if (parts.Count == 0)
                {
                    return Plain(Lang.T("Block websites"), Lang.T("Add your own to block"), PowerBadge.None);
                }

                var rest = string.Join(" · ", parts);
                var (body, accent) = Body(rest);
                return Plain(Lang.T("Block websites"), body, accent);
            }
            case SleepRow sleep:
            {
                // The time window is built before the on check because the switched-off row shows
                // it too, with the off badge.
                var window = Window(sleep.From, sleep.To, culture);
                // A null On counts as off, the same as false.
                if (sleep.On != true)
                {
                    return Plain(Lang.T("Sleep mode"), window, offBadge);
                }

                var (body, accent) = Body(window);
                return Plain(Lang.T("Sleep mode"), body, accent);
            }
            case LearnRow:
                return Plain(
                    Lang.T("Learn"),
                    Lang.T("Know what you’re up against"),
                    PowerBadge.None);
            // Any other row kind gets a blank title and line.
            default:
                return Plain("", "", PowerBadge.None);
        }

        // The row's own state, unless protection is paused, off or not set up.
        (string, PowerBadge) Body(string rest) =>
            status switch
            {
                TodayStatus.Paused => (Lang.T("Paused · until Ember’s back"), PowerBadge.None),
                TodayStatus.Off or TodayStatus.NotSetUp => (Lang.T("Needs Ember on"), PowerBadge.None),
                _ => (rest, PowerBadge.On),
            };

        // Captures row for its Id and Opens. Every row built here has no extra action words.
        PowerWords Plain(string title, string line, PowerBadge badge) =>
            new(row.Id, title, line, badge, row.Opens, null);
    }

    // ------------------------------------------------------------------
    // The guard ladder's own words.
    // ------------------------------------------------------------------

    /// <returns>The word for a count of layers on.</returns>
    public static string GuardName(int on) => on switch
    {
        <= 0 => Lang.T("Off"),
        1 => Lang.T("Light"),
        2 => Lang.T("Steady"),
        3 => Lang.T("Strong"),
        4 => Lang.T("Fortress"),
        _ => Lang.T("Unshakeable"),
    };

    /// <returns>The headline word sitting over the ladder, the name and the count both.</returns>
    public static string GuardLabel(int on) => GuardName(on) + " · " + Lang.F("{0} of 5", on);

    /// <summary>What each rung of the ladder says, in order, and where <c>current</c> sits.</summary>
    public static IReadOnlyList<LadderRung> Ladder(int on, int warriorLocked)
    {
        // Out-of-range counts are clamped, so -1 draws as 0 and 9 as 5.
        on = Math.Clamp(on, 0, 5);
        // Clamping to 5 - on keeps the borrowed rungs above the current one. With on 2 and
        // warriorLocked 2, rungs 1 to 5 come out as Reached, Here, Ahead, Warrior, Warrior, since
        // only rungs above 5 - 2 = 3 are borrowed.
        warriorLocked = Math.Clamp(warriorLocked, 0, 5 - on);

        var rungs = new LadderRung[5];
        for (var rung = 1; rung <= 5; rung++)
        {
            var state = rung < on
                ? LadderStep.Reached
                : rung == on
                    ? LadderStep.Here
                    : rung > 5 - warriorLocked
                        ? LadderStep.Warrior
                        : LadderStep.Ahead;
            // Rung n is named with GuardName(n), so rung 1 says Light and rung 5 says Unshakeable.
            // With on 0, no rung is Here.
            rungs[rung - 1] = new LadderRung(rung, GuardName(rung), state);
        }

        return rungs;
    }

    /// <summary>The whole ladder, said in one sentence, structure instead of shape.</summary>
    public static string LadderSpoken(int on)
    {
        // Clamping keeps GuardName(on + 1) within the ladder. With on 2 the result is "Steady,
        // level 2 of 5. Next: Strong.", and with on 5 there is no next level to name.
        on = Math.Clamp(on, 0, 5);
        return on switch
        {
            5 => Lang.F("{0}, the top level.", GuardName(5)),
            > 0 => Lang.F("{0}, level {1} of 5. Next: {2}.", GuardName(on), on, GuardName(on + 1)),
            _ => Lang.F("{0}. Next: {1}.", GuardName(0), GuardName(1)),
        };
    }

    public static string LevelTitle => Lang.T("Guard level");

    public static string GotIt => Lang.T("Got it");

    /// <summary>
    /// Level also uses this as the action on the every-browser and uninstall lock rows.
    /// </summary>
    public static string SetUp => Lang.T("Set up");

    /// <summary>
    /// Level's adult row offers this instead of Turn on while protection is paused.
    /// </summary>
    public static string Fix => Lang.T("Fix");

    /// <returns>The level button's name for a screen reader.</returns>
    public static string LevelButtonName(int on) => Lang.F(
        "Guard level: {0}, {1} of 5. Opens the guard levels.",
        GuardName(on),
        on);

    /// <summary>The guard levels' words: each layer's row, the count and the headline.</summary>
    public static LevelWords Level(TodayReading reading, bool free)
    {
        // A free layer that is off gets Act with the given action.
        LevelRow Row(LevelId id, string title, bool on, string action) =>
            on ? new LevelRow(id, title, LevelState.On) : new LevelRow(id, title, LevelState.Act, action);

        // A layer that is off shows Warrior with no action to free users, and Act with the action
        // to everyone else.
        LevelRow Paid(LevelId id, string title, bool on, string action) =>
            on
                ? new LevelRow(id, title, LevelState.On)
                : free
                    ? new LevelRow(id, title, LevelState.Warrior)
                    : new LevelRow(id, title, LevelState.Act, action);

        ArgumentNullException.ThrowIfNull(reading);

        var policy = reading.Policy;
        var guarding = reading.Guarding;
        // Every layer needs guarding. With no policy, the adult blocker counts as on while
        // guarding, but sleep counts as off.
        var adult = guarding && (policy?.Blocker.Adult ?? true);
        // Either SafeSearch or SafeDns is enough to light the SafeSearch row.
        var safeish = guarding && (policy?.Blocker.SafeSearch == true || policy?.Blocker.SafeDns == true);
        var every = guarding;
        var sleep = guarding && (policy?.Sleep.On ?? false);
        var locked = guarding && reading.LockHolds;
        var paused = reading.Status == TodayStatus.Paused;
        // When protection is paused or not set up, the every-browser row offers Set up. In any
        // other unguarded state it shows as plainly Off, with no action.
        var offersSetUp = reading.Status is TodayStatus.Paused or TodayStatus.NotSetUp;

        // The five rows keep the ladder's fixed order: adult, SafeSearch, every browser, sleep,
        // lock.
        var layers = new[]
        {
            Row(LevelId.Adult, Lang.T("Adult content blocker"), adult, paused ? Fix : TurnOn),
            Row(LevelId.SafeSearch, "SafeSearch", safeish, TurnOn),
            every
                ? new LevelRow(LevelId.EveryBrowser, Lang.T("Every browser and app"), LevelState.On)
                : offersSetUp
                    ? new LevelRow(LevelId.EveryBrowser, Lang.T("Every browser and app"), LevelState.Act, SetUp)
                    : new LevelRow(LevelId.EveryBrowser, Lang.T("Every browser and app"), LevelState.Off),
            Paid(LevelId.Sleep, Lang.T("Sleep mode"), sleep, TurnOn),
            Paid(LevelId.Lock, Lang.T("Uninstall lock"), locked, SetUp),
        };

        // The count comes from the reading's GuardOn and is not recounted from the rows above, so
        // the headline and label follow the reading.
        var on = reading.GuardOn;
        // True for a free user whose three free layers are on while sleep and lock are not.
        var freeOn = free && adult && safeish && every && !sleep && !locked;
        // A count of zero wins first, then the free wording, then the plain count, such as "3 of 5
        // on".
        var headline = on == 0
            ? Lang.T("Nothing is on yet")
            : freeOn
                ? Lang.T("Everything free is on")
                : Lang.F("{0} of 5 on", on);

        // The name and the label are built from the same count as the headline.
        return new LevelWords(on, reading.WarriorLocked, GuardName(on), GuardLabel(on), headline, layers);
    }

    // ------------------------------------------------------------------
    // Ember's own words.
    // ------------------------------------------------------------------

    /// <summary>The streak card's line, the next stage in a number.</summary>
    public static string StreakLine(int days, int? keptDays = null)
    {
        // A kept streak wins over every other line, whatever days says.
        if (keptDays is { } kept)
        {
            return Kept(kept);
        }

        // This is checked before the zero-day case, so a stage with no next stage always gets the
        // final line.
        if (EmberStages.Next(EmberStages.ForDay(days)) is not { } next)
        {
            return Lang.T("Starfire for good");
        }

        // Zero or negative days get the first-day line.
        if (days <= 0)
        {
            return Lang.T("Your spark is lit · it flickers tomorrow");
        }

        // Value is safe here because DaysToNext looks up the same next stage for the same days,
        // and it was found non-null above. A gap of 1 gives "Tomorrow: …!" and a gap of 4 gives "…
        // in 4 days".
        var gap = DaysToNext(days).Value;
        return gap == 1
            ? Lang.F("Tomorrow: {0}!", EmberStages.Title(next))
            : Lang.F("{0} in {1} days", EmberStages.Title(next), gap);
    }

    /// <summary>The line for a kept streak.</summary>
    public static string Kept(int days) => Lang.F(
        "Your {0}-day {1} is kept",
        days,
        EmberStages.Title(EmberStages.ForDay(days)));

    /// <returns>The days still to the next stage, or <c>null</c> if none's left.</returns>
    public static int? DaysToNext(int days) =>
        EmberStages.Next(EmberStages.ForDay(days)) is not { } next
            ? null
            : Math.Max(EmberStages.FromDay(next) - days, 0);

    /// <returns>True on the eve of the next stage.</returns>
    public static bool StreakEve(int days) => DaysToNext(days) == 1;

    // ------------------------------------------------------------------
    // The powers card's end.
    // ------------------------------------------------------------------

    /// <summary>A spoken length.</summary>
    /// <remarks>
    /// Days and hours only when there are any, minutes always, and <c>Day 0</c> when
    /// <paramref name="under"/> is set.
    /// </remarks>
    public static string Spoken(int days, int hours, int minutes, bool under)
    {
        // The under flag wins over every count.
        if (under)
        {
            return Day0;
        }

        var parts = new List<string>();

        // Days and hours are left out when they are zero, but minutes are always added. So 1, 0, 5
        // gives "1 day, 5 minutes clean", and 0, 0, 0 gives "0 minutes clean".
        if (days > 0)
        {
            parts.Add(days == 1 ? Lang.T("1 day") : Lang.F("{0} days", days));
        }

        if (hours > 0)
        {
            parts.Add(hours == 1 ? Lang.T("1 hour") : Lang.F("{0} hours", hours));
        }

        parts.Add(minutes == 1 ? Lang.T("1 minute") : Lang.F("{0} minutes", minutes));
        return Lang.F("{0} clean", string.Join(", ", parts));
    }

    /// <returns>The protection row's time, two short times joined by an en dash with spaces.</returns>
    public static string Window(int from, int to, CultureInfo culture = null) =>
        Clock(from, culture) + " – " + Clock(to, culture);

    /// <returns>A minute of the day in the language's own short time, never its seconds.</returns>
    /// <remarks>
    /// Formatted from a throwaway moment's own time, so the language's short time pattern applies.
    /// </remarks>
    public static string Clock(int minute, CultureInfo culture = null)
    {
        // With no culture given, the current culture is used, and both the pattern and the
        // formatting below take it.
        culture ??= CultureInfo.CurrentCulture;
        // Wraps any whole number into 0 to 1439, negatives included. For -30, -30 % 1440 is -30,
        // and adding 1440 and taking % 1440 gives 1410, which is 23:30. For 1500 the result is 60,
        // which is 01:00.
        var day = ((minute % 1440) + 1440) % 1440;
        // The fixed date only carries the hour and minute. The culture's short time pattern has no
        // seconds, so 1410 shows as "11:30 PM" under en-US.
        return new DateTime(2000, 1, 1, day / 60, day % 60, 0, DateTimeKind.Unspecified)
            .ToString(culture.DateTimeFormat.ShortTimePattern, culture);
    }

    /// <summary>The banners' ids.</summary>
    public static class BannerId
    {
        /// <summary>
        /// These ids are the strings Banner puts on each banner, and the blank banner carries an
        /// empty id.
        /// </summary>
        public const string FixRouting = "fixRouting";
        public const string FixAgent = "fixAgent";
        public const string SetUp = "setUp";
        public const string Retry = "retry";
        public const string Sleep = "sleep";
        public const string CantAsk = "cantAsk";
        public const string BrowserProtection = "browserProtectionLost";
        public const string BrowserAsk = "browserAsk";
    }
}
