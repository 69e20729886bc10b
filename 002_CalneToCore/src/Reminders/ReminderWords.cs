/*
 * Turns planned reminders and Reminders-screen state into display text, each translated line going
 * through Lang.T or Lang.F. Title and Body read a PlannedReminder: the special lines Off,
 * StageDay, StageEve, Progress and NewSpark get fixed copy, and any other line picks from a
 * four-line Bank by the reminder's index. Stage names come from EmberStages through StageName, and
 * times from the two Clock overloads. HeadLine reuses Clock and passes ReminderPage.WhenOf's
 * verdict on the next reminder to Next, which words it as today, tomorrow, a weekday or a date.
 * Unmatched heads and whens yield an empty string.
 */
using System.Globalization;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
namespace CalneTo.Core.Reminders;

/// <summary>
/// The words Ember says and the words around them. The Reminders screen, the settings row
/// and the reminders themselves all take their wording from here, and <see cref="Lang"/>
/// puts it in the chosen language.
///
/// Times are minutes of the day, printed in the culture's short-time style. A 12-hour
/// clock drops the minutes on the hour: 8 PM, not 8:00 PM.
/// </summary>
public static class ReminderWords
{
    #region Day 0

    // ## The reminder Ember sends: what is due
    //
    // S — The title of what is due: "Ember · Day 12", or the stage on the day a new stage is
    // reached. With no day it is plainly "Ember". {0} is the day number.
    public static string Title(PlannedReminder r)
    {
        // With no day there is no number to show, so every line kind falls back to the bare name.
        if (r.Day is not { } day) return "Ember";
        // StageDay, when set, picks the stage named; with StageDay null on Day 12 the title names
        // the stage that day 12 falls in.
        return r.Line == ReminderLine.StageDay
            ? Lang.F("Day {0}: {1}!", day, StageName(r.StageDay ?? day))
            : Lang.F("Ember · Day {0}", day);
    }
    #endregion

    // The words of what is due. Copy keyed on the day's line and its moment; the variation is
    // the reminder's own index, so the preview and the toast say the same thing.
    #region Day 1
    public static string Body(PlannedReminder r, bool journey)
    {
        // A missing day counts as 0, which matters only to the lines and banks that print or
        // subtract it.
        int day = r.Day ?? 0;
        // Each special line returns from inside this switch, so the everyday banks below are
        // reached only for other ReminderLine values.
        switch (r.Line)
        {
            case ReminderLine.Off:
                return Lang.T("Ready when you are. Switch me on and we light a spark.");

            case ReminderLine.StageDay:
                return Lang.T("Your flame just grew. Come and see.");

            case ReminderLine.StageEve:
                // Without a StageDay the eve looks one day ahead: on Day 29 it names the stage
                // that day 30 falls in.
                return Lang.F("One more sleep to {0}.", StageName(r.StageDay ?? day + 1));
            case ReminderLine.Progress:
            {
                // Days left are the target day minus today: StageDay 30 on Day 27 gives 3 and the
                // plural line, while exactly 1 takes the singular line.
                int remaining = (r.StageDay ?? day) - day;
                return remaining == 1
                    ? Lang.F("1 day to {0}. Today counts.", StageName(r.StageDay ?? day))
                    : Lang.F("{0} days to {1}. Today counts.", remaining, StageName(r.StageDay ?? day));
            }
            case ReminderLine.NewSpark:
                // Morning and Evening have their own first-day lines; Night and any other moment
                // fall to the last one.
                return r.Moment switch
                {
                    ReminderMoment.Morning => Lang.T("A new spark today. Let’s start it right."),
                    ReminderMoment.Evening => Lang.T("First day of a new streak. You’re doing it."),
                    _ => Lang.T("How did the first day go? Then phone down."),
                };
        }

        // The everyday banks.
        var bank = Bank(r.Moment, journey, day);
        // Index is clamped into the bank, so an index past the end reads the last line and a
        // negative one the first; with four lines, index 7 gives the fourth.
        return bank[Math.Clamp(r.Index, 0, bank.Count - 1)];
    }

    /// <summary>The everyday lines for a moment; a reminder's index picks one of them.</summary>
    public static IReadOnlyList<string> Bank(ReminderMoment m, bool journey, int day)
    {
        // Journey switches Morning and Night between pledge and check-in wording and plainer
        // greetings, while Evening reads the same either way; only the Night banks print the day
        // number.
        IReadOnlyList<string> bank = m switch
        {
            ReminderMoment.Morning => journey
                ? [Lang.T("Morning! Make today’s pledge."), Lang.T("New day, same team. Pledge with me?"), Lang.T("Good morning. One hold and today’s pledge is made."), Lang.T("Up and at it. Start the day with your pledge.")]
                : [Lang.T("Good morning! New day, same team."), Lang.T("Morning! Your flame grew a little overnight."), Lang.T("A fresh day. Let’s make it a good one."), Lang.T("Good morning. I’m on guard with you today.")],

            ReminderMoment.Evening => [Lang.T("Halfway through the day. Keep going."), Lang.T("You’re doing it. The evening is yours too."), Lang.T("Another good afternoon behind you."), Lang.T("Still going strong. I’m right here.")],

            _ => journey
                ? [Lang.T("How did today go? Check in, then phone down."), Lang.T("Nearly bedtime. One minute to check in?"), Lang.F("Day {0} is nearly done. Tell me how it went.", day), Lang.T("Before you sleep: how was today?")]
                : [Lang.F("Day {0} is nearly done. Goodnight.", day), Lang.T("Nearly bedtime. Phone down soon?"), Lang.T("A good day’s work. Sleep well."), Lang.T("Goodnight. I’ll keep watch.")],
        };
        return bank;
    }
    #endregion

