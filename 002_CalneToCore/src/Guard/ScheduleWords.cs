/*
 * Supplies every piece of text on the Schedules page: titles, list states, row marks, editor
 * headings, chart help, the lines that explain why saving is blocked, and the save and remove
 * buttons. Fixed strings are expression-bodied properties that call Lang.T again on every read, so
 * nothing is cached, and Ways builds a new list each time. Strings with values pass them to
 * Lang.F, with clock times and lengths first run through SleepWords.Minute and SleepWords.Duration
 * and an optional culture. Composite members reuse smaller ones: RowMark picks among NoneYet,
 * AppCount and SiteCount, HeadLine wraps Line, Line uses Windows, and both Windows and Sentence
 * use Span. Caps of 200 entries, three times a day and the 72-hour wait are written into the
 * strings themselves.
 */
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Guard;

/// <summary>The words and the picture behind the Schedules page of the app.</summary>
public static class ScheduleWords {
  /// <summary>The title of the accordion the page lives in.</summary>
  public static string Title => Lang.T("App & site schedules");

  /// <summary>The beginner line under the title.</summary>
  public static string RowLine => Lang.T("Limits and rest hours for apps and websites");

  /// <summary>The first thing the page says, before the search box.</summary>
  public static string PageLine =>
    Lang.T("Pick an app or a website to rest it: always, after a daily limit, or at set times. Every day, on this PC.");

  /// <summary>What the search box asks for.</summary>
  public static string Search => Lang.T("Search apps or type a website");

  /// <summary>The search box's label.</summary>
  public static string SearchLabel =>
    Lang.T("Search apps, or type a website to give it a schedule");

  /// <summary>The callout near the search box, or the empty list.</summary>
  public static string LockCallout =>
    Lang.T("Uninstall lock is on: a tighter schedule saves now; anything looser waits 72 hours.");

  /// <summary>What the list says when nothing has a schedule.</summary>
  public static string NothingScheduled => Lang.T(
    "Nothing has a schedule yet. Pick an app or add a website below, and give it a daily limit or set times.");

  /// <summary>What the list says when the search finds nothing.</summary>
  public static string NothingScheduledMatches(string search)
    => Lang.F("No app or website with a schedule matches “{0}”.", search);

  /// <summary>A row's type word for a site.</summary>
  public static string Website => Lang.T("Website");

  /// <summary>The section of typed sites the list can offer.</summary>
  public static string AddWebsite => Lang.T("Add a website");

  /// <summary>The line under a site being offered, the name carrying the accent.</summary>
  public static string AddSite(string host) => Lang.F("Add {0}", host);

  /// <summary>The line shown when nothing is typed but sites should be named.</summary>
  public static string TypeAWebsite => Lang.T(
    "Type a website in the search field, like youtube.com, and press Enter.");

  /// <summary>A site row's scope line when it is blocked all day.</summary>
  public static string RestingEverywhere => Lang.T("Resting now, in every browser and app");

  /// <summary>The line over a site's schedule: where it holds.</summary>
  public static string SiteHead => Lang.T("Website · every browser and app on this PC");

  /// <summary>The big word over a site schedule when it is blocked, the site's name carrying its accent.</summary>
  public static string SiteNeverOpens(string host) => Lang.F("{0} won’t open", host);

  /// <summary>The line it lands on when the rule blocks all day.</summary>
  public static string SiteAlwaysLine => Lang.T(
    "Blocked all day, every day, in every browser and app on this PC.");

  /// <summary>The line it lands on when it only rests at set times.</summary>
  public static string SiteHoursLine => Lang.T("Its times hold in every browser and app on this PC.");

  /// <summary>The note on a site the user blocked themselves.</summary>
  public static string OnYourList(string host) => Lang.F(
    "{0} is blocked on Sites & keywords, so it’s closed all day already.", host);

  /// <summary>The button that opens Sites &amp; keywords.</summary>
  public static string OpenSites => Lang.T("Open Sites & keywords");

