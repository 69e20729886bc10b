/*
 * Turns journey state into display strings for the trail screen, passing every user-facing phrase
 * through Lang.T or Lang.F. Node builds each trail step's number, caption, sub-caption, coin tag
 * and spoken description from the step's kind and its distance from today. Strip picks today's
 * task icon, title and line through StripPlain, then optionally prefixes the coin reward. Clock
 * formats a minute-of-day in the 12- or 24-hour style that the culture's short time pattern uses.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey;

/// <summary>
/// Everything the Journey screen SAYS, for every client. Wording drifts; logic doesn’t.
/// </summary>
public sealed record TrailNodeWords(int Day, TrailKind Kind, string Number, string Description,
    EmberStage? Stage = null, string? Coins = null, string? Caption = null,
    string? CaptionSub = null, string? TodayLabel = null, int? Hue = null, bool Best = false);

/// <summary>
/// In every path through Strip, Plain holds the same text as Line, and Plus is null when coins are
/// hidden.
/// </summary>
public sealed record StripWords(TrailIcon Icon, string Title, string Line, string? Plus, string Plain);

/// <summary>
/// Everything the Journey screen SAYS, in every language (the language files own localisation —
/// every one of them falls back to English until it’s translated). Wording drifts; logic doesn’t.
/// </summary>
public static class JourneyWords
{
    /// <summary>
    /// One day gives "Tomorrow", and any other count, zero included, gives "In n days".
    /// </summary>
    public static string InDays(int n) => n == 1 ? Lang.T("Tomorrow") : Lang.F("In {0} days", n);
    public static string NextStage(EmberStage stage, int n) =>
        n == 1 ? Lang.F("{0} in 1 day", EmberStages.Title(stage)) : Lang.F("{0} in {1} days", EmberStages.Title(stage), n);
    public static string BandOpens(int n) => n == 1 ? Lang.T("Opens tomorrow") : Lang.F("Opens in {0} days", n);
    /// <summary>
    /// Integer division makes the year 1-based and roll over every 365 days: day 364 gives year 1,
    /// day 365 gives year 2, and day 730 gives year 3.
    /// </summary>
    public static string Year(int day) => Lang.F("Day {0} · year {1}", day, day / 365 + 1);
    public static string ChapterName(int n) => Lang.F("Chapter {0}", n);
    public static string AfterYear => Lang.T("After Day 365 the trail keeps going, a chapter a year.");
    public static string BackToToday => Lang.T("Back to today");
    public static string WalkedBefore(int best) => Lang.F("You’ve walked to Day {0} before. You know the way.", best);

    /// <summary>This morning’s toast — <see cref="JourneyModel.StageJustChanged" /> decides when it shows.</summary>
    public static string StageLine(EmberStage stage) => stage switch
    {
        EmberStage.Spark => Lang.T("The spark is lit. Ember’s first flicker comes tomorrow."),
        EmberStage.Flicker => Lang.T("Ember’s first flicker. Day one is the hardest one, and you did it."),
        EmberStage.Glow => Lang.T("A week of clean days. The flicker settles into a steady glow."),
        EmberStage.Flame => Lang.T("Two weeks. Ember burns as a real flame now."),
        EmberStage.Blaze => Lang.T("A month of choosing yourself, every single day. Ember blazes."),
        EmberStage.Bonfire => Lang.T("Two months. Ember grows into a bonfire."),
        EmberStage.Beacon => Lang.T("Ninety days. Ember is a beacon now, bright enough to see from far off."),
        EmberStage.Sun => Lang.T("Half a year. Ember burns like a small sun."),
        _ => Lang.T("A whole year. Starfire, and a chapter for every year after."),
    };

    /// <summary>What to show above a chapter’s path: how far into it you are, or when it opens.</summary>
    public static (string Text, double Fill) Band(ChapterRow row, JourneyModel model) => row.State switch
    {
        ChapterState.Done => (Lang.T("Done"), 1.0),
        ChapterState.Locked => (BandOpens(row.OpensIn), 0.0),
        _ => (model.NextStage is { } n
            ? NextStage(n.Stage, n.Day - model.Day)
            : Year(model.Day), model.Progress),
    };

    /// <summary>One step on the trail, said completely: what’s on it, when, what it pays.</summary>
    public static TrailNodeWords Node(Node n, JourneyModel model)
    {
        // Appends the coin count only when the node carries coins, so "Chest" becomes "Chest, 50
        // coins".
        string Pays(string what) => n.Coins is { } c ? Lang.F("{0}, {1} coins", what, c) : what;
        // Appends the best-streak marker last, after any coins have been added.
        string Best(string what) => n.Best ? Lang.F("{0}, your best", what) : what;

        var day = n.Day;
        // Days from today to this node: node day 30 with model day 27 gives 3.
        var offset = day - model.Day;
        // Only best-streak nodes get this sub-caption, and an offset of 1 reads as tomorrow. It
        // stays null otherwise, so the badge and chest case can fall back to InDays.
        var sub = n.Best
            ? offset == 1 ? Lang.T("Your best · tomorrow") : Lang.F("Your best · in {0} days", offset)
            : null;
        // A coin value of 50 becomes "+50", and a node without coins gets no coin tag.
        var coins = n.Coins is { } c1 ? $"+{c1}" : null;
        // The invariant culture keeps the digits the same whatever the user's culture is.
        var number = day.ToString(System.Globalization.CultureInfo.InvariantCulture);

        switch (n.Stop)
        {
            case Stop.Past:
                return new(day, TrailKind.Past, number, Lang.F("Day {0}, clean", day));
            case Stop.Golden:
                return new(day, TrailKind.Golden, number, Lang.F("Day {0}, golden day", day));
            case Stop.Today:
                return new(day, TrailKind.Today, number, Lang.F("Day {0}, today", day), TodayLabel: Lang.T("Today"));
            case Stop.Future:
                return new(day, TrailKind.Future, number, Best(Lang.F("Day {0}", day)),
                    Caption: n.Best ? Lang.T("Your best") : null,
                    CaptionSub: n.Best ? Lang.F("Day {0}", day) : null, Best: n.Best);
            case Stop.Badge or Stop.Chest:
                {
                    // A badge is titled by its day count, for example "30-day badge", while a
                    // chest has a fixed title.
                    var title = n.Stop == Stop.Badge ? Lang.F("{0}-day badge", day) : Lang.T("Chest");
                    // The description stacks the coins, then the best marker, onto the title:
                    // "Chest, 50 coins, your best".
                    return new(day, n.Stop == Stop.Badge ? TrailKind.Badge : TrailKind.Chest, number, Best(Pays(title)),
                        Coins: coins, Caption: title, CaptionSub: sub ?? InDays(offset), Best: n.Best);
                }
            default:
                // Every other stop, including Gate, lands here as a stage node, and a node with no
                // stage is shown as Flicker.
                var stage = n.Stage ?? EmberStage.Flicker;
                var isGate = n.Stop == Stop.Gate;
                // The description joins the stage title with the day before adding coins and the
                // best marker, for example "{title}, Day 7, 20 coins". Hue is taken from the
                // number of the chapter that the day falls in.
                return new(day, isGate ? TrailKind.Gate : TrailKind.GateDone, number,
                    Best(Pays(EmberStages.Title(stage) + ", " + Lang.F("Day {0}", day))),
                    Stage: stage, Coins: coins,
                    Caption: isGate ? EmberStages.Title(stage) : null,
                    CaptionSub: isGate ? (n.Best ? Lang.T("Your best · new look") : Lang.F("Day {0} · new look", day)) : null,
                    Hue: Chapters.Number(Chapters.Of(day)), Best: n.Best);
        }
    }

    /// <summary>
    /// Today’s three slots. The sentence under the title names the one thing still open; once
    /// all three are done it says so, or, with coins shown, what the day earned.
    /// </summary>
    public static StripWords Strip(Strip s, bool coins = false)
    {
        var (icon, title, line) = StripPlain(s);
        // With coins hidden, a null line, which means the golden state, is replaced by the
        // all-done sentence, and Plus stays null.
        if (!coins)
        {
            var said = line ?? Lang.T("All three done today");
            return new(icon, title, said, null, said);
        }
        // A golden day shows what it earned, while any other state shows what the next task pays.
        var plus = $"+{(s.Next == Next.Golden ? s.EarnedToday : s.NextCoins)}";
        if (s.Next == Next.Golden)
        {
            // The golden case drops the plus prefix from the line, because the sentence already
            // carries the coin count.
            var golden = Lang.F("+{0} coins today", s.EarnedToday);
            return new(icon, title, golden, plus, golden);
        }
        // With NextCoins 10 and the line "today only", the text reads "+10 · today only".
        var text = plus + " · " + line;
        return new(icon, title, text, plus, text);
    }

    /// <summary>
    /// Every Next value not listed, Golden included, yields a null line. Strip depends on that null
    /// to detect a completed day.
    /// </summary>
    private static (TrailIcon Icon, string Title, string? Line) StripPlain(Strip s) => s.Next switch
    {
        Next.Pledge => (TrailIcon.Pledge, Lang.T("Morning pledge"), Lang.T("today only")),
        Next.Read => (TrailIcon.Book, Lang.T("Today’s read"), Lang.T("today only")),
        Next.CheckIn => (TrailIcon.Moon, Lang.T("Evening check-in"), Lang.T("until midnight")),
        Next.CheckInLate => (TrailIcon.Moon, Lang.T("Check in by midnight"), Lang.F("goes at {0}", Clock(0))),
        Next.CheckInLater => (TrailIcon.Moon, Lang.T("Evening check-in"), Lang.F("opens at {0}", Clock(s.OpensAt))),
        _ => (TrailIcon.Star, Lang.T("Golden day!"), null),
    };

    /// <summary>One dot’s <see cref="SlotOrb.Description" />.</summary>
    public static string SlotSaid(Slot s, string name) => s switch
    {
        Slot.Done => Lang.F("{0}: done", name),
        Slot.Next => Lang.F("{0}: ready now", name),
        Slot.Open => Lang.F("{0}: ready", name),
        _ => Lang.F("{0}: later today", name),
    };

    /// <summary>
    /// A minute of the day, in the culture’s own clock: a 24-hour culture reads “18:00”, a
    /// 12-hour one “6 PM”, or “6:30 PM” when the minutes aren’t round.
    /// The <paramref name="culture" /> seam is so a test can pin both customs and not depend on
    /// the machine running it.
    /// </summary>
    public static string Clock(int minute, System.Globalization.CultureInfo? culture = null)
    {
        // With no culture passed in, the current thread's culture decides the clock style.
        culture ??= System.Globalization.CultureInfo.CurrentCulture;
        // Only the hour and minute of this value are formatted. The hour wraps at 24, so 1500
        // minutes becomes 01:00. A negative minute gives negative components, which DateTime
        // rejects with an exception.
        var at = new DateTime(2026, 1, 1, minute / 60 % 24, minute % 60, 0);
        // The culture’s OWN idiom decides, so a culture that says 14:00 keeps saying it.
        var pattern = culture.DateTimeFormat.ShortTimePattern;
        // The 12-hour style is used when the pattern has an 'h', or an AM/PM 't' with no 'H'. So
        // "HH:mm" stays 24-hour, while "h:mm tt" turns 1080 into "6 PM" and 1110 into "6:30 PM".
        return !(pattern.Contains('h', StringComparison.Ordinal) || (pattern.Contains('t', StringComparison.Ordinal) && !pattern.Contains('H', StringComparison.Ordinal)))
            ? at.ToString("HH:mm", culture)
            : at.ToString(minute % 60 == 0 ? "h tt" : "h:mm tt", culture);
    }
}
