using System.Globalization;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey;

/// <summary>
/// Ember's shop copy, including the word <c>coin</c>, which has a
/// singular and a plural. Each string goes through
/// <see cref="Lang.T"/>.
/// </summary>
public static class KipWords
{
    public static string ShopTitle => Lang.T("Ember’s shop");
    public static string PledgeCoins(int n) => Lang.F("+{0} coins, today only", Number(n));
    public static string PledgeCoinsDone(int n) => Lang.F("+{0} coins", Number(n));
    public static string Trying => Lang.T("Trying on");
    public static string WearingLabel => Lang.T("Wearing");
    public static string TabShop => Lang.T("Shop");
    public static string TabMine(int n) => Lang.F("Mine · {0}", n);

    public static string All => Lang.T("All");
    public static string Glasses => Lang.T("Glasses");
    public static string Neck => Lang.T("Neck");
    public static string More => Lang.T("More");

    public static string OwnedWord => Lang.T("Owned");
    public static string Wearing => Lang.T("Wearing");
    public static string Warrior => Lang.T("Warrior");
    public static string Original => Lang.T("Free");
    public static string JustEmber => Lang.T("Just Ember");

    /// <summary>Place names, as the server sends them.</summary>
    public static string Place(string place) => place switch
    {
        "head" => Lang.T("Head"),
        "eyes" => Lang.T("Eyes"),
        "neck" => Lang.T("Neck"),
        "back" => Lang.T("Back"),
        "hold" => Lang.T("Hand"),
        "aura" => Lang.T("Aura"),
        "colour" => Lang.T("Colour"),
        _ => Lang.T("Tricks"),
    };

    public static string None => Lang.T("None");
    public static string MirrorEmber => Lang.T("Ember, trying on");
    public static string MirrorHint => Lang.T("Double-tap for his trick. Swipe up or down to turn him.");
    public static string DragToTurn => Lang.T("Drag to turn him");
    public static string HisOwn => Lang.T("His own");
    public static string On => Lang.T("On");
    public static string Yours => Lang.T("Yours");

    /// <summary>The shop's gate line.</summary>
    public static string FreeAtGate(int d) =>
        Lang.F("Free at the Day {0} gate", d);

    /// <summary>
    /// The corner's line under the gate's name: how far the trail
    /// is from the gate it stands at.
    /// </summary>
    public static string GateLine(int toGo)
    {
        return toGo == 1
            ? Lang.T("1 day to go on the trail")
            : Lang.F("{0} days to go on the trail", toGo);
    }

    public static string Day(int n) => Lang.F("Day {0}", n);

    public static string Tier(string t) => t switch
    {
        "common" => Lang.T("Common"),
        "rare" => Lang.T("Rare"),
        "epic" => Lang.T("Epic"),
        "legendary" => Lang.T("Legendary"),
        "limited" => Lang.T("Limited"),
        _ => null,
    };

    /// <summary>Digits, grouped the way the language groups them.</summary>
    public static string Number(int n) => n.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>The number and the word, together, inside a sentence.</summary>
    public static string Coins(int n) => n == 1
        ? Lang.T("1 coin")
        : Lang.F("{0} coins", Number(n));

    // Items: the corner, the tabs, the filters and the detail sheet.

    public static string TakeOff => Lang.T("Take off");
    public static string WearingNow => Lang.T("Wearing now");
    public static string WearIt => Lang.T("Wear it");
    public static string GetWarrior => Lang.T("Get Warrior");
    public static string ComesWithWarrior => Lang.T("Comes with Warrior");
    public static string TheOriginal => Lang.T("The original");
    /// <summary>Why a piece is dimmed on the full board: which
    /// day the trail reaches it at.</summary>
    public static string OpensAt(int d) => Lang.F("Opens at Day {0}", d);

    /// <summary>
    /// A dimmed piece's line: the day it comes free, and what it
    /// goes for in coins.
    /// </summary>
    public static string LockedLine(int d, int price) =>
        Lang.F("{0} first · {1} coins", Day(d), Number(price));