  /// <summary>The note when a site can't be given another schedule because the list is full.</summary>
  public static string SiteFull => Lang.F(
    "Warrior covers up to {0} apps and websites. Remove one to give this one a schedule.",
    200);

  /// <summary>A row's count of websites with a schedule.</summary>
  public static string SiteCount(int n)
    => n == 1 ? Lang.T("1 website") : Lang.F("{0} websites", n);

  /// <summary>A row's count of apps and of websites together, each only when it has any.</summary>
  public static string RowMark(int apps, int sites)
    => apps == 0 && sites == 0 ? NoneYet
      : sites == 0 ? AppCount(apps)
      : apps == 0 ? SiteCount(sites)
      : AppCount(apps) + " · " + SiteCount(sites);

  /// <summary>The heading over the apps and websites that already have a schedule.</summary>
  public static string WithSchedule(int count) => Lang.F("With a schedule · {0}", count);

  /// <summary>The heading over the apps and websites that don't.</summary>
  public static string EverythingElse(int count) => Lang.F("Everything else on this PC · {0}", count);

  /// <summary>What the list says when nothing else is installed to give a schedule to.</summary>
  public static string NoOtherApps => Lang.T("No other apps on this PC.");

  /// <summary>What the list says when the search finds nothing.</summary>
  public static string NoAppsMatch(string search) => Lang.F("No apps match “{0}”.", search);

  /// <summary>The label for the free space counter, with the used and the cap.</summary>
  public static string FreeCount(int used, int cap) => Lang.F("{0} / {1} free", used, cap);

  /// <summary>A row's mark with no schedule.</summary>
  public static string AlwaysOpen => Lang.T("Always open");

  /// <summary>A row's mark with a schedule.</summary>
  public static string Resting => Lang.T("Resting");

  /// <summary>A row greyed out because the app is not on this PC.</summary>
  public static string NotOnThisPc => Lang.T("Not on this PC");

  /// <summary>What the greyed row then promises.</summary>
  public static string HoldsAgain => Lang.T("Its schedule holds again if it’s installed.");

  /// <summary>The placeholder while the installed list is read.</summary>
  public static string LoadingApps => Lang.T("Loading apps");

  /// <summary>A count of zero.</summary>
  public static string NoneYet => Lang.T("None yet");

  /// <summary>A count of apps, with the singular note so one reads "1 app".</summary>
  public static string AppCount(int n) => n == 1 ? Lang.T("1 app") : Lang.F("{0} apps", n);

  /// <summary>The one line the list says about an app: what its schedule does.</summary>
  public static string Line(AppRule rule, System.Globalization.CultureInfo? culture = null) {
    // A null rule throws ArgumentNullException here, before the switch reads rule.Kind. Line is
    // also reached through HeadLine, but only after HeadLine has handled a null rule as
    // NoScheduleYet, so a null from that path never gets this far.
    System.ArgumentNullException.ThrowIfNull(rule);
    // Always gets a fixed phrase, and Limit formats LimitMinutes as a length. Because
    // GetValueOrDefault is used, a rule with no limit set reads as the type's default instead of
    // throwing. AllowedAt lists its windows under "Allowed". The discard arm catches BlockedAt and
    // any other kind value, so anything unnamed reads as "Blocked" with its windows. Windows joins
    // the windows with ", ", so an empty window list leaves the phrase with nothing after the
    // word. HeadLine adds "· every day" to every kind except Limit.
    return rule.Kind switch {
      RuleKind.Always => Lang.T("Always blocked"),
      RuleKind.Limit => Lang.F("{0} a day", SleepWords.Duration(rule.LimitMinutes.GetValueOrDefault())),
      RuleKind.AllowedAt => Lang.F("Allowed {0}", Windows(rule.Windows, culture)),
      _ => Lang.F("Blocked {0}", Windows(rule.Windows, culture))
    };
  }

