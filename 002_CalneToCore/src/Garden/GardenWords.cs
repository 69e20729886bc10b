/*
 * Produces every piece of user-facing wording for the personal garden and the shared meadow. Fixed
 * text comes back from static properties. The methods choose singular or plural wording by count,
 * pick a pot's line and rank label from its end, mark and rank, and turn bed bounds, update ages
 * and goal pace into readable text. Numbers pass through Count so they are grouped with the
 * caller's CultureInfo, and the pieces are then joined into composite descriptions such as
 * HeroDescription, MeadowDescription and BedDescription. Date helpers take only their day-or-month
 * order from the culture's MonthDayPattern, use fixed abbreviated patterns, and drop the year when
 * it matches the supplied now. Nothing is cached, so every call reads the culture passed in.
 */
using System;
using System.Globalization;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Garden;

public static class GardenWords {
    public const int Placed = 3;

    public static string Title => Lang.T("Your garden");
    public static string Eyebrow => Lang.T("Grown in total");
    /// <summary>
    /// Only n == 1 takes the singular wording; zero and negative counts fall to the plural, so
    /// Unit(0) gives the clean days text.
    /// </summary>
    public static string Unit(int n) => n == 1 ? Lang.T("clean day") : Lang.T("clean days");
    /// <summary>
    /// The singular branch is fixed text with no number inserted; other counts go through Count
    /// first, so Plants(1234, en-US) inserts "1,234".
    /// </summary>
    public static string Plants(int n, CultureInfo c) => n == 1 ? Lang.T("1 plant") : Lang.F("{0} plants", Count(n, c));
    public static string Days(int n, CultureInfo c) => n == 1 ? Lang.T("1 day") : Lang.F("{0} days", Count(n, c));
    public static string Line(string plants, string best) => Lang.F("{0} · best {1}", plants, best);
    public static string Lead => Lang.T("Every streak you grow stays here, even after a slip. Nothing you grew is ever taken away.");

    public static string Growing => Lang.T("Growing now");
    public static string Now => Lang.T("Now");
    public static string Best => Lang.T("Best");
    public static string New => Lang.T("New");
    public static string EmptyTitle => Lang.T("Your garden is waiting");
    public static string EmptyLine => Lang.T("Plants land here when a streak ends, at the stage it reached. Let’s hope it stays empty for a long time.");

    /// <summary>
    /// Joins three already-formatted parts with commas and does no lookup of its own, so each part
    /// must already be in the user's language.
    /// </summary>
    public static string PotDescription(string name, string days, string when)
        => $"{name}, {days}, {when}";

    public static string HeroDescription(string total, string unit, string line)
        => Lang.F("{0} {1} grown in total. {2}.", total, unit, line);

    public static string Loading => Lang.T("Getting your garden ready…");
    public static string UnavailableTitle => Lang.T("Couldn’t reach your garden");
    public static string UnavailableLine => Lang.T("Your plants are safe. They’ll be here as soon as you’re back online.");
    /// <summary>This is the server’s word to us, not a problem with the person’s signal.</summary>
    public static string UnavailableServerLine => Lang.T("Our side had a hiccup. Your plants are safe; try again in a moment.");
    public static string Retry => Lang.T("Try again");
    public static string OfflineAsOf(string time) => Lang.F("Offline · your garden as of {0}", time);
    public static string ServerAsOf(string time) => Lang.F("Couldn’t check just now · as of {0}", time);
    /// <summary>
    /// n is inserted as a raw int, not through Count, so large values carry no grouping separator.
    /// </summary>
    public static string Since(int n) => n == 1 ? Lang.T("+1 day since you last looked") : Lang.F("+{0} days since you last looked", n);
    public static string Checking => Lang.T("Checking for news");
    /// <summary>
    /// Any stage not listed, including the last, falls to the default arm, so every PlantStage
    /// value gets a name.
    /// </summary>
    public static string Plant(PlantStage stage) => stage switch {
        PlantStage.Seed => Lang.T("Seed"),
        PlantStage.Sprout => Lang.T("Sprout"),
        PlantStage.Leafy => Lang.T("Leafy"),
        PlantStage.Bud => Lang.T("Bud"),
        PlantStage.Bloom => Lang.T("Bloom"),
        PlantStage.Double => Lang.T("Double bloom"),
        PlantStage.Tree => Lang.T("Little tree"),
        PlantStage.Fruit => Lang.T("Fruit tree"),
        _ => Lang.T("Star tree")
    };