    public static string SaveFor => Lang.T("Save for this");
    public static string Saving => Lang.T("Saving for it");

    /// <summary>A remainder; with its estimate in the same line
    /// where there is one.</summary>
    public static string ToGo(int n) => Lang.F("{0} to go", Number(n));
    public static string ToGo(int n, string estimate) =>
        Lang.F("{0} to go · {1}", Number(n), estimate);

    public static string Closed => Lang.T("Closed for now");
    public static string ClosedLine =>
        Lang.T("The shop is closed for a moment. Wearing still works.");

    public static string Buy(int price) => Lang.F("Buy · {0}", Number(price));

    /// <summary>
    /// A card's second line: the tier, when there is one, and the price.
    /// </summary>
    public static string PriceLine(string tier, int price) =>
        tier == null ? Lang.F("{0} coins", Number(price)) : Lang.F("{0} · {1} coins", tier, Number(price));

    /// <summary>
    /// A drop's countdown, and only when the shop has one to give.
    /// </summary>
    public static string DropLine(string occasion, int days) =>
        days == 1 ? Lang.F("{0} drop · 1 day left", occasion) : Lang.F("{0} drop · {1} days left", occasion, days);

    /// <summary>The eyebrow above a drop's name, with the countdown
    /// in the same line. Without an occasion it speaks of the month.</summary>
    public static string DropEyebrow(string occasion, int days)
    {
        if (occasion != null)
            return days == 1 ? Lang.F("{0} · 1 day left", occasion) : Lang.F("{0} · {1} days left", occasion, days);
        return days == 1 ? Lang.T("This month · 1 day left") : Lang.F("This month · {0} days left", days);
    }

    /// <summary>
    /// A read of the pace, in roughness rather than minutes: saving
    /// is not a stopwatch. Null unless there is a pace to go by.
    /// </summary>
    public static string Estimate(int toGo, int? pace)
    {
        if (pace is not > 0)
            return null;
        double weeks = (double)toGo / pace.Value;
        if (weeks < 0.5)
            return Lang.T("a few days");
        if (weeks < 1.5)
            return Lang.T("about a week");
        return Lang.F("about {0} weeks", (int)Math.Round(weeks, MidpointRounding.AwayFromZero));
    }

    // The buy sheet, the moment after, and its refusals.

    public static string BuyTitle(string name) => Lang.F("Buy {0}?", name);
    public static string BuyBody(int price, int left) =>
        Lang.F("{0} coins. You’ll have {1} left. It’s yours for good: a reset never takes it.",
            Number(price), Number(left));

    public static string BuyFor(int price) => Lang.F("Buy for {0}", Number(price));
    public static string NotNow => Lang.T("Not now");

    public static string Buying => Lang.T("Buying");

    /// <summary>The second line while a buy is slow, and the sheet
    /// cannot close: the reassurance is the point.</summary>
    public static string Snipping => Lang.T("Snipping the tag…");
    public static string Slow => Lang.T("Still buying. Your coins are safe.");

    public static string YoursTitle => Lang.T("It’s yours!");
    public static string YoursLine => Lang.T("Ember’s wearing it now");

    /// <summary>A refusal's own words. Every one says what happened
    /// to the coins, aimed at the reader who is wondering about them.</summary>
    public static (string Title, string Line) Refusal(Kip.Refusal r)
    {
        string safe = Lang.T("Nothing was bought. Your coins are safe.");
        return r.Kind switch
        {
            Kip.RefusalKind.Offline =>
                (Lang.T("No internet"), safe),
            Kip.RefusalKind.Server =>
                (Lang.T("Our side had a hiccup"), Lang.T("Nothing was bought. Try again in a moment.")),
            Kip.RefusalKind.Unsure =>
                (Lang.T("Couldn’t confirm it"), Lang.T("If it went through, it shows in Mine soon.")),
            Kip.RefusalKind.PriceChanged =>
                (Lang.T("Price changed"), Lang.F("It’s {0} now. Nothing was charged.", Number(r.Price))),
            Kip.RefusalKind.NotEnough =>
                (Lang.T("Not quite enough coins"), Lang.T("Nothing was charged.")),
            Kip.RefusalKind.Paused =>
                (Lang.T("The shop is resting"), safe),
            Kip.RefusalKind.Gone or Kip.RefusalKind.Owned =>
                (Lang.T("Not in the shop any more"), Lang.T("Nothing was charged.")),
            Kip.RefusalKind.Locked =>
                (Lang.T("Not open yet"), Lang.T("It opens with a longer best streak.")),
            _ => (Lang.T("That didn’t go through"), Lang.T("Nothing was charged.")),
        };
    }