  /// <summary>"9:00 pm–7:00 am" as the app words it, several together with a comma.</summary>
  public static string Windows(System.Collections.Generic.IEnumerable<DailyWindow> windows,
                               System.Globalization.CultureInfo? culture = null)
    => string.Join(", ", windows.Select(w => Span(w, culture)));

  /// <summary>One block: the two times with a dash, the way the picture draws it, so this writes them once.</summary>
  public static string Span(DailyWindow window, System.Globalization.CultureInfo? culture = null)
    => SleepWords.Minute(window.From, culture) + "–" + SleepWords.Minute(window.To, culture);

  /// <summary>"12 of 60 minutes used today" and the fill for its bar, or nothing when nothing is known today.</summary>
  public static (string Used, double Fraction)? Used(double? usedSeconds, int limitMinutes) {
    // A null usedSeconds means nothing is known about today, so the method returns null instead of
    // a string and fraction. That lets a caller tell "no data" apart from "zero used", which still
    // produces "0 of N minutes". The property pattern both checks for a value and unwraps it into
    // seconds.
    if (usedSeconds is not { } seconds) return null;
    // Whole minutes come from truncating toward zero, so a partial minute never counts. For
    // example, 119 seconds gives 1 and 59 seconds gives 0. The bar and the text therefore only
    // move once a full minute has passed.
    var used = (int)(seconds / 60.0);
    // The minutes shown are capped at the limit, so 75 used against a 60-minute limit reads "60 of
    // 60 minutes used today". The fraction is used divided by limit, capped at 1.0: 12 of 60 fills
    // 0.2 of the bar and 75 of 60 fills it completely. When the limit is zero or less, the
    // fraction is forced to 0.0 so there is no division by zero, and the text reads "0 of 0" for a
    // zero limit.
    return (Lang.F("{0} of {1} minutes used today", System.Math.Min(used, limitMinutes), limitMinutes),
      limitMinutes > 0 ? System.Math.Min(used / (double)limitMinutes, 1.0) : 0.0);
  }

  /// <summary>The note under a rule the lock will hold: which way is looser for its kind.</summary>
  public static string LockNote(RuleKind kind) => kind switch {
    RuleKind.Limit => Lang.T(
      "Uninstall lock is on: a shorter limit saves now; a longer one waits 72 hours."),
    RuleKind.AllowedAt or RuleKind.BlockedAt => Lang.T(
      "Uninstall lock is on: more blocked time saves now; less waits 72 hours."),
    _ => Lang.T("Uninstall lock is on: blocking less, or removing this, waits 72 hours.")
  };

  /// <summary>The one line when today's use cannot be read at all.</summary>
  public static string UseUnreadable => Lang.T("Today’s use can’t be read right now");

  /// <summary>The heading: what has been used, of what the rule allows.</summary>
  public static string UsedOf(int used, int limit) => Lang.F("{0} of {1} min used today", used, limit);

  /// <summary>What is left of a length of time, in the app's own words for it.</summary>
  public static string Left(int minutes) => Lang.F("{0} left", SleepWords.Duration(minutes));

  /// <summary>The heading once the time runs out.</summary>
  public static string UsedUpToday => Lang.T("Used up today");

  /// <summary>The heading of a day shown blocked all day, with no times at all.</summary>
  public static string RestsAllDay => Lang.T("Rests all day");

  /// <summary>"Rests till" a time: 360 is "Rests till 6:00 am".</summary>
  public static string RestsTill(int minute, System.Globalization.CultureInfo? culture = null)
    => Lang.F("Rests till {0}", SleepWords.Minute(minute, culture));

  /// <summary>"Opens at" a time, its first letter upper case: 1380 is "Opens at 11:00 pm".</summary>
  public static string OpensAt(int minute, System.Globalization.CultureInfo? culture = null) {
    // The phrase is built from the lower-case "opens at {0}" form with the time filled in. Only
    // its first character is raised on the next line, so whatever Lang.F returns keeps the rest of
    // its casing.
    var lower = Lang.F("opens at {0}", SleepWords.Minute(minute, culture));
    // The empty-string guard returns "" instead of indexing lower[0], which would throw on an
    // empty result. The first character is raised using CurrentCulture, not the culture parameter,
    // and lower[1..] is appended unchanged. So "opens at 11:00 pm" becomes "Opens at 11:00 pm".
    return string.IsNullOrEmpty(lower) ? "" : char.ToUpper(lower[0], System.Globalization.CultureInfo.CurrentCulture) + lower[1..];
  }

