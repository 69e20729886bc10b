/*
 * Turns today's strip, the optional coin rules and the journey model into the words and small
 * records the Journey page shows, with every string passed through T or F from Lang. A missing
 * payout is the one switch that hides every coin mention: Plus gives an empty suffix, Golden and
 * GoldenStepOf give null, and NextPay gives null when the model has no coins. Each row's slot maps
 * to a ladder node state through Node, and Link takes two neighbouring node states and weighs the
 * link between them. Every member is static and keeps no state, so the calls can be made in any
 * order.
 */
namespace CalneTo.Core.Journey;

using static Languages.Lang;

/// <summary> The words under today on the Journey page. The rows read off a <see cref="Strip" />, with the
/// day's pay from <see cref="CoinRules" />. </summary>
public static class JourneyPanel
{
    /// <summary> What each row is. </summary>
    public enum Kind { Pledge, Read, CheckIn }

    /// <summary> The panel's title: today on day <paramref name="streakDay" /> of the streak, or the plain
    /// heading when there isn't one. </summary>
    public static string Title(int? streakDay)
        => streakDay is { } day ? F("Today · {0}", KipWords.Day(day)) : Copy.Today;

    /// <summary> The three rows, in the order today's list carries them. </summary>
    public static IReadOnlyList<Row> Rows(Strip s, CoinRules? pays)
    {
        // "·  +5" reads as the coins the line pays, or nothing when it pays nothing. No payout set means
        // "no game", and the game stays out of the way.
        static string Plus(int? n) => n is > 0 ? $"\u00A0·\u00A0+{n}" : "";

        // Pledge: complete when made, otherwise hold-to-confirm, the coins its payout.
        var pledge = s.Pledge == Slot.Done
            ? new Row(Kind.Pledge, 0, TrailIcon.Pledge, Slot.Done, Copy.Pledge, Copy.PledgeDone, null, null)
            : new Row(
                Kind.Pledge, 0, TrailIcon.Pledge, s.Pledge, Copy.Pledge,
                Copy.Hold + Plus(pays?.Pledge),
                Copy.PledgeKey,
                Copy.PledgeHelp);
        // Read: complete when read — and once read it isn't tappable, so there's no key.
        var read = s.Read == Slot.Done
            ? new Row(Kind.Read, 2, TrailIcon.Book, Slot.Done, Copy.Read, Copy.ReadDone, null, null)
            : new Row(
                Kind.Read, 2, TrailIcon.Book, s.Read, Copy.Read,
                Copy.ReadLine + Plus(pays?.Read),
                Copy.ReadKey,
                null);
        // Check-in: complete when done, a "later" while the day is still young, otherwise the last chance
        // open until midnight.
        var checkIn = s.CheckIn switch
        {
            Slot.Done => new Row(Kind.CheckIn, 1, TrailIcon.Moon, Slot.Done, Copy.CheckIn, Copy.CheckInDone, Copy.Edit, Copy.EditHelp),
            Slot.Later => new Row(Kind.CheckIn, 1, TrailIcon.Moon, Slot.Later, Copy.CheckIn,
                KipWords.CheckInLater(JourneyWords.Clock(s.OpensAt, null)) + Plus(pays?.CheckIn), null, null),
            _ => new Row(Kind.CheckIn, 1, TrailIcon.Moon, s.CheckIn,
                s.Next == Next.CheckInLate ? Copy.CheckInLate : Copy.CheckIn,
                Copy.UntilMidnight + Plus(pays?.CheckIn),
                Copy.CheckInKey,
                null),
        };
        // The list runs pledge, read, check-in, but the rows carry the Index values 0, 2 and 1, so
        // a row's Index is not its position in this list.
        return [pledge, read, checkIn];
    }

    /// <summary> The golden day, in words: the line that holds it — earned and today's coins, or all three
    /// in and what more it pays. Null when no payout is set. </summary>
    public static string? Golden(Strip s, CoinRules? pays)
        => pays is null ? null : s.Next == Next.Golden
            ? Copy.GoldenDay + " " + F("+{0} coins today", s.EarnedToday)
            : F("All three make a golden day: +{0} more.", pays.Golden);

    /// <summary> The golden day's punchline, as an element: earned and today's coins, or the promise.
    /// Null when no payout is set — the same off-switch as the golden line it replaces. </summary>
    public static GoldenStep? GoldenStepOf(Strip s, CoinRules? pays)
        => pays is null ? null : s.Next == Next.Golden
            ? new GoldenStep(true, Copy.GoldenDay, F("+{0} coins today", s.EarnedToday))
            : new GoldenStep(false, null, F("All three make a golden day: +{0} more.", pays.Golden));

    /// <summary> The ladder node's state for a row's slot. </summary>
    public static DayNodeState Node(Slot slot) => slot switch
    {
        Slot.Done => DayNodeState.Done, Slot.Next => DayNodeState.Next, Slot.Open => DayNodeState.Open, _ => DayNodeState.Later,
    };

    /// <summary> The link's weight: passed when it leaves a done day toward a done, next or golden one;
    /// ahead otherwise. </summary>
    public static DayLink Link(DayNodeState from, DayNodeState to)
        => from == DayNodeState.Done && to is DayNodeState.Done or DayNodeState.Next or DayNodeState.Golden
            ? DayLink.Passed : DayLink.Ahead;

    /// <summary> One wallet line across the top: what the wearer saves for, and what's left of it. </summary>
    public static string Saving(CoinsGlance coins) => coins switch
    {
        { GoalPrice: { } price, GoalName: { } goal } when price > 0
            => price - coins.Balance <= 0
                ? KipWords.SavingFor(goal)
                : KipWords.SavingFor(goal) + " · " + KipWords.ToGo(price - coins.Balance),
        _ => Copy.ForShop,
    };