    public static string PotOpen => Lang.T("See this streak");
    public static string SheetSince(string date) => Lang.F("Since {0}", date);
    public static string SheetHow => Lang.T("How it grew");
    public static string Reached(string name, string date) => Lang.F("Reached {0} on {1}", name, date);
    /// <summary>
    /// The stage name is passed in already written, and n is inserted unformatted, as it is in
    /// Since.
    /// </summary>
    public static string NextStage(string name, int n) => n == 1 ? Lang.F("{0} in 1 day", name) : Lang.F("{0} in {1} days", name, n);
    public static string Hours(int n) => n == 1 ? Lang.T("hour clean") : Lang.T("hours clean");
    /// <summary>This one is language-neutral on purpose. "#1" is how people rank anywhere.</summary>
    public static string Rank(int n) => "#" + n;
    /// <summary>
    /// Takes the total pot count, not the rank; the position itself is written by Rank.
    /// </summary>
    public static string RankOf(int n) => n == 1 ? Lang.T("of 1 plant") : Lang.F("of {0} plants", n);
    public static string RankBest => Lang.T("your longest");
    public static string RankFirst => Lang.T("your first");
    public static string ShareLabel => Lang.T("of your garden");

    public static string LineNow => Lang.T("Still growing. Every day you add makes it taller.");
    public static string LineBest => Lang.T("Your longest yet. Proof of what you can do.");
    public static string LineNew => Lang.T("Freshly planted. Every day in this pot still counts.");
    public static string LineKept => Lang.T("Every day in this pot was a day you chose yourself.");

    /// <summary>A percentage, ready for <c>Pct(24)</c>. Number first because Arabic reverses the rest.</summary>
    public static string Pct(int n) => n + "%";
    public static string Done => Lang.T("Done");

    /// <summary>
    /// Earned, never decorative: "best" is a place in the order a person was actually ranked in,
    /// and it only exists when there was anything to lose to.
    /// </summary>
    public static string KindLine(PotDetail d) {
        // An open pot with no End reads as still growing, and this check runs first, so it wins
        // even when Mark is New or Rank is 1.
        if (d.End is null) return LineNow;
        // New is checked before rank, so a freshly planted pot that also ranks first reads as new,
        // not best.
        if (d.Mark is PotMark.New) return LineNew;
        // Best requires more than one pot. A lone pot with Rank 1 and Of 1 falls through to
        // LineKept.
        if (d.Rank == 1 && d.Of > 1) return LineBest;
        return LineKept;
    }

    /// <summary>
    /// With Of 5, Rank 1 gives RankBest and Rank 3 gives RankOf(5). Any Of of 1 or less gives
    /// RankFirst, whatever the Rank.
    /// </summary>
    public static string RankLabel(PotDetail d) => d.Of > 1
        ? (d.Rank == 1 ? RankBest : RankOf(d.Of))
        : RankFirst;

    // ---------------------------------------------------------------------------------------
    // Everyone's garden. A separate screen, and a separate scope than the word above: in HERO
    // "your garden" is what the person has grown, while on the meadow "your garden" is already
    // Yours against Everyone's one tap away. The two must never read as the same promise.
    // ---------------------------------------------------------------------------------------
    public static string TabYours => Lang.T("Yours");
    public static string TabEveryone => Lang.T("Everyone’s");
    public static string EveryoneEyebrow => Lang.T("Growing right now");
    /// <summary>
    /// Takes a long like the other meadow counts; only exactly 1 is singular.
    /// </summary>
    public static string PlantsUnit(long n) => n == 1 ? Lang.T("plant") : Lang.T("plants");
    public static string GrownLine(string count) => Lang.F("{0} clean days grown together", count);
    public static string MeadowDescription(string count, string unit, string line)
        => Lang.F("{0} {1} growing right now. {2}.", count, unit, line);