    public static string GoalToast(string name) =>
        Lang.F("Saving for {0}. The ring on your coins fills as you earn.", name);

    public static string FailedToast =>
        Lang.T("That didn’t go through. Your coins are untouched.");

    /// <summary>For the corner, until the first reply comes.</summary>
    public static string Loading => Lang.T("Opening Ember’s shop…");
    public static string UnavailableTitle => Lang.T("Ember’s shop needs the internet");
    public static string UnavailableLine => Lang.T("The first time it opens, the shop needs a connection. After that your coins and closet are kept on this phone.");
    public static string TryAgain => Lang.T("Try again");

    /// <summary>The chip's spoken words: the coins, and the goal
    /// with what it costs when there is one.</summary>
    public static string Chip(int balance, (string Name, int Cost)? goal) =>
        goal is (var n, var c)
            ? Lang.F("{0} coins, saving for {1}, {2} coins. Open Ember’s shop", Number(balance), n, Number(c))
            : Lang.F("{0} coins. Open Ember’s shop", Number(balance));

    /// <summary>The shop's head chip, in its short form.</summary>
    public static string ChipInShop(int balance) =>
        Lang.F("{0} coins. Your coins", Number(balance));

    /// <summary>The balance, inside a sentence: the number and the
    /// word together.</summary>
    public static string Balance(int n) => Coins(n);

    /// <summary>It's about coins, and there are no buttons selling
    /// them for real money.</summary>
    public static string Keep => Lang.T("Yours for good. A reset never takes any.");

    /// <summary>The goal's caption, inside the corner's own face.</summary>
    public static string SavingFor(string name) => Lang.F("Saving for {0}", name);

    /// <summary>Two numbers, as a count.</summary>
    public static string Count(int a, int b) => Number(a) + " / " + Number(b);

    /// <summary>The costs line's companion: the time it takes at the
    /// recent weekly pace.</summary>
    public static string Pace(string estimate, int perWeek) =>
        Lang.F("{0} at your pace (about {1} a week lately)", estimate, Number(perWeek));

    /// <summary>
    /// The same read, at the start of a line.
    /// </summary>
    public static string EstimateCapital(int toGo, int? pace)
    {
        if (pace is not > 0)
            return null;
        double weeks = (double)toGo / pace.Value;
        if (weeks < 0.5)
            return Lang.T("A few days");
        if (weeks < 1.5)
            return Lang.T("About a week");
        return Lang.F("About {0} weeks", (int)Math.Round(weeks, MidpointRounding.AwayFromZero));
    }

    // Coins and the badge.

    /// <summary>The panel's heading, above this week's pledges.</summary>
    public static string Week => Lang.T("This week’s pledges");
    public static string WeekCount(int n, int needs, int bonus) =>
        Lang.F("{0} of {1} for +{2}", n, needs, bonus);

    /// <summary>The week's bonus, once it is earned.</summary>
    public static string WeekDone(int bonus) => Lang.F("Week bonus · +{0}", bonus);

    public static string TodayOnly => Lang.T("Today, only today");
    public static string TodayLabel => Lang.T("Today");
    public static string Pledge => Lang.T("Morning pledge");
    public static string CheckIn => Lang.T("Evening check-in");
    public static string Read => Lang.T("Today’s read");
    public static string Golden => Lang.T("Golden day bonus");