    #region Day 2
    // ## The buttons on the reminder banner and the in-app card
    public static string Action(ReminderOpen open) => open switch
    {
        ReminderOpen.Pledge => Lang.T("Pledge"),
        ReminderOpen.CheckIn => Lang.T("Check in"),
        _ => Lang.T("Open"),
    };
    #endregion

    // The name of the stage a day falls in.
    #region Day 3
    public static string StageName(int day) => EmberStages.Title(EmberStages.ForDay(day));
    #endregion

    #region Day 4
    // ## The time of day
    //
    // A time is given as a minute of the day and shown in the culture's own style.

    public static string Clock(int minute, CultureInfo culture)
    {
        // The date is arbitrary and never shown; only its time of day matters, and only
        // for rendering the culture's own short-time pattern.
        var t = new DateTime(2026, 1, 1, minute / 60 % 24, minute % 60, 0, DateTimeKind.Unspecified);
        // By here t holds hour minute / 60 % 24 and minute minute % 60, so 1230 becomes 20:30,
        // 1500 wraps to 01:00, and a negative minute gives a negative hour that makes the DateTime
        // constructor throw. The pattern only tells a 12-hour clock from a 24-hour one; the
        // ordinal check is case-sensitive, so "HH:mm" keeps its own format and gives 20:30, while
        // en-US "h:mm tt" gives "8:30 PM" for 1230 and "8 PM" for 1200.
        string pattern = culture.DateTimeFormat.ShortTimePattern;

        // A 12-hour pattern keeps its marker and drops the minutes on an hour: 8 PM, not 8:00 PM.
        return pattern.Contains('h', StringComparison.Ordinal)
            ? t.ToString(minute % 60 == 0 ? "h tt" : "h:mm tt", culture)
            : t.ToString(pattern, culture);
    }

    /// <summary>An instant, shown on its own day's clock.</summary>
    public static string Clock(DateTimeOffset at, TimeZoneInfo zone, CultureInfo culture)
    {
        // Converting first makes the hour and minute those of the zone, daylight saving included,
        // rather than those of the offset the instant carries.
        DateTimeOffset local = TimeZoneInfo.ConvertTime(at, zone);
        // Seconds are dropped, so 20:30:59 shows as the 20:30 clock.
        return Clock(local.Hour * 60 + local.Minute, culture);
    }
    #endregion

    // The screen, its groups, and the lines under the switches.
    #region Day 5
    // ## The Reminders screen
    public static string ScreenTitle => Lang.T("Reminders");
    /// <summary>
    /// These are expression-bodied properties, so each read calls Lang.T again and follows the
    /// language in force at that moment.
    /// </summary>
    public static string SettingsRow => Lang.T("Reminders");
    public static string SettingsRowLine => Lang.T("Morning, evening and night, from Ember");
    public static string DayTitle => Lang.T("Ember’s day");

    /// <summary>How many reminders go out a day.</summary>
    public static string PerDay(int n) => n switch
    {
        0 => Lang.T("All off"),
        1 => Lang.T("1 reminder a day"),
        _ => Lang.F("{0} reminders a day", n),
    };

    /// <summary>The screen's opening line, read from <see cref="ReminderPage.Head"/>. The next
    /// reminder's day is worked out in <paramref name="zone"/> from <paramref name="now"/>.</summary>
    public static string HeadLine(ReminderPage.Head head, DateTimeOffset now,
        TimeZoneInfo zone, CultureInfo culture) => head switch
    {
        ReminderPage.Head.Next { Moment: var m, At: var at } => Next(
            ReminderPage.WhenOf(m, at, now, zone), Clock(at, zone, culture), zone, culture),
        ReminderPage.Head.AllOff => Lang.T("All off. Ember stays quiet until you turn one on."),
        ReminderPage.Head.Quiet => Lang.T("Ember is quiet until CalneTo can reach you again."),
        ReminderPage.Head.ProtectionOff => Lang.T("With protection off, only Morning goes out."),
        ReminderPage.Head.Count { On: var n } => PerDay(n),
        _ => "",
    };