  /// <summary>"Rests at" a time: 1320 is "Rests at 10:00 pm".</summary>
  public static string RestsAt(int minute, System.Globalization.CultureInfo? culture = null)
    => Lang.F("Rests at {0}", SleepWords.Minute(minute, culture));

  /// <summary>"Open till" a time: 360 is "Open till 6:00 am".</summary>
  public static string OpenTill(int minute, System.Globalization.CultureInfo? culture = null)
    => Lang.F("Open till {0}", SleepWords.Minute(minute, culture));

  /// <summary>The heading over an app with no schedule.</summary>
  public static string NoScheduleYet => Lang.T("No schedule yet · schedules apply every day");

  /// <summary>The heading over an app's picture: what its schedule does.</summary>
  public static string HeadLine(AppRule? rule, System.Globalization.CultureInfo? culture = null)
    => rule is null ? NoScheduleYet
      : rule.Kind == RuleKind.Limit ? Line(rule, culture)
      : Lang.F("{0} · every day", Line(rule, culture));

  /// <summary>The button that opens the menu of other apps whose schedule can be copied.</summary>
  public static string CopyFrom => Lang.T("Copy from…");

  /// <summary>The menu's head.</summary>
  public static string CopyHead => Lang.T("Copy a schedule from");

  /// <summary>The note back the copy makes, the source's name carrying the accent.</summary>
  public static string Copied(string name) => Lang.F(
    "Copied from {0}’s schedule. Nothing changes until you save.", name);

  /// <summary>The button that takes a copied schedule back.</summary>
  public static string Undo => Lang.T("Undo");

  /// <summary>The picture box's head, the app's name carrying its accent.</summary>
  public static string HowBlocked(string name) => Lang.F("How {0} is blocked", name);

  /// <summary>The note under the picture: a rule never closes CalneTo itself.</summary>
  public static string NeverRestedNote => Lang.T(
    "CalneTo keeps this app open whatever a rule says, so you can always reach help and settings.");

  /// <summary>The ways the picture lets one app's rule be: the kind, its title, its short description.</summary>
  public static IReadOnlyList<(RuleKind Kind, string Title, string Description)> Ways => [
    (RuleKind.Always, Lang.T("Always blocked"), Lang.T("Never opens")),
    (RuleKind.Limit, Lang.T("Daily limit"), Lang.T("Some time each day")),
    (RuleKind.AllowedAt, Lang.T("Allowed times"), Lang.T("Open only at set times")),
    (RuleKind.BlockedAt, Lang.T("Blocked times"), Lang.T("Closed at set times"))
  ];

  /// <summary>The big word when the time runs out, the app's name carrying its accent.</summary>
  public static string WontOpen(string name) => Lang.F("{0} won’t open", name);

  /// <summary>The line below an always-blocked app.</summary>
  public static string AlwaysLine => Lang.T(
    "Blocked all day, every day. If it’s opened, CalneTo covers it until it’s closed.");

  /// <summary>The words "a day".</summary>
  public static string ADay => Lang.T("a day");

  /// <summary>Lowers the shown value.</summary>
  public static string FiveLess => Lang.T("Five minutes less");

  /// <summary>Raises the shown value.</summary>
  public static string FiveMore => Lang.T("Five minutes more");

  /// <summary>The word "Today".</summary>
  public static string Today => Lang.T("Today");

  /// <summary>What is shown once the time is gone.</summary>
  public static string UsedUp => Lang.T("Used up");

  /// <summary>How much was used today, and that it starts again at midnight.</summary>
  public static string UsedToday(int minutes) => Lang.F(
    "{0} used today · starts again at midnight", SleepWords.Duration(minutes));