    /// <summary>Stamped next to a card you already have.</summary>
    public static string EarnedAt(string time) => Lang.F("Earned at {0}", time);

    public static string PledgeOpen => Lang.T("One hold, any time today");

    /// <summary>The evening waits out its first half.</summary>
    public static string CheckInLater(string time) => Lang.F("Opens {0}", time);
    public static string CheckInOpen => Lang.T("Open until midnight");
    public static string ReadMinutes => Lang.T("3 minutes");
    public static string GoldenSub => Lang.T("All three done");

    /// <summary>A card's stamp.</summary>
    public static string Plus(int n) => $"+{n}";

    public static string Foot =>
        Lang.T("Today’s coins go at midnight; a missed day doesn’t come back. Coins are never sold, and prices never change.");

    // The collect banner.

    /// <summary>The banner's line one: the most worth showing,
    /// with how many more are waiting behind it.</summary>
    public static string CollectTitle(Kip.KipState.Unseen lead, int more)
    {
        string s = lead.Kind switch
        {
            "chest" => lead.Day is { } d ? Lang.F("Day {0} chest", d) : Lang.T("Chest"),
            "gate" => lead.Day is { } g
                ? Lang.F("You reached {0}", EmberStages.Title(EmberStages.ForDay(g))) : Lang.T("Coins for you"),
            "badge" => lead.Day is { } d ? Lang.F("{0}-day badge", d) : Lang.T("Coins for you"),
            "welcome" => Lang.T("A welcome gift from Ember"),
            "admin" => Lang.T("A gift for you"),
            "merge_in" => Lang.T("Your coins came with you"),
            "merge_refund" => Lang.T("Coins back for a piece you already had"),
            _ => Lang.T("Coins for you"),
        };
        return more > 0 ? Lang.F("{0} and {1} more", s, more) : s;
    }

    public static string CollectLine(int coins) => Lang.F("+{0} coins", Number(coins));

    /// <summary>What the banner said, for TalkBack.</summary>
    public static string CollectSaid(string title, int coins) =>
        Lang.F("{0}, {1} coins", title, Number(coins));

    /// <summary>What gives a receipt something to draw: a chest
    /// looks like a chest, a badge like a badge and a stage like a
    /// stage; everything else is drawn as a gift.</summary>
    public static CollectArt Art(Kip.KipState.Unseen lead) => lead.Kind switch
    {
        "chest" => CollectArt.Chest,
        "badge" => CollectArt.Badge,
        "gate" => CollectArt.Stage,
        _ => CollectArt.Gift,
    };

    /// <summary>The screen's line under the lead once it has begun
    /// to open: where the coins went.</summary>
    public static string Collected(int slot, int amount, int to, string goalName)
    {
        string verb = slot switch
        {
            0 => Lang.T("Pledged"),
            1 => Lang.T("Checked in"),
            _ => Lang.T("Today’s read done"),
        };
        return goalName == null
            ? Lang.F("{0}. {1} coins. {2} coins now.", verb, amount, Number(to))
            : Lang.F("{0}. {1} coins. {2} coins, saving for {3}.", verb, amount, Number(to), goalName);
    }

    /// <summary>
    /// Which of several is worth showing first: a welcome before a
    /// badge, a badge before a stage, and a merge refund last.
    /// </summary>
    public static Kip.KipState.Unseen Lead(System.Collections.Generic.IReadOnlyList<Kip.KipState.Unseen> payouts)
    {
        string[] order = ["welcome", "badge", "gate", "chest", "merge_in", "admin", "merge_refund"];
        int Rank(Kip.KipState.Unseen u)
        {
            int i = System.Array.IndexOf(order, u.Kind);
            return i < 0 ? order.Length : i;
        }
        Kip.KipState.Unseen lead = null;
        foreach (var u in payouts)
            if (lead is null || Rank(u) < Rank(lead))
                lead = u;
        return lead;
    }
}
