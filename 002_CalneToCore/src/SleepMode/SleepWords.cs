/*
 * Turns sleep-mode state, waits and locks into display strings and callouts, with every phrase
 * passed through Lang.T or Lang.F. Each date is first moved by Local into the given time zone, or
 * the machine's own zone, and then formatted with the given culture or the current one. Short,
 * ShortWithTime and Time are the building blocks that the status, lock, note, outcome and wait
 * sentences reuse. Countdowns go through Left and DaysLeft, which round up, so a running wait
 * never reads as zero. Callout methods return null when there is nothing to say, and the order of
 * their checks or switch arms decides which message wins.
 */
using System.Globalization;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;

namespace CalneTo.Core.SleepMode;

/// <summary>
/// Sleep mode's words and the small decisions behind them, kept apart
/// from the window that shows them.
///
/// <para>Days are counted by the calendar, so a night that ends tomorrow
/// morning reads "Tomorrow" rather than a number of hours.</para>
/// </summary>
public static partial class SleepWords
{
    public static string Title => Lang.T("Sleep mode");

    // --- dates ----------------------------------------------------------

    /// <summary>
    /// "Sat, Aug 29" — never numeric. In most of the world numeric dates
    /// run day-month and most of the rest month-day, so "08/09" could not
    /// be read back. The year joins only outside the current one, because
    /// that is when it carries information.
    /// </summary>
    public static string Short(DateTimeOffset date, DateTimeOffset now,
        CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        var current = culture ?? CultureInfo.CurrentCulture;
        var then = Local(date, zone);
        var day = then.ToString("ddd, MMM d", current);
        // Both dates go through the same zone, so near the turn of the year the comparison uses
        // the local year, not the UTC one; a date in any other year gains ", {year}" after the
        // day.
        return then.Year == Local(now, zone).Year
            ? day
            : $"{day}, {then.Year}";
    }

    /// <summary>
    /// Date and time are both taken in the same zone, so a time just after midnight stays beside
    /// its own day.
    /// </summary>
    public static string ShortWithTime(DateTimeOffset date, DateTimeOffset now,
        CultureInfo? culture = null, TimeZoneInfo? zone = null)
        => Short(date, now, culture, zone) + ", " + Time(date, culture, zone);

    public static string Time(DateTimeOffset date,
        CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        var current = culture ?? CultureInfo.CurrentCulture;
        // ShortTimePattern carries the culture's 12- or 24-hour choice and shows hours and minutes
        // only, never seconds.
        return Local(date, zone).ToString(current.DateTimeFormat.ShortTimePattern, current);
    }

    /// <summary>A time of day: "11:00 PM", or in a 24-hour culture "23:00".</summary>
    public static string Minute(int minute, CultureInfo? culture = null)
    {
        var current = culture ?? CultureInfo.CurrentCulture;
        // The wrapped minute is split by /60 and %60 into the hour and minute of a fixed date
        // whose day is never printed: 1380 gives hour 23, minute 0, so "11:00 PM" or "23:00".
        var wrapped = SleepDialGrip.Wrap(minute);
        return new DateTime(2000, 1, 1, wrapped / 60, wrapped % 60, 0,
            DateTimeKind.Unspecified).ToString(current.DateTimeFormat.ShortTimePattern, current);
    }

    public static string Hour(int minute, CultureInfo? culture = null)
    {
        var current = culture ?? CultureInfo.CurrentCulture;
        var wrapped = SleepDialGrip.Wrap(minute);
        // A 't' in the short time pattern means the culture shows an AM/PM designator, so minute
        // 1380 reads "11 PM"; without one it reads "23". Minutes are dropped, leaving only the
        // hour.
        var twelveHour = current.DateTimeFormat.ShortTimePattern.Contains('t', StringComparison.Ordinal);
        var date = new DateTime(2000, 1, 1, wrapped / 60, 0, 0, DateTimeKind.Unspecified);
        if (!twelveHour) return date.ToString("HH", current);
        return date.ToString("h tt", current);
    }

    /// <summary>"8 h", "12 h", "45 min", "11 h 30 min".</summary>
    public static string Duration(int minutes)
    {
        // Integer division splits the total: 690 gives 11 and 30, so "11 h 30 min"; 480 gives "8
        // h"; 0 gives "0 min".
        var hours = minutes / 60;
        var mins = minutes % 60;
        if (hours == 0) return Lang.F("{0} min", mins);
        if (mins == 0) return Lang.F("{0} h", hours);
        return Lang.F("{0} h {1} min", hours, mins);
    }