    public static string You => Lang.T("You");
    /// <summary>
    /// Each stage has its own whole sentence rather than inserting Plant(stage), so the stage word
    /// can be declined to fit the sentence. As in Plant, the default arm covers the last stage.
    /// </summary>
    public static string Here(PlantStage stage, string count) => stage switch {
        PlantStage.Seed => Lang.F("Your seed is one of {0}", count),
        PlantStage.Sprout => Lang.F("Your sprout is one of {0}", count),
        PlantStage.Leafy => Lang.F("Your leafy plant is one of {0}", count),
        PlantStage.Bud => Lang.F("Your bud is one of {0}", count),
        PlantStage.Bloom => Lang.F("Your bloom is one of {0}", count),
        PlantStage.Double => Lang.F("Your double bloom is one of {0}", count),
        PlantStage.Tree => Lang.F("Your little tree is one of {0}", count),
        PlantStage.Fruit => Lang.F("Your fruit tree is one of {0}", count),
        _ => Lang.F("Your star tree is one of {0}", count)
    };
    public static string HereOnly => Lang.T("Nobody else is at your stage right now");
    /// <summary>
    /// n decides the wording while count is what is printed, so the caller must pass the same
    /// number, already formatted.
    /// </summary>
    public static string Ahead(long n, string count) => n == 1
        ? Lang.F("{0} plant is further along. It started as a seed too.", count)
        : Lang.F("{0} plants are further along. Every one of them started as a seed.", count);
    public static string AheadNone => Lang.T("Nobody is further along. You’re leading the way.");
    /// <summary>"of them kept growing to day 7" means "117 out of 482 kept going". A rate, not a blame line.</summary>
    public static string Odds(int pct, int to) => Lang.F("{0}% of people who got here kept growing to day {1}.", pct, to);

    public static string Section => Lang.T("Every stage, right now");
    public static string RangeSeed => Lang.T("Day 0");
    /// <summary>
    /// This int overload writes a bed's day bounds and is separate from the date Range overload
    /// further down.
    /// </summary>
    public static string Range(int from, int to) => Lang.F("Day {0} to {1}", from, to);
    public static string RangeOpen(int from) => Lang.F("Day {0} and on", from);
    public static string Nobody => Lang.T("Nobody yet");
    public static string BedDescription(string name, string range, string count)
        => Lang.F("{0}, {1}, {2} growing", name, range, count);

    public static string GoalEyebrow => Lang.T("Together");
    public static string GoalTitle(string count) => Lang.F("To {0} clean days", count);
    public static string GoalLeft(string count) => Lang.F("{0} to go", count);
    /// <summary>
    /// Like Ahead, n picks the wording and count is printed; GoalPace passes the same value for
    /// both.
    /// </summary>
    public static string GoalDays(long n, string count) => n == 1
        ? Lang.F("about {0} day at today’s pace", count)
        : Lang.F("about {0} days at today’s pace", count);
    /// <summary>
    /// Same pairing of n and count as GoalDays, with n counting weeks.
    /// </summary>
    public static string GoalWeeks(long n, string count) => n == 1
        ? Lang.F("about {0} week at today’s pace", count)
        : Lang.F("about {0} weeks at today’s pace", count);
    /// <summary>
    /// One person takes the singular sentence; zero takes the plural.
    /// </summary>
    public static string Seeds(long n, string count) => n == 1
        ? Lang.F("{0} person planted a new seed today.", count)
        : Lang.F("{0} people planted a new seed today.", count);
    public static string Foot => Lang.T("Counts only. No names, no dates.");
    public static string UpdatedNow => Lang.T("Updated just now");
    /// <summary>
    /// There is no singular form here; Updated only passes 1 to 59, so a single minute reads in the
    /// plural wording.
    /// </summary>
    public static string UpdatedMinutes(int n) => Lang.F("Updated {0} min ago", n);
    /// <summary>
    /// Updated passes whole hours from integer division, so 119 minutes arrives as 1.
    /// </summary>
    public static string UpdatedHours(int n) => n == 1 ? Lang.T("Updated 1 hour ago") : Lang.F("Updated {0} hours ago", n);