  /// <summary>The picture's line below a limit once the time is gone.</summary>
  public static string BlockedOnSave(int usedMinutes, string name) => Lang.F(
    "You’ve used {0} today, so {1} is blocked as soon as you save, until midnight.",
    SleepWords.Duration(usedMinutes), name);

  /// <summary>The picture's line below a limit when today's use can't be read.</summary>
  public static string UseUnreadableLimit => Lang.T(
    "Today’s use can’t be read right now. The limit still counts.");

  /// <summary>The picture's line below a daily limit.</summary>
  public static string LimitLine(string name) => Lang.F(
    "When the time’s up, {0} is blocked until midnight. Ten minutes before, a quiet heads-up that never names the app.",
    name);

  /// <summary>A key of the picture's key.</summary>
  public static string KeyBlocked => Lang.T("Blocked");

  /// <summary>The other key of the picture's key.</summary>
  public static string KeyOpen => Lang.T("Open");

  /// <summary>The word "Now".</summary>
  public static string Now => Lang.T("Now");

  /// <summary>The line above the chart: for how much of the day the app is blocked and open.</summary>
  public static string Total(int resting) => resting >= 1440
    ? Lang.T("Blocked all day")
    : resting <= 0
      ? Lang.T("Open all day")
      : Lang.F("Blocked {0} · open {1}", SleepWords.Duration(resting), SleepWords.Duration(1440 - resting));

  /// <summary>The chart's line about its handles for blocked times: click an empty part to add one.</summary>
  public static string StripBlockedHow => Lang.T(
    "Drag a white handle to change a time. Click an empty part of the day to add one there.");

  /// <summary>The chart's line about its handles for allowed times: click a lilac part to open it.</summary>
  public static string StripAllowedHow => Lang.T(
    "Drag a white handle to change a time. Click a lilac part of the day to open it there.");

  /// <summary>A group's title with its count: "Blocked times · 2 of 3".</summary>
  public static string BlockedTimes(int count) => Lang.F("Blocked times · {0} of {1}", count, ScheduleDraft.MaxWindows);

  /// <summary>The group for the times the app is allowed.</summary>
  public static string OpenTimes(int count) => Lang.F("Open times · {0} of {1}", count, ScheduleDraft.MaxWindows);

  /// <summary>A group's button for one more time.</summary>
  public static string AddATime => Lang.T("Add a time");

  /// <summary>A group's note for what one day can be given.</summary>
  public static string UpTo => Lang.F("Up to {0} times", ScheduleDraft.MaxWindows);

  /// <summary>The word before a time's start.</summary>
  public static string From => Lang.T("From");

  /// <summary>The word joining the two.</summary>
  public static string To => Lang.T("to");

  /// <summary>The slot over a bar that lands in tomorrow.</summary>
  public static string NextDay => Lang.T("next day");

  /// <summary>A remove button's label.</summary>
  public static string RemoveTime(int number) => Lang.F("Remove time {0}", number);

  /// <summary>A bar's own line, when its start is the handle: "Time 1 starts at 6:00 am".</summary>
  public static string TimeStarts(int number, string at) => Lang.F("Time {0} starts at {1}", number, at);

  /// <summary>A bar's own line, when its end is the handle: "Time 1 ends at 10:00 pm".</summary>
  public static string TimeEnds(int number, string at) => Lang.F("Time {0} ends at {1}", number, at);

  /// <summary>A drag handle's own label, the point grabbed named with its number.</summary>
  public static string GripStart(int number) => Lang.F("Time {0}, start", number);

  /// <summary>The same, when the handle is the bar's end.</summary>
  public static string GripEnd(int number) => Lang.F("Time {0}, end", number);

  /// <summary>The note shown when two times overlap.</summary>
  public static string Overlap(int first, int second) => Lang.F(
    "Times {0} and {1} overlap, so they’ll be saved as one time.", first, second);