    /// <summary>
    /// What is left, said in the largest useful unit: hours from the hour
    /// up (so "8 h" not "480 min"), minutes below it, and never zero
    /// minutes while anything is still counting.
    /// </summary>
    public static string Left(TimeSpan span)
    {
        // Negative spans clamp to zero. From one hour up, hours round up, so 3601 s and 5400 s
        // both read "2 h". Below an hour, minutes round up with a floor of 1, so 0 s and 30 s both
        // read "1 min".
        var total = Math.Max(span.TotalSeconds, 0);
        return total >= 3600
            ? Lang.F("{0} h", (int)Math.Ceiling(total / 3600))
            : Lang.F("{0} min", Math.Max((int)Math.Ceiling(total / 60), 1));
    }

    /// <summary>
    /// How far off a date is, in WHOLE days — "1 day", then "{0} days" —
    /// and under a day, in hours or minutes.
    /// </summary>
    public static string DaysLeft(DateTimeOffset until, DateTimeOffset now)
    {
        var left = until - now;
        // Anything under 24 hours, past dates included, goes to Left. Whole days round down, so 47
        // hours reads "1 day" and 49 hours reads "2 days".
        if (left.TotalSeconds < 86400) return Left(left);
        var days = (int)Math.Floor(left.TotalSeconds / 86400);
        return days == 1 ? Lang.T("1 day") : Lang.F("{0} days", days);
    }

    /// <summary>
    /// When an opt-in comes true, by calendar day: "Today", "Tomorrow",
    /// then "In {0} days". A day already past reads as today.
    /// </summary>
    public static string Soon(DateTimeOffset date, DateTimeOffset now,
        TimeZoneInfo? zone = null)
    {
        // Calendar dates in the zone are compared, not elapsed time: at 11 PM, a date at 1 AM
        // reads "Tomorrow" though it is two hours off. A negative difference clamps to 0 and reads
        // "Today".
        var days = Math.Max((Local(date, zone).Date - Local(now, zone).Date).Days, 0);
        return days switch
        {
            0 => Lang.T("Today"),
            1 => Lang.T("Tomorrow"),
            _ => Lang.F("In {0} days", days),
        };
    }

    /// <summary>
    /// The two times are joined by an en dash, and a night crossing midnight keeps its order: 1380
    /// to 420 reads "11:00 PM – 7:00 AM" in a 12-hour culture.
    /// </summary>
    public static string Times(int from, int to, CultureInfo? culture = null)
        => Minute(from, culture) + " – " + Minute(to, culture);

    // --- words ----------------------------------------------------------

    private static DateTimeOffset Local(DateTimeOffset date, TimeZoneInfo? zone)
        => TimeZoneInfo.ConvertTime(date, zone ?? TimeZoneInfo.Local);

    /// <summary>
    /// <see cref="SleepWords.StatusLine"/>'s shape, before its grammar — so
    /// the decision is a value and not prose inside an if-chain.
    /// </summary>
    public enum StatusKind
    {
        /// <summary>
        /// Each value picks one arm of StatusLine. The Strict arms name the held date, the Locked
        /// ones only say locked on, the Resting ones name the wake time, and the Before ones give
        /// the night's length and how soon it starts.
        /// </summary>
        Off, StrictResting, LockedResting, Resting, StrictBefore, LockedBefore, Before,
    }

    /// <summary>
    /// The decision behind the status sentence: off; Strict while Sleep's own lock holds to a date;
    /// Locked while it is locked on with no end date; each split by whether the night is resting
    /// now at <paramref name="minute"/> or still ahead.
    /// </summary>
    private static StatusKind Status(Sleep sleep, int minute, DateTimeOffset now)
    {
        if (!sleep.On) return StatusKind.Off;
        bool resting = SleepModeRules.Resting(sleep.Window.From, sleep.Window.To, minute);
        bool strict = sleep.HeldUntil(TrustedNow.Trusted(now)) is not null;
        bool locked = sleep.Locked && sleep.LockedUntil is null;
        return strict ? (resting ? StatusKind.StrictResting : StatusKind.StrictBefore)
            : locked ? (resting ? StatusKind.LockedResting : StatusKind.LockedBefore)
            : resting ? StatusKind.Resting : StatusKind.Before;
    }