    public static string OffTitle => Lang.T("Everyone’s garden is resting");
    public static string OffLine => Lang.T("It’ll be back soon. Your own garden is right here.");
    public static string OfflineTitle => Lang.T("The garden didn’t load");
    public static string OfflineLine => Lang.T("Check your connection and try again. Your own garden still works.");
    public static string EveryoneLoading => Lang.T("Loading everyone’s garden");
    /// <summary>
    /// Same n and count pairing as Ahead.
    /// </summary>
    public static string EveryoneSince(long n, string count) => n == 1
        ? Lang.F("+{0} plant since you last looked", count)
        : Lang.F("+{0} plants since you last looked", count);
    /// <summary>This is the server’s word to us, not a problem with the person’s signal - same split as Hero.</summary>
    public static string ServerTitle => Lang.T("Our side had a hiccup");
    public static string ServerLine => Lang.T("Everyone’s garden will be back in a moment. Your own garden is right here.");

    public static string SheetGrowing => Lang.T("growing now");
    public static string SheetOdds(int to) => Lang.F("kept growing to day {0}", to);
    public static string LookCloser => Lang.T("Hover to look closer");
    public static string SheetLine => Lang.T("Every plant here started as a seed.");

    /// <summary>"Day 14 to 41" is the range a bed is measured in; nobody has chosen that range.</summary>
    public static string BedRange(EveryoneLogic.Bed b) => b.From == 0 && b.To == 0
        ? RangeSeed
        : b.To is { } to ? Range(b.From, to) : RangeOpen(b.From);

    /// <summary>One readable age from the minutes the data reported itself.</summary>
    public static string Updated(long minutes) => minutes < 1
        ? UpdatedNow
        : minutes < 60 ? UpdatedMinutes((int)minutes) : UpdatedHours((int)(minutes / 60));

    /// <summary>Pace becomes days, then weeks. "At today's pace" does the real work; this is the colour around it.</summary>
    public static string GoalPace(EveryoneLogic.Goal g, CultureInfo c) {
        // Returns null when Days has no value or nothing is left to go, so callers must be ready
        // to show no pace line.
        if (g.Days is not { } days || g.ToGo <= 0) return null;
        // Under two weeks the estimate stays in days, e.g. 9 days reads as about 9 days.
        if (days < 14) return GoalDays(days, Count(days, c));
        // Rounds up to whole weeks: 14 gives (14 + 6) / 7 = 2 and 15 gives 3, so the week estimate
        // never falls short of the days.
        var weeks = (days + 6) / 7;
        return GoalWeeks(weeks, Count(weeks, c));
    }

    /// <summary>"482" with a grouping separator that means the same number everywhere.</summary>
    public static string Count(long n, CultureInfo c) => n.ToString("N0", c);

    // ---------------------------------------------------------------------------------------
    // Dates the way each country writes them, and never counted in days.
    // A plant is dated by WHEN, because "149 days" next to Feb 16, 2026 is what let CalneTo ship a
    // date nobody could believe. Every date here comes from the culture the device already uses:
    // no month list, no ordering, no language is hard-coded, so Arabic reads Arabic and English
    // reads English with nothing extra to keep in sync.
    // ---------------------------------------------------------------------------------------

    /// <summary>"May 2026" or "2026 مايو", the month and year a person planted something.</summary>
    public static string MonthYear(DateTimeOffset d, CultureInfo c)
        => d.ToString(Short(c.DateTimeFormat.YearMonthPattern), c);

