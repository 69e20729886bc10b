/*
 * Supplies every piece of wording for the Warrior upgrade screens as read-only properties and
 * small methods, each fetched through Lang.T or formatted with arguments through Lang.F at the
 * moment it is read. Methods that take a PlanOffer build their lines from its Period, Price and
 * PerMonth. They all reuse Period and Unit, so a plan is named the same way on the cards, the
 * waiting view and the fallback steps. Nothing is stored between calls, and no call depends on
 * another having run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Billing;

/// <summary>
/// Because every member is expression-bodied, each read goes back through Lang rather than
/// returning a value cached earlier.
/// </summary>
public static class PlansWords
{
    /// <summary>
    /// Eyebrow and Warrior pass the same source text but stay separate members, so each can be
    /// changed alone.
    /// </summary>
    public static string Eyebrow => Lang.T("Warrior");
    public static string Title => Lang.T("Become a Warrior");
    public static string Line => Lang.T("Ember keeps your protection on until a date you choose. On a hard night, switching it off has to wait.");
    public static string EveryDevice => Lang.T("One plan for all your devices");
    public static string Close => Lang.T("Close");
    public static string NotNow => Lang.T("Not now");
    public static string Free => Lang.T("Free");
    public static string Warrior => Lang.T("Warrior");
    public static string Included => Lang.T("Included");
    public static string NotIncluded => Lang.T("Not included");

    /// <summary>
    /// Yes says whether the plan has the feature, and Words, when set, is a short phrase shown in
    /// place of a bare tick; Tick and Dash carry no words, and Say always sets Yes to true.
    /// </summary>
    public sealed record Mark(bool Yes, string? Words = null)
    {
        public static readonly Mark Tick = new(true);
        public static readonly Mark Dash = new(false);
        public static Mark Say(string words) => new(true, words);
    }

    /// <summary>
    /// Id holds one of the Rows constants, which never go through Lang, so a caller can tell rows
    /// apart in any language while Title is the translated label.
    /// </summary>
    public sealed record CompareRow(string Id, string Title, Mark Free, Mark Warrior);

    // The rows of the free-versus-Warrior table, and the mark under each plan.
    public static IReadOnlyList<CompareRow> Compare =>
    [
        new(Rows.UninstallLock, Lang.T("Uninstall lock"), Mark.Dash, Mark.Tick),
        new(Rows.Strict, Lang.T("Strict"), Mark.Dash, Mark.Tick),
        new(Rows.Sleep, Lang.T("Sleep mode"), Mark.Dash, Mark.Tick),
        new(Rows.NewApps, Lang.T("Block new apps"), Mark.Dash, Mark.Tick),
        new(Rows.Apps, Lang.T("App schedules"), Mark.Say(Lang.F("{0} apps", 2)), Mark.Say(Lang.F("Up to {0} apps", Count(200)))),
        new(Rows.Lists, Lang.T("Sites & keywords"), Mark.Say(Lang.F("{0} of each", 2)), Mark.Say(Lang.F("Up to {0} sites, {1} keywords", Count(1000), Count(200)))),
        new(Rows.Lesson, Lang.T("Warrior lessons"), Mark.Say(Lang.T("First part")), Mark.Tick)
    ];

    /// <summary>
    /// "N0" with the current culture adds grouping separators and drops decimals, so 1000 reads
    /// "1,000" under en-US and "1.000" under de-DE.
    /// </summary>
    private static string Count(int n) => n.ToString("N0", CultureInfo.CurrentCulture);

    public static class Rows
    {
        public const string UninstallLock = "uninstallLock";
        public const string Strict = "strict";
        public const string Sleep = "sleep";
        public const string NewApps = "newApps";
        public const string Apps = "apps";
        public const string Lists = "lists";
        public const string Lesson = "lesson";
    }

    /// <summary>
    /// Every value other than Monthly and Lifetime falls to the default arm, so Yearly, and any
    /// other value, reads as "Yearly"; Unit and Length below follow the same rule.
    /// </summary>
    public static string Period(Billing.Period p) => p switch
    {
        Billing.Period.Monthly => Lang.T("Monthly"),
        Billing.Period.Lifetime => Lang.T("Lifetime"),
        _ => Lang.T("Yearly"),
    };

    public static string Unit(Billing.Period p) => p switch
    {
        Billing.Period.Monthly => Lang.T("a month"),
        Billing.Period.Lifetime => Lang.T("once"),
        _ => Lang.T("a year"),
    };

    /// <summary>
    /// Private, and used only by Spoken.
    /// </summary>
    private static string Length(Billing.Period p) => p switch
    {
        Billing.Period.Monthly => Lang.T("1 month"),
        Billing.Period.Lifetime => Lang.T("Pay once"),
        _ => Lang.T("12 months"),
    };

    /// <summary>
    /// Joins four translated parts with commas, in this order: a yearly offer priced "$39.99" gives
    /// "Yearly, 12 months, $39.99, a year".
    /// </summary>
    public static string Spoken(PlanOffer offer) => string.Join(", ", Period(offer.Period), Length(offer.Period), offer.Price, Unit(offer.Period));

    /// <summary>
    /// The percent is inserted as given, with no rounding or clamping.
    /// </summary>
    public static string Save(int percent) => Lang.F("Save {0}%", percent);
    /// <summary>
    /// A yearly card shows its monthly equivalent when PerMonth is set, e.g. "$3.33 a month"; when
    /// PerMonth is null it falls back to "12 months".
    /// </summary>
    public static string CardLine(PlanOffer offer) => offer.Period switch
    {
        Billing.Period.Monthly => Lang.T("Cancel any time"),
        Billing.Period.Lifetime => Lang.T("Pay once, yours for good"),
        _ => offer.PerMonth is { } pm ? Lang.F("{0} a month", pm) : Lang.T("12 months"),
    };
    public static string GetWarrior => Lang.T("Get Warrior");
    // One line under a Buy, saying what the order is: a one-month order
    // names today's payment and the monthly renewal, a yearly order the
    // one payment a year, Lifetime nothing repeating.
    public static string Summary(PlanOffer offer) => offer.Period switch
    {
        Billing.Period.Monthly => Lang.F("{0} today, then every month", offer.Price) + " · " + Lang.T("Cancel any time"),
        Billing.Period.Lifetime => Lang.F("{0} once. Nothing renews", offer.Price),
        _ => Lang.F("{0} today, then once a year", offer.Price) + " · " + Lang.T("Cancel any time"),
    };

    /// <summary>
    /// The two sentences are translated apart and joined with ". ", so the first one has no full
    /// stop of its own.
    /// </summary>
    public static string SmallPrint => Lang.T("Prices in US dollars; the checkout shows yours and any tax") + ". " + Lang.T("Paddle’s secure checkout opens in your browser. Paddle.com is our reseller, so CalneTo never sees your card.");

    public static string SignInLink => Lang.T("Already a Warrior on your phone? Sign in");
    public static string Terms => Lang.T("Terms of service");
    public static string Privacy => Lang.T("Privacy policy");
    public static string Refunds => Lang.T("Refunds");

    // Why the checkout could not open.
    public static string Note(PlansNote note) => note switch
    {
        PlansNote.Offline => Lang.T("You’re offline. The plans open once you’re back online."),
        PlansNote.Already => Lang.T("You’re already a Warrior on this account. It shows here in a moment."),
        PlansNote.Overdue => Lang.T("We haven’t heard about a payment yet. If you paid, write to us and we’ll sort it out."),
        _ => Lang.T("The checkout couldn’t open. Please try again in a moment."),
    };

    public static string WriteToUs => Lang.T("Write to us");
    public static string TryAgain => Lang.T("Try again");

    public static string Checking => Lang.T("Checking your plan…");
    public static string CheckFailed => Lang.T("Couldn’t reach CalneTo to check your plan.");

    public static string WaitingPill => Lang.T("Waiting for your payment");
    public static string WaitingTitle => Lang.T("Finish paying in your browser");

    public static string WaitingLine => Lang.T("Paddle’s checkout is open in your browser. Warrior turns on here by itself as soon as the payment goes through, usually within a minute. You can close this window: it still turns on.");
    /// <summary>
    /// Monthly at "$4.99" gives "Monthly · $4.99 a month", reusing Period and Unit so it matches
    /// the card that was picked.
    /// </summary>
    public static string WaitingPlan(PlanOffer offer) => Lang.F("{0} · {1} {2}", Period(offer.Period), offer.Price, Unit(offer.Period));
    public static string OpenAgain => Lang.T("Open the checkout again");

    public static string PickAnother => Lang.T("Pick another plan");

    public static string StillWaiting => Lang.T("Paid and still waiting? It can take a few minutes.");
    public static string CheckAgain => Lang.T("Check again");

    public static string Receipt => Lang.T("Paddle.com is our reseller and emails your receipt.");

    public static string Received => Lang.T("Payment received");
    public static string ThanksTitle => Lang.T("You’re a Warrior");

    public static string ThanksLine => Lang.T("Thank you. Warrior is on, here and on every device where you’re signed in. Your Uninstall lock, Strict and Sleep mode are ready when you are.");
    public static string SetLock => Lang.T("Set an Uninstall lock");
    public static string Done => Lang.T("Done");

    public static string ThanksFoot => Lang.T("Paddle emailed your receipt. Manage your plan any time in Settings › Account.");

    /// <summary>
    /// The Paused members are the steps shown when web payments are off; only step 2 and step 3
    /// take arguments, the account email and the chosen period.
    /// </summary>
    public static string PausedTitle => Lang.T("Get Warrior in the CalneTo app");
    public static string PausedLine => Lang.T("We’re having trouble with payments on the web right now. CalneTo on your phone still sells Warrior, and it works on this PC too once you’re signed in with the same account.");
    public static string PausedStep1 => Lang.T("Open CalneTo on your phone");
    public static string PausedStep1Line => Lang.T("Or get it from Google Play or the App Store.");
    public static string PausedStep2 => Lang.T("Sign in with the same account");
    /// <summary>
    /// The email is inserted exactly as the caller passes it.
    /// </summary>
    public static string PausedStep2Line(string email) => Lang.F("The one you use here: {0}", email);
    /// <summary>
    /// Uses Period, so the plan named here matches the plan names on the cards.
    /// </summary>
    public static string PausedStep3(Billing.Period plan) => Lang.F("Pick {0} in the app", Period(plan));
    public static string PausedStep3Line => Lang.T("The price there is in your own currency.");
    public static string OpenPlay => Lang.T("Open Google Play");
    public static string OpenAppStore => Lang.T("Open the App Store");
    public static string PausedWaits => Lang.T("Warrior turns on here by itself once you’ve bought it.");

    public static string MemberHeadline => Lang.T("You are a Warrior");
    /// <summary>
    /// The uppercase is part of the source text handed to Lang.T.
    /// </summary>
    public static string MemberActive => Lang.T("ACTIVE");

    /// <summary>
    /// A null period returns null, meaning there is no plan line to show; Lifetime gets its own
    /// wording, and any other value becomes "{0} plan", e.g. "Monthly plan".
    /// </summary>
    public static string? MemberPlan(Billing.Period? period) => period switch
    {
        null => null,
        Billing.Period.Lifetime => Lang.T("Lifetime access"),
        { } p => Lang.F("{0} plan", Period(p)),
    };

    /// <summary>
    /// Lifetime is checked first, so it returns "Never expires" even when until is set; otherwise a
    /// null until gives null. The caller's day function formats the date. A null period with a date
    /// still gives "Valid until".
    /// </summary>
    public static string? MemberUntil(Billing.Period? period, DateTimeOffset? until, Func<DateTimeOffset, string> day)
    {
        if (period == Billing.Period.Lifetime) return Lang.T("Never expires");
        if (until is not { } u) return null;
        return Lang.F("Valid until {0}", day(u));
    }

    public static string Manage => Lang.T("Manage your plan");
    public static string ManageLine => Lang.T("Opens Paddle’s page in your browser: change the plan, the card, or cancel.");
    public static string ManageInPlay => Lang.T("Manage in Google Play");
    public static string ManagedElsewhere => Lang.T("This plan is managed where you bought it.");
    public static string ManagedBySupport => Lang.T("Write to us to change this plan.");
    /// <summary>
    /// The same wording is used whatever the period.
    /// </summary>
    public static string PaymentProblem => Lang.T("Your last payment didn’t go through. Warrior stays on for a few days while it’s tried again.");

    /// <summary>
    /// Portal, GooglePlay and Support get a link label and everything else gets null; AppStore has
    /// no link here but does get a sentence from ManageNote, while GooglePlay has a link but no
    /// sentence.
    /// </summary>
    public static string? ManageLink(ManagedAt place) => place switch
    {
        ManagedAt.Portal => Manage,
        ManagedAt.GooglePlay => ManageInPlay,
        ManagedAt.Support => WriteToUs,
        _ => null
    };

    // A plain sentence saying where the subscription is managed, or null
    // when there is nothing to add.
    public static string? ManageNote(ManagedAt place) => place switch
    {
        ManagedAt.Portal => ManageLine,
        ManagedAt.AppStore => ManagedElsewhere,
        ManagedAt.Support => ManagedBySupport,
        _ => null
    };

    public static string SidebarLine => Lang.T("See what Warrior adds");
    public static string SeeWarrior => Lang.T("See Warrior");
    public static string UnlockStrict => Lang.T("Unlock Strict with Warrior");

    /// <summary>
    /// Takes the first Yearly and the first Monthly offer in the list and returns an empty string
    /// if either is missing or the yearly one has no PerMonth. The inner "{0} a month" is formatted
    /// first and passed in as text, so yearly "$39.99", PerMonth "$3.33" and monthly "$4.99" give
    /// "$39.99 a year ($3.33 a month), or $4.99 monthly."
    /// </summary>
    public static string OfferPrice(IReadOnlyList<PlanOffer> offers)
    {
        var yearly = offers.FirstOrDefault(o => o.Period == Billing.Period.Yearly);
        var monthly = offers.FirstOrDefault(o => o.Period == Billing.Period.Monthly);
        if (yearly is null || monthly is null || yearly.PerMonth is null) return "";
        return Lang.F("{0} a year ({1}), or {2} monthly.", yearly.Price, Lang.F("{0} a month", yearly.PerMonth), monthly.Price);
    }
}

// What the account holds, as the Windows build reads it.
public sealed record WarriorHeld(Billing.Period? Period, DateTimeOffset? Until, bool PaymentProblem, ManagedAt Managed);
