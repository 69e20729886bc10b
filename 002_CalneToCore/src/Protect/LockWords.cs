/*
 * Supplies every sentence the Uninstall lock panel shows, from the offer and the day picker
 * through confirming, the locked and ended states, and the cases where the service does not
 * answer. Nearly all members are expression-bodied properties or methods that call Lang.T for
 * fixed text or Lang.F for text with a {0} slot, so each read calls Lang again instead of reusing
 * a string from an earlier read. Callers pass days and times already formatted as strings, and
 * nothing here formats a date. NeedsTime and Length choose their text from LockTime and LockLength
 * values, and each has a catch-all arm for any value it does not name.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>
/// The text of the Uninstall lock panel: what locks, what stays on, what waits, and what
/// the picker says when the day isn’t there yet.
/// </summary>
public static class LockWords
{
    /// <summary>What a debug build says when it refuses to lock outside its pretend service.</summary>
    public const string DebugRefused =
        @"This debug build locks only on its pretend service (" +
        "CALNETO_SETUP_DEMO" +
        "). Nothing was locked.";

    /// <summary>
    /// Unlike DebugRefused, which is a const joined at compile time and never passes through Lang,
    /// these texts go through Lang.T on every read.
    /// </summary>
    public static string FreeOverline => Lang.T("Let future-you decide");
    public static string FreeTitle => Lang.T("Lock uninstallation of CalneTo");
    public static string FreeLine => Lang.T("Adult content remains blocked and your PC remains safe, helping you quit porn for good.");
    public static string FreeDayTitle => Lang.T("A day you pick");
    public static string FreeDayLine => Lang.T("It opens by itself that day. Good for building a habit. Until then, CalneTo can’t be removed from this PC.");
    public static string OfferTitle => Lang.T("Uninstall lock comes with Warrior");
    public static string SignIn => Lang.T("Sign in");
    /// <summary>
    /// The 72-hour figure is literal text here and in ConfirmLockLine, ConfirmExtendLine and AWait,
    /// and nothing ties it to a number in code, so changing the wait means editing each of those
    /// strings.
    /// </summary>
    public static string HeldShort => Lang.T("The adult blocker, Strict and Sleep mode stay on");
    public static string WaitShort => Lang.T("Everything else waits 72 hours to turn off");
    public static string RemoveShort => Lang.T("CalneTo can’t be removed from this PC");
    public static string HoldsLabel => Lang.T("While it’s locked");

    public static string Title => Lang.T("Lock my uninstall");
    public static string Line => Lang.T("Decide on a strong day. A hard night can’t undo it.");

    public static string PickTheDay => Lang.T("Pick the day");
    public static string LockItHead => Lang.T("Lock it");

    public static string PickADay => Lang.T("Pick a day");
    public static string OpensAt => Lang.T("at");

    /// <summary>
    /// The day comes in already formatted, and Lang.F puts it into the {0} slot as given.
    /// </summary>
    public static string OpensOn(string day) => Lang.F("Opens {0}", day);

    /// <summary>
    /// Only exactly 1 takes the singular text, and every other count, 0 and negatives included,
    /// uses the plural one, so InDays(0) reads "in 0 days, by itself" and InDays(3) reads "in 3
    /// days, by itself".
    /// </summary>
    public static string InDays(int n) =>
        n == 1 ? Lang.T("in 1 day, by itself") : Lang.F("in {0} days, by itself", n);

    /// <summary>
    /// LockUntil and LockUntilShort carry the same source text.
    /// </summary>
    public static string LockUntil(string day) => Lang.F("Lock until {0}", day);
    public static string Earliest => Lang.T("The earliest is an hour from now.");
    public static string ExtendLater => Lang.T("You can extend it, never shorten it.");

    /// <summary>Why locking waits for the server’s time, by how that check stands.</summary>
    public static string NeedsTime(LockTime check) => check switch
    {
        LockTime.Offline
            => Lang.T("You can lock once CalneTo has checked the time with its server. This PC is offline right now."),
        LockTime.Unreachable
            => Lang.T("You can lock once CalneTo has checked the time with its server. It can’t reach it from this network right now, and keeps trying."),
        _ => Lang.T("You can lock once CalneTo has checked the time with its server. It’s checking now."),
    };
    /// <summary>
    /// These strings word each stage of the plan check: checking, a failed payment, a plan that
    /// ends too soon, and the day it is paid to, which PaidTo takes as a ready string.
    /// </summary>
    public static string CheckingPlan => Lang.T("Checking your plan…");
    public static string CheckingPlanLine => Lang.T("CalneTo checks when your Warrior plan ends before it locks, so a lock never runs past it.");
    public static string PaymentProblem => Lang.T("Your last payment didn’t go through");
    public static string PaymentProblemLine => Lang.T("Warrior stays on meanwhile. A new lock waits until the payment goes through.");
    public static string TooSoon => Lang.T("Your Warrior plan ends too soon for a lock. Once it renews, come back here.");
    public static string PaidTo(string day) => Lang.F(
        "Your Warrior plan is paid to {0}. A lock can run until then; extend it once your plan renews.",
        day);
    /// <summary>How long a lock can run, as the panel words it.</summary>
    public static string Length(LockLength length) => length switch
    {
        LockLength.Week => Lang.T("1 week"),
        LockLength.Month => Lang.T("1 month"),
        LockLength.ThreeMonths => Lang.T("3 months"),
        LockLength.SixMonths => Lang.T("6 months"),
        _ => Lang.T("1 year"),
    };
    public static string HoldToLock => Lang.T("Hold to lock");
    public static string HoldToExtend => Lang.T("Hold to extend");
    public static string KeepHolding => Lang.T("Keep holding…");
    public static string HoldLine => Lang.T("Press and hold. Let go to stop.");
    public static string LockIt => Lang.T("Lock it");
    public static string ExtendIt => Lang.T("Extend it");
    public static string Locking => Lang.T("Locking…");
    public static string NotNow => Lang.T("Not now");
    public static string Cancel => Lang.T("Cancel");

    /// <summary>A lock that did not go through, with nothing changed.</summary>
    public static string DidntLock =>
        Lang.T("It didn’t lock, and nothing changed. Try again in a moment.");

    /// <summary>The lock went nowhere because the service didn’t answer, which is not the
    /// same as the service saying no.</summary>
    public static string NotAnswering =>
        Lang.T("CalneTo Service isn’t answering, so nothing was locked. Try again in a moment.");

    public static string PushFurther => Lang.T("Push the date further");
    public static string LockAgain => Lang.T("Lock it again");
    /// <summary>When it’s already locked: push the date further. It never shortens.</summary>
    public static string ExtendTheLock => Lang.T("Extend the lock");

    /// <summary>
    /// ConfirmLock and ConfirmExtend are the two questions, and their second lines differ in shape:
    /// ConfirmLockLine needs the opening time of day, while ConfirmExtendLine takes nothing.
    /// </summary>
    public static string ConfirmLock(string day) =>
        Lang.F("Lock until {0}?", day);
    public static string ConfirmExtend(string day) =>
        Lang.F("Extend to {0}?", day);

    /// <summary>
    /// The time fills the single {0} slot, and the day itself appears only in ConfirmLock's
    /// heading, which is why this line says "that day".
    /// </summary>
    public static string ConfirmLockLine(string time) => Lang.F(
        "You can’t undo this early. Until {0} that day the adult blocker stays on, and everything else takes 72 hours to turn off.",
        time);

    public static string ConfirmExtendLine => Lang.T(
        "You can’t undo this early. The lock opens on the new date, not before. Any 72-hour waits running start over if asked again.");

    /// <summary>
    /// Takes the current opening moment as one ready string, date and time together, and asks for a
    /// later one.
    /// </summary>
    public static string CurrentlyOpens(string when) =>
        Lang.F("Your lock currently opens {0}. Choose a later moment.", when);

    public static string ExtendTo(string day) => Lang.F("Extend to {0}", day);
    public static string LockUntilShort(string day) => Lang.F("Lock until {0}", day);

    public static string LockedTitle => Lang.T("Uninstall is locked");
    public static string LockedOn(string day) => Lang.F("Locked on {0}", day);
    public static string OpensByItself(string when) =>
        Lang.F("It opens by itself on {0}.", when);
    public static string OnlyKeyOpens => Lang.T("Only your key opens it.");
    /// <summary>
    /// A null tag gives the sentence without a name, and any other tag is put inside it as given,
    /// so a tag "A1" gives "Only your card A1 opens it."
    /// </summary>
    public static string OnlyCardOpens(string? tag) => tag is null
        ? Lang.T("Only your card opens it.")
        : Lang.F("Only your card {0} opens it.", tag);
    /// <summary>Extending a running lock. The lock never shortens.</summary>
    public static string ExtendLock => Lang.T("Extend the lock");
    /// <summary>
    /// The emergency, lost-key and lost-card lines share one ending about support, but each is its
    /// own string, so changing that ending means editing all three and EmergencyCardLine.
    /// </summary>
    public static string EmergencyLine => Lang.T("In an emergency, CalneTo support can help you open it early.");
    public static string LostKeyLine => Lang.T("Lost your key? CalneTo support can help you open it early.");
    public static string LostCardLine => Lang.T("Lost your card? CalneTo support can help you open it early.");
    public static string WriteToSupport => Lang.T("Write to support");

    public static string WaitingTitle => Lang.T("Waiting to turn off");
    public static string WaitsCancel => Lang.T("Extending the lock cancels these.");

    public static string EndedTitle => Lang.T("The timer ended");
    public static string EndedLine => Lang.T(
        "Your blocks are still switched on, but they can be turned off and CalneTo can be removed again.");
    public static string OpenTheLock => Lang.T("Open the lock");

    public static string StaysOn => Lang.T("What stays on");
    public static string HeldWhat => Lang.T("Adult blocker, Strict, Sleep mode");
    public static string EverythingElse => Lang.T("Everything else");
    public static string AWait => Lang.T("a 72-hour wait");
    public static string UntilItOpens => Lang.T("until it opens");
    public static string InAnEmergency => Lang.T("In an emergency");
    public static string EmergencyCardLine => Lang.T("CalneTo support can help you open it early. Everything Ember blocks stays on.");
    /// <summary>
    /// NotConnectedTitle and NotConnectedLine cover a service that is not answering at all, while
    /// NotAnswering reports a single lock attempt that went nowhere.
    /// </summary>
    public static string NotConnectedTitle => Lang.T("CalneTo Service isn’t answering. Nothing is locked.");
    public static string NotConnectedLine => Lang.T(
        "The Uninstall lock lives in CalneTo Service, so it can’t be set or read until it answers.");
}