    /// <summary>
    /// The status panel's one sentence: <c>StatusKind</c>'s decision, put
    /// in words.
    /// </summary>
    public static string StatusLine(Sleep sleep, SleepDraft current,
        DateTimeOffset now, CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        // Every piece of the sentence is computed before the switch, even those the chosen arm
        // doesn't use. The minute of day is taken in the same zone the words use.
        var minute = SleepModeRules.MinuteOfDay(now, zone);
        var kind = Status(sleep, minute, now);
        var wakes = Minute(sleep.Window.To, culture);
        // The held date is asked for at TrustedNow.Trusted(now). With none, restingUntil stays
        // empty, and only the Strict arms read it.
        var until = sleep.HeldUntil(TrustedNow.Trusted(now));
        var restingUntil = until is { } held ? Short(held, now, culture, zone) : "";
        // The length comes from the draft being edited, while the wake time and the start come
        // from the saved sleep.Window.
        var length = Duration(current.Length);
        // How long until the night starts, measured along the dial.
        DailyWindow window = sleep.Window;
        // The span runs along the dial from the current minute to the window's start and goes
        // through Duration, so 90 minutes reads "1 h 30 min".
        var startsIn = Duration(SleepDialGrip.Span(minute, window.From));
        // Before, and any kind not named in the switch, falls to the last arm.
        return kind switch
        {
            StatusKind.Off => Lang.T("Off. Apps open at night as on any other hour."),
            StatusKind.StrictResting => Lang.F("Strict until {0}, and resting now until {1}.",
                restingUntil, wakes),
            StatusKind.LockedResting => Lang.F("Locked on, and resting now until {0}.", wakes),
            StatusKind.Resting => Lang.F("Resting now until {0}.", wakes),
            StatusKind.StrictBefore => Lang.F("Strict until {0}. {1} of rest, starting in {2}.",
                restingUntil, length, startsIn),
            StatusKind.LockedBefore => Lang.F("Locked on. {0} of rest, starting in {1}.",
                length, startsIn),
            _ => Lang.F("{0} of rest. Apps start resting in {1}.", length, startsIn),
        };
    }

    /// <summary>
    /// What the current locks leave open on Sleep mode, said before anything
    /// is touched — none when Sleep mode is off or nothing holds it.
    /// </summary>
    public static SleepCallout Rules(PolicyDocument policy, DateTimeOffset now,
        CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        // The checks run by priority: Sleep mode off says nothing, the uninstall lock beats a held
        // date, and a held date beats a plain lock. A lock that has LockedUntil set, with no held
        // date, also says nothing.
        if (!policy.Sleep.On) return null;
        if (policy.Locks.IsLocked(now))
        {
            return new SleepCallout(Lang.T(
                "With Uninstall lock on, Sleep mode can’t be turned off. A longer night or one app fewer still saves."),
                CalloutHue.Brand, SleepGlyph.Lock);
        }
        // The held date is taken at the trusted time, as in StatusLine, and is formatted with
        // Short.
        if (policy.Sleep.HeldUntil(TrustedNow.Trusted(now)) is { } until)
        {
            return new SleepCallout(Lang.F(
                "Until {0}, Sleep mode stays on and a shorter night or another app can’t save. A longer night or one app fewer still does.",
                Short(until, now, culture, zone)), CalloutHue.Brand, SleepGlyph.Lock);
        }
        if (policy.Sleep.Locked && policy.Sleep.LockedUntil is null)
        {
            return new SleepCallout(Lang.T(
                "Locked: a later bedtime, an earlier wake-up or another app waits 72 hours. A longer night saves at once."),
                CalloutHue.Sun, SleepGlyph.Lock);
        }
        return null;
    }

    /// <summary>Why a held change can't save yet, and until when.</summary>
    public static string HeldLine(DateTimeOffset until, DateTimeOffset now,
        CultureInfo? culture = null, TimeZoneInfo? zone = null)
        => Locks.IsNoDate(until)
            ? Lang.T("Uninstall lock is on, so a shorter night or more apps can’t save until your key or card opens it.")
            : Lang.F("Uninstall lock is on, so a shorter night or more apps can’t save until {0}.",
                Short(until, now, culture, zone));