    /// <summary>Just the date, with the year left out when it’s the year we’re in.</summary>
    public static string Date(DateTimeOffset d, DateTimeOffset now, CultureInfo c)
        => d.ToString(d.Year == now.Year ? MonthDay(c) : MonthDayYear(c), c);

    /// <summary>
    /// "May 16 – Jun 19, 2026", or with the day first where that’s the way it’s written.
    /// The year is written once, at the end, and left off when it’s the year we’re in.
    /// </summary>
    public static string Range(DateTimeOffset a, DateTimeOffset b, DateTimeOffset now, CultureInfo c) {
        if (b < a) b = a; // a clock that has slipped can’t be allowed to end before it began
        // Both ends must fall in now's year; a range that runs from the previous December into
        // this January counts as not the same year, so years are printed.
        var sameYear = a.Year == now.Year && b.Year == now.Year;
        // Read once here for the hand-built same-month text; MonthDay and MonthDayYear read the
        // culture again on their own.
        var dayFirst = DayFirst(c);
        // Compares calendar dates only, so two moments on the same day collapse to a single date
        // with no dash.
        if (a.Date == b.Date) return a.ToString(sameYear ? MonthDay(c) : MonthDayYear(c), c);

        // Computed before the branch but used only inside it, where both ends share a month, so
        // the start's month abbreviation serves for both.
        var month = a.ToString("MMM", c);
        if (a.Year == b.Year && a.Month == b.Month) {
            // For en-US, days 3 and 19 of one month give "MMM 3 – 19"; for a day-first culture
            // such as en-GB they give "3 – 19 MMM" with the month abbreviation in place.
            var days = dayFirst ? $"{a.Day} – {b.Day} {month}" : $"{month} {a.Day} – {b.Day}";
            // The year is written once at the end, after a comma only in month-first order.
            return sameYear ? days : dayFirst ? $"{days} {a.Year}" : $"{days}, {a.Year}";
        }
        // Across months: when both ends are in now's year, no year is shown; when they share
        // another year, only the end shows it; when their years differ, both ends show one.
        return sameYear
            ? a.ToString(MonthDay(c), c) + " – " + b.ToString(MonthDay(c), c)
            : a.Year == b.Year
                ? a.ToString(MonthDay(c), c) + " – " + b.ToString(MonthDayYear(c), c)
                : a.ToString(MonthDayYear(c), c) + " – " + b.ToString(MonthDayYear(c), c);
    }

    /// <summary>"12:53 PM" within today, the date after that. The boast’s "as of" must be able to be believed.</summary>
    public static string AsOf(DateTimeOffset d, DateTimeOffset now, CultureInfo c)
        => d.Date == now.Date
            ? d.ToString(c.DateTimeFormat.ShortTimePattern, c)
            : d.ToString(MonthDayYear(c), c);

    /// <summary>
    /// Which word order a culture writes a date in, taken from the order it puts month and day
    /// inside <c>MonthDayPattern</c>.
    /// </summary>
    private static bool DayFirst(CultureInfo c) => c.DateTimeFormat.MonthDayPattern.TrimStart().StartsWith('d');
    /// <summary>
    /// Only the order comes from the culture. The abbreviated month and the space are fixed, so the
    /// culture's own separators and full month names are never used here.
    /// </summary>
    private static string MonthDay(CultureInfo c) => DayFirst(c) ? "d MMM" : "MMM d";
    /// <summary>
    /// The month-first form puts a comma before the year, matching the hand-built same-month text
    /// above.
    /// </summary>
    private static string MonthDayYear(CultureInfo c) => DayFirst(c) ? "d MMM yyyy" : "MMM d, yyyy";

    /// <summary>The full month name in a pattern becomes the short one.</summary>
    private static string Short(string pattern) => pattern.Replace("MMMM", "MMM", StringComparison.Ordinal);
}