  /// <summary>The sentence the day is read back as: "Northbook Pulse is blocked 9:00 pm–7:00 am, every day."</summary>
  public static string Sentence(string name, bool blocked, IReadOnlyList<DailyWindow> windows,
                                System.Globalization.CultureInfo? culture = null) {
    // Each window is formatted once through Span and kept in a list, so the count switch and the
    // indexing below can use it without formatting the windows again.
    var spans = windows.Select(w => Span(w, culture)).ToList();
    // The joining follows the count. None gives an empty string, one gives the span alone, and two
    // become "A and B". Three or more join all but the last with ", " and add the last after ",
    // and", so three windows read "A, B, and C". With no windows, the sentence below still prints,
    // with nothing where the times would be.
    var joined = spans.Count switch {
      0 => "",
      1 => spans[0],
      2 => Lang.F("{0} and {1}", spans[0], spans[1]),
      _ => Lang.F("{0}, and {1}", string.Join(", ", spans.Take(spans.Count - 1)), spans[^1])
    };
    // The blocked flag decides what the windows mean. When true, they are the closed times and the
    // rest of the day is open. When false, they are the only open times and the rest is blocked.
    // The same joined text fits either way, so the caller must pass the flag that matches the
    // rule's kind.
    return blocked
      ? Lang.F("{0} is blocked {1}, every day. It’s open the rest of the day.", name, joined)
      : Lang.F("{0} opens only {1}, every day. It’s blocked the rest of the day.", name, joined);
  }

  /// <summary>The one line under the choices: why the save button stays dim.</summary>
  public static string PickFive => Lang.T("Pick at least 5 minutes.");

  /// <summary>The one line under the choices: why the save button stays dim.</summary>
  public static string AddTimeFirst => Lang.T("Add a time first.");

  /// <summary>The one line under the choices: why the save button stays dim.</summary>
  public static string WholeDay => Lang.T(
    "That’s the whole day. Pick Always blocked above instead.");

  /// <summary>The one line under the choices: why the save button stays dim.</summary>
  public static string OpenAllDay(string name) => Lang.F(
    "That leaves {0} open all day. Pick shorter times, or remove its schedule.", name);

  /// <summary>The note when an app can't be given a schedule because the list is full.</summary>
  public static string WarriorFull => Lang.F(
    "Warrior covers up to {0} apps. Remove one to give this one a schedule.",
    200);

  /// <summary>Beside the save button when the lock would hold the change: it waits 72 hours first.</summary>
  public static string SavingWaits =>
    Lang.T("Saving starts a 72-hour wait. Blocking stays as it is until it ends.");

  /// <summary>One of the save buttons.</summary>
  public static string RemoveSchedule => Lang.T("Remove schedule");

  /// <summary>One of the save buttons.</summary>
  public static string Cancel => Lang.T("Cancel");

  /// <summary>One of the save buttons.</summary>
  public static string Save => Lang.T("Save");

  /// <summary>A save button said once the lock would hold the change.</summary>
  public static string StartWait => Lang.T("Start the 72-hour wait");

  /// <summary>The question a removal is asked with, the app's name carrying its accent.</summary>
  public static string RemoveAsk(string name) => Lang.F("Remove {0}’s schedule?", name);

  /// <summary>What is said once a working removal went through.</summary>
  public static string WontRest(string name) => Lang.F("{0} won’t rest any more.", name);

  /// <summary>The note above the remove button when the lock would hold it.</summary>
  public static string RemoveWaits => Lang.T(
    "Uninstall lock is on, so removing it starts a 72-hour wait. Blocking stays until it ends.");

  /// <summary>One of the buttons of the question a removal is asked with.</summary>
  public static string KeepIt => Lang.T("Keep it");

  /// <summary>The title of the offer of bigger lists.</summary>
  public static string OfferTitle => Lang.T("Bigger lists");

  /// <summary>The sizes the bigger lists offer.</summary>
  public static string OfferLine => Lang.F(
    "Up to {0} apps, {1} sites and {2} words.",
    200,
    1000,
    200);
}