    /// <summary>
    /// Why the saved set is not what is on this page, and for how long.
    /// </summary>
    public static SleepCallout Note(SleepNote note, DateTimeOffset now,
        CultureInfo? culture = null, TimeZoneInfo? zone = null) => note switch
    {
        SleepNote.Held held => new SleepCallout(HeldLine(held.Until, now, culture, zone),
            CalloutHue.Brand, SleepGlyph.Lock),
        SleepNote.Strict strict => new SleepCallout(Lang.F(
            "Sleep mode is strict until {0}, so a shorter night or another app can’t save until then.",
            ShortWithTime(strict.Until, now, culture, zone)), CalloutHue.Brand, SleepGlyph.Lock),
        SleepNote.WaitRuns runs => new SleepCallout(Lang.F(
            "Sleep mode is locked: a shorter night or another app can save once its 72-hour wait ends, {0}.",
            ShortWithTime(runs.Ends, now, culture, zone)), CalloutHue.Sun, SleepGlyph.Hourglass),
        SleepNote.WaitStarted { Until: { } until } => new SleepCallout(Lang.F(
            "The 72-hour wait started. A shorter night or another app can save from {0}.",
            ShortWithTime(until, now, culture, zone)), CalloutHue.Sun, SleepGlyph.Hourglass),
        SleepNote.WaitStarted => new SleepCallout(Lang.T(
            "The 72-hour wait started. A shorter night or another app can save once it ends."),
            CalloutHue.Sun, SleepGlyph.Hourglass),
        _ => new SleepCallout(Lang.T("A night runs from 1 to 23 hours."),
            CalloutHue.Sun, SleepGlyph.Alert),
    };

    /// <summary>
    /// Outcome shows this when the service can't be reached, ahead of every other answer.
    /// </summary>
    public static string NotAnswering => Lang.T(
        "CalneTo’s protection isn’t answering, so nothing changed.");

    /// <summary>
    /// Outcome shows this when a wait's or refusal's date is already at or before now but the
    /// change still hasn't gone through.
    /// </summary>
    public static string OpensOnceTimeChecked => Lang.T(
        "Opens once CalneTo checks the time. It needs the internet for that.");

    /// <summary>
    /// What turning Sleep mode off answered, as a callout — none when it
    /// was accepted. An unreachable service answers first.
    /// </summary>
    public static SleepCallout Outcome(SleepOutcome outcome, DateTimeOffset now,
        CultureInfo? culture = null, TimeZoneInfo? zone = null) => outcome switch
    {
        SleepOutcome.Accepted => null,
        SleepOutcome.Unreachable => new SleepCallout(NotAnswering,
            CalloutHue.Coral, SleepGlyph.Alert),
        SleepOutcome.Waiting { Until: { } until } when until <= now =>
            new SleepCallout(OpensOnceTimeChecked, CalloutHue.Sun, SleepGlyph.Clock),
        SleepOutcome.Waiting waiting => new SleepCallout(Lang.F(
            "The 72-hour wait started. It can turn off from {0}.",
            waiting.Until is { } until ? ShortWithTime(until, now, culture, zone) : ""),
            CalloutHue.Sun, SleepGlyph.Hourglass),
        SleepOutcome.Refused { Until: { } until } when until <= now =>
            new SleepCallout(OpensOnceTimeChecked, CalloutHue.Sun, SleepGlyph.Clock),
        SleepOutcome.Refused { Until: null } =>
            new SleepCallout(Lang.T("Uninstall lock is on, so that stays as it is."),
                CalloutHue.Brand, SleepGlyph.Lock),
        SleepOutcome.Refused { Until: { } until } =>
            new SleepCallout(LockedUntil(until, now, culture, zone),
                CalloutHue.Brand, SleepGlyph.Lock),
        _ => null,
    };

    /// <summary>
    /// The same no-date test as HeldLine applies: the no-date value names the key or card, and any
    /// other date goes through Short. Outcome uses this for a refusal with a future date.
    /// </summary>
    public static string LockedUntil(DateTimeOffset until, DateTimeOffset now,
        CultureInfo? culture = null, TimeZoneInfo? zone = null)
        => Locks.IsNoDate(until)
            ? Lang.T("Locked until your key or card opens it")
            : Lang.F("Locked until {0}", Short(until, now, culture, zone));