    /// <summary>The line under the switches. The day is spelled out wherever it is not today
    /// or tomorrow: a weekday, or else a date.</summary>
    public static string Next(ReminderPage.When when, string clock, TimeZoneInfo zone, CultureInfo culture) => when switch
    {
        ReminderPage.When.Today { Moment: ReminderMoment.Morning } => Lang.F("Next: this morning at {0}", clock),
        ReminderPage.When.Today { Moment: ReminderMoment.Evening } => Lang.F("Next: this evening at {0}", clock),
        ReminderPage.When.Today => Lang.F("Next: tonight at {0}", clock),
        ReminderPage.When.Tomorrow => Lang.F("Next: tomorrow at {0}", clock),
        ReminderPage.When.Weekday w => Lang.F("Next: {0} at {1}",
                TimeZoneInfo.ConvertTime(w.At, zone).ToString("dddd", culture), clock),
        ReminderPage.When.Date d => Lang.F("Next: {0} at {1}",
                TimeZoneInfo.ConvertTime(d.At, zone).ToString("MMM d", culture), clock),
        _ => "",
    };
    #endregion

    #region Day 6
    // ## The moments, and what each one does

    public static string Name(ReminderMoment m) => m switch
    {
        ReminderMoment.Morning => Lang.T("Morning"),
        ReminderMoment.Evening => Lang.T("Evening"),
        _ => Lang.T("Night"),
    };

    /// <summary>
    /// Pledge, Halfway, CheckIn, StartDay, Goodnight and Nudge have their own wording; every other
    /// job reads as a protection-only stop.
    /// </summary>
    public static string Job(ReminderPage.Job job) => job switch
    {
        ReminderPage.Job.Pledge => Lang.T("Make today’s pledge"),
        ReminderPage.Job.Halfway => Lang.T("Halfway through the day"),
        ReminderPage.Job.CheckIn => Lang.T("Check in, then phone down"),
        ReminderPage.Job.StartDay => Lang.T("Start the day with Ember"),
        ReminderPage.Job.Goodnight => Lang.T("A goodnight from Ember"),
        ReminderPage.Job.Nudge => Lang.T("A nudge every few days"),
        _ => Lang.T("Only while protection is on"),
    };

    /// <summary>Why a reminder is skipped, in Ember's voice.</summary>
    public static string Note(ReminderPage.Note note) => note switch
    {
        ReminderPage.Note.Pledged => Lang.T("Not today: you’ve made your pledge."),
        ReminderPage.Note.CheckedIn => Lang.T("Not tonight: you’ve checked in."),
        _ => Lang.T("Not this evening: you were just here."),
    };

    /// <summary>What a switch announces for itself: the moment, the hour, and the job.</summary>
    public static string StopLabel(ReminderMoment m, int minute, ReminderPage.Job job, bool isNext, CultureInfo culture)
    {
        // The parts are joined with a fixed comma and full stop outside Lang, so only each part is
        // translated: Morning at minute 480 with Pledge reads "Morning, 8 AM. Make today’s pledge"
        // on an en-US clock.
        string t = $"{Name(m)}, {Clock(minute, culture)}. {Job(job)}";
        // Only the next stop gets the suffix, wrapped through Lang.F so its placement can follow
        // the language.
        return isNext ? Lang.F("{0}. Next reminder", t) : t;
    }

    public static string StopHint => Lang.T("Shows what Ember says and the times");
    #endregion

    #region Day 7

    public static string OtherTime => Lang.T("Other time");

    public static string Skips => Lang.T("Ember skips one you’ve already done, and never says what CalneTo is for.");

    // ## When you’re away
    public static string AwaySection => Lang.T("When you’re away");
    public static string Away => Lang.T("Go quiet when I’m away");
    /// <summary>
    /// The 3 and 14 days live only in this text; nothing in this class applies them.
    /// </summary>
    public static string AwayLine => Lang.T("Fewer after 3 days away, none after 14.");
    #endregion

    #region Day 8

    // ## On this PC
    public static string BlockedTitle => Lang.T("Your PC is blocking Ember’s reminders");
    public static string BlockedLine => Lang.T("Nothing below can reach you until it’s allowed.");
    public static string ManagedLine => Lang.T("Your organisation turned notifications off on this PC.");
    public static string UnavailableLine => Lang.T("Windows can’t show CalneTo’s notifications right now.");
    public static string BlockedAction => Lang.T("Allow notifications");
    public static string BlockedSettings => Lang.T("Turn on in Settings");

    /// <summary>The toast's source line: the app, and nothing else.</summary>
    public static string AppLine => "CalneTo";

    public static string Notifications => Lang.T("Notifications");
    public static string OnThisPc => Lang.T("On this PC");
    /// <summary>
    /// DeviceLine below returns these three, so a change here shows wherever the device state is
    /// shown; Denied and Managed both read as Off, and any other permission value gets null instead
    /// of a line.
    /// </summary>
    public static string NotificationsOn => Lang.T("On: Ember’s reminders reach you");
    public static string NotificationsOff => Lang.T("Off: reminders stay quiet");
    public static string NotificationsUnasked => Lang.T("Not asked yet");
    public static string TurnOn => Lang.T("Turn on");
    public static string Granted => Lang.T("Granted");

    // The device's last word on notifications, shared by every place that shows it.
    public static string DeviceLine(ReminderPermission p) => p switch
    {
        ReminderPermission.Allowed => NotificationsOn,
        ReminderPermission.Denied or ReminderPermission.Managed => NotificationsOff,
        ReminderPermission.NotAsked => NotificationsUnasked,
        _ => null,
    };
    #endregion
}