    /// <summary> The next stop that pays, for the trail tile: a stop's own coins, or the mountain's next gate.
    /// Only while played — coins-off (<see cref="JourneyModel.Coins"/> null) says nothing. Null when none
    /// is ahead. </summary>
    public static NextPayStop? NextPay(JourneyModel model)
    {
        // With coins off there is never a pay stop, even when nodes carry coins.
        if (model.Coins is null) { return null; }
        // Takes the first node in list order whose day is strictly after today and whose coin
        // count is above zero. Today's own node and nodes with zero or null coins are skipped, and
        // this is the nearest stop only if Nodes are in day order.
        var next = model.Nodes.FirstOrDefault(n => n.Day > model.Day && n.Coins is { } c && c > 0);
        // Null when nothing ahead pays; otherwise binds the positive coin count to pays for the
        // line below.
        if (next?.Coins is not { } pays) { return null; }
        // Example: with today on day 10 and the next paying node on day 14 with 25 coins, the line
        // is InDays(4) followed by " · +25".
        var sub = JourneyWords.InDays(next.Day - model.Day) + " · +" + pays;
        // Only chests, badges and gates get a tile, and a paying node of any other kind gives
        // null, the same as when no stop is ahead. A gate with no stage falls back to Flicker, for
        // both its title and its Stage.
        return next.Stop switch
        {
            Stop.Chest => new NextPayStop(F("Day {0} chest", next.Day), sub, Stop.Chest, null),
            Stop.Badge => new NextPayStop(F("{0}-day badge", next.Day), sub, Stop.Badge, null),
            Stop.Gate => new NextPayStop(EmberStages.Title(next.Stage ?? EmberStage.Flicker) + " · " + KipWords.Day(next.Day), sub, Stop.Gate, next.Stage ?? EmberStage.Flicker),
            _ => null,
        };
    }

    /// <summary> "3 plants · best 14 days" — this account's column (<see cref="GardenGlance" />). About
    /// the account, so the same on every device. </summary>
    public static string GardenLine(GardenGlance g)
    {
        // Only a count of exactly one gets the singular wording; zero and every other count use
        // the plural format.
        string plants = g.Plants == 1 ? T("1 plant") : F("{0} plants", g.Plants);
        // A best run below one day, whether zero or negative, drops the best part, so the line is
        // just the plant count.
        if (g.BestDays < 1) { return plants; }
        string days = g.BestDays == 1 ? T("1 day") : F("{0} days", g.BestDays);
        // Example: one plant and a best run of one day read "1 plant · best 1 day".
        return F("{0} · best {1}", plants, days);
    }

    /// <summary>
    /// One row of today's list, where Line holds the reading plus any coin suffix. Key and Help are
    /// null when the row offers no action text: a done pledge and a done read set both to null,
    /// while a done check-in keeps Edit and EditHelp.
    /// </summary>
    public sealed record Row(Kind Kind, int Index, TrailIcon Icon, Slot Slot, string Title, string Line, string? Key, string? Help);

    /// <summary> The golden day's punchline — earned (title + today's coins) or the promise (a line only). </summary>
    public sealed record GoldenStep(bool Earned, string? Title, string Line);

    /// <summary> The next stop that pays: its title, its line, its kind and, for a gate, its stage. </summary>
    public sealed record NextPayStop(string Title, string Line, Stop Kind, EmberStage? Stage);

    /// <summary> The panel's words: the three rows with their one-line readings, the golden day, and the
    /// short trail lines underneath. </summary>
    public static class Copy
    {
        /// <summary>
        /// Each property calls T again on every read, and nothing is stored here.
        /// </summary>
        public static string Pledge => T("Morning pledge");
        /// <summary>
        /// Rows appends the pledge's coin suffix to this. With a payout of 5, the line ends in a
        /// non-breaking space, a dot, a non-breaking space and +5.
        /// </summary>
        public static string Hold => T("Hold for 3 seconds");
        public static string PledgeDone => T("Today’s pledge is made");
        public static string PledgeKey => T("Pledge");
        public static string PledgeHelp => T("Make today’s pledge");
        public static string Read => T("Today’s read");
        public static string ReadLine => T("One lesson from Learn");
        public static string ReadDone => T("Lesson done");
        public static string ReadKey => T("Read");
        public static string CheckIn => T("Evening check-in");
        /// <summary>
        /// Rows uses this as the check-in title in place of CheckIn only when the strip's next step
        /// is the late check-in.
        /// </summary>
        public static string CheckInLate => T("Check in by midnight");
        public static string UntilMidnight => T("Open until midnight");
        public static string CheckInDone => T("Checked in tonight");
        public static string CheckInKey => T("Check in");
        public static string Edit => T("Edit");
        /// <summary>
        /// Edit and EditHelp are the key and help of a done check-in, the only done row that keeps
        /// a key.
        /// </summary>
        public static string EditHelp => T("Edit tonight’s check-in");
        /// <summary> The heading when there is no streak. </summary>
        public static string Today => T("Today");
        public static string TodayOnJourney => T("Today on your journey");
        public static string NoStreak => T("Your streak starts when Ember is on");
        /// <summary>
        /// GoldenDay is the title only when the strip's next step is Golden, in both the golden
        /// line and the golden step.
        /// </summary>
        public static string GoldenDay => T("Golden day!");
        /// <summary>
        /// Saving falls back to this when the coins lack a positive goal price or a goal name.
        /// </summary>
        public static string ForShop => T("For Ember’s shop");
        public static string OpenGarden => T("Your garden");
    }
}