    /// <summary>
    /// The running wait, beside the switch: its countdown while it runs,
    /// and how long it stays ready once it has ended.
    /// </summary>
    public static SleepCallout Wait(WaitPhase phase, DateTimeOffset now,
        CultureInfo? culture = null, TimeZoneInfo? zone = null)
        => phase.Kind switch
        {
            WaitPhaseKind.Running when phase.EndsAt is { } ends =>
                new SleepCallout(Lang.F("{0} · ready {1}", TurningOffIn(Left(ends - now)),
                    ShortWithTime(ends, now, culture, zone)), CalloutHue.Sun,
                    SleepGlyph.Hourglass),
            WaitPhaseKind.Ready when phase.LapsesAt is { } lapses =>
                new SleepCallout(ReadyUntil(lapses, now, culture, zone),
                    CalloutHue.Sun, SleepGlyph.Check),
            _ => null,
        };

    /// <summary>
    /// Wraps a countdown that is already formatted, as Wait does with Left(ends - now): 90 minutes
    /// left reads "Turning off in 2 h".
    /// </summary>
    public static string TurningOffIn(string left) => Lang.F("Turning off in {0}", left);

    /// <summary>
    /// Wait uses this with the phase's LapsesAt once the wait has ended and the switch is ready.
    /// </summary>
    public static string ReadyUntil(DateTimeOffset date, DateTimeOffset now,
        CultureInfo? culture = null, TimeZoneInfo? zone = null)
        => Lang.F("Ready to turn off until {0}", ShortWithTime(date, now, culture, zone));

    public static string WaitLapsed => Lang.T(
        "The wait ended over a day ago, so turning it off takes a new one.");

    public static string AllowedTitle(int count) =>
        Lang.F("Apps allowed during sleep time · {0}", count);

    /// <summary>
    /// The apps that stay open whatever the allowed list says.
    /// </summary>
    public static string AlwaysOpen => Lang.T("CalneTo, Settings and File Explorer always stay open.");

    /// <summary>
    /// A fallback app's title, from its id: a package's last name segment,
    /// a per-user install's folder, or the file name without ".exe".
    /// </summary>
    public static string FallbackName(string id)
    {
        // Package ids cut at the last underscore, then keep the segment after the last dot:
        // "pkg:Maker.Notes_x1" gives "Maker.Notes", then "Notes". An underscore at position 0, or
        // none at all, keeps the whole tail. A trailing dot keeps the whole name. An empty result
        // falls back to the id.
        if (id.StartsWith("pkg:", StringComparison.Ordinal))
        {
            // Cut at the last underscore, keeping what comes before it.
            var tail = id["pkg:".Length..];
            var cut = tail.LastIndexOf('_');
            var name = cut > 0 ? tail[..cut] : tail;
            // The last dotted segment names the app.
            var dot = name.LastIndexOf('.');
            var last = dot >= 0 && dot < name.Length - 1 ? name[(dot + 1)..] : name;
            return last.Length > 0 ? last : id;
        }
        var spoken = id;
        // For "exe:" ids the folder just above the file wins when both slashes are found past
        // position 0 and the folder name isn't empty: "exe:apps/my notes/run.exe" gives "My
        // Notes", title-cased in the invariant culture.
        if (id.StartsWith("exe:", StringComparison.Ordinal))
        {
            // The folder holding the file names the app, title-cased.
            var file = id.LastIndexOf('/');
            var folder = file > 0 ? id.LastIndexOf('/', file - 1) : -1;
            if (folder > 0 && file - folder > 1)
                return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
                    id[(folder + 1)..file]);
            // Without a usable folder, whatever follows the last forward slash goes on to the
            // file-name step below.
            spoken = id[(file + 1)..];
        }
        else if (id.StartsWith("path:", StringComparison.Ordinal))
        {
            // "path:" ids drop only their prefix and share the same file-name step.
            spoken = id["path:".Length..];
        }
        // Either slash kind separates segments: "C:\Tools\Run.EXE" gives "Run", with ".exe"
        // matched without regard to case.
        var slash = Math.Max(spoken.LastIndexOf('\\'), spoken.LastIndexOf('/'));
        var file2 = slash >= 0 ? spoken[(slash + 1)..] : spoken;
        if (file2.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            file2 = file2[..^4];
        }
        // An empty name, as from a path that ends in a slash, falls back to the whole id.
        return file2.Length > 0 ? file2 : id;
    }

}
