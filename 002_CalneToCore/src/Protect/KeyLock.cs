/*
 * Holds the key lock's decisions and wording for the lock and unlock windows. KeyLockModel decides
 * which ways of locking are offered and whether a lock can start. It compares a typed key with the
 * made one, and copies the policy document into a locked or an opened state. IsSealed tests a
 * stored lock against the opener just written; a missing MadeAt on either side skips the time
 * test. Answer maps the service's reply to a ProofAnswer, flattening a first field such as
 * "proof_too_many" to "PROOFTOOMANY" before matching. KeyLockWords.Callout maps that ProofAnswer
 * to the message under the key field.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.SleepMode;

namespace CalneTo.Core.Protect;

/// <summary>
/// The key window's rules, decided once here: what the choice offers, what starting the lock
/// needs, whether the typed key matches, and whether the lock is the one the window recorded.
/// Pure; the windows around it don't decide any of these.
/// </summary>
public static class KeyLockModel
{
    /// <summary>
    /// A key is on offer only when the inbox is live and the server signs.
    /// </summary>
    public static bool Offered(bool inboxLive, bool serverSigns) => inboxLive && serverSigns;

    /// <summary>Date first, then Key when a key is on offer; Date alone otherwise.</summary>
    public static IReadOnlyList<LockWay> Ways(bool keyOffered) =>
        keyOffered ? new[] { LockWay.Date, LockWay.Key } : new[] { LockWay.Date };

    /// <summary>
    /// Whether a lock can start at all: only with a Warrior plan whose limit allows a lock now.
    /// </summary>
    public static bool CanMake(WarriorPlan? plan, DateTimeOffset now) =>
        plan is { } p ? LockLimit.Of(p, now).CanLock : false;

    /// <summary>Copying or showing the key is what lets you go on; writing it down is the rest.</summary>
    public static bool CanGoOn(bool copied, bool shared) => copied || shared;

    /// <summary>
    /// Reads what you have typed against the key that was made: nothing until ten characters are
    /// in, a match when it is the same key, a mismatch otherwise. Both sides are normalised the
    /// same way, because that is how you read a key back off a screen.
    /// </summary>
    public static TypeBack Check(string typed, string? shown)
    {
        // The shown key is normalised before the length gate, but a null result is handled only
        // after it, so a missing key still reads as Partial while little is typed.
        string? generated = LockSecret.Normalize(shown);
        // Only characters of the key alphabet count: "AB-CD" counts 4 and "0000000000" counts 0,
        // so both stay Partial. Ten such characters are needed before any verdict is given.
        if (Symbols(typed) < 10)
        {
            return TypeBack.Partial;
        }
        // A key the page failed to make has nothing to read back.
        if (generated is null)
        {
            // Ten or more typed symbols against no shown key is always Mismatch, never Match.
            return TypeBack.Mismatch;
        }
        // Both sides pass through the same Normalize, so whatever it maps to the same string
        // matches. Typed text with more than ten symbols also passes the gate and is judged by
        // this comparison.
        return LockSecret.Normalize(typed) == generated ? TypeBack.Match : TypeBack.Mismatch;
    }

    /// <summary>
    /// Whether the typed text holds a character a key never uses: 0, 1, O or I.
    /// </summary>
    public static bool HasLookalikes(string typed) =>
        typed.ToUpperInvariant().Any(c => c is '0' or '1' or 'I' or 'O');

    /// <summary>
    /// The key as the proof carries it, normalised the same way as the check.
    /// </summary>
    public static string? Proof(string typed) => LockSecret.Normalize(typed);

    /// <summary>
    /// A copy of the document holding the lock: no end date, started now, and opened only by the
    /// given opener.
    /// </summary>
    public static PolicyDocument Sealing(PolicyDocument current, LockOpener opener, DateTimeOffset now)
    {
        // The three lock fields are set together on what Copy returns, so the end marker, start
        // time and opener arrive as one state.
        PolicyDocument doc = current.Copy();
        // Locks.NoDate rather than null, because Opening puts null in this same field; the two
        // states differ here.
        doc.Locks.UninstallUntil = Locks.NoDate;
        doc.Locks.UninstallStartedAt = now;
        // IsSealed later compares this opener's Form, Tag and MadeAt with the one stored.
        doc.Locks.Opener = opener;
        return doc;
    }

    /// <summary>
    /// A copy of the document with the lock open: no end date, no start and no opener left.
    /// </summary>
    public static PolicyDocument Opening(PolicyDocument current)
    {
        // Clears the three fields Sealing sets. With no opener left, IsSealed returns false for
        // the result, whatever opener it is given.
        PolicyDocument doc = current.Copy();
        doc.Locks.UninstallUntil = null;
        doc.Locks.UninstallStartedAt = null;
        doc.Locks.Opener = null;
        return doc;
    }

    /// <summary>
    /// Whether the lock is the one the window recorded: opened only with a proof, and by the
    /// opener the window wrote. A lock without an opener isn't the key lock, however it looks.
    /// When both openers carry a making time, the two must agree to within a second.
    /// </summary>
    public static bool IsSealed(PolicyDocument? policy, LockOpener opener) =>
        policy is not null &&
        policy.Locks.OpensWithProof &&
        policy.Locks.Opener is { } o &&
        o.Form == opener.Form &&
        o.Tag == opener.Tag &&
        (o.MadeAt is not { } a ||
         opener.MadeAt is not { } b ||
         Math.Abs((a - b).TotalSeconds) < 1);

    /// <summary>
    /// The service's answer to the key. "accepted" opens the lock; "refusedUnlock" names why in its
    /// first field: the tries taken out (TooMany), nothing left to open (NotNeeded), or the key not
    /// being this lock's (Wrong). No answer at all is Unreachable; any other outcome is NotOpened.
    /// </summary>
    /// <param name="outcome">The "outcome" the service sent; null when it answered nothing.</param>
    /// <param name="fields">The "fields" the service sent; only its first name is read.</param>
    public static ProofAnswer Answer(string? outcome, IReadOnlyList<string>? fields) => outcome switch
    {
        null => ProofAnswer.Unreachable,
        "accepted" => ProofAnswer.Opened,
        "refusedUnlock" => (fields?.FirstOrDefault() ?? "").Replace("_", "").ToUpperInvariant() switch
        {
            "PROOFTOOMANY" => ProofAnswer.TooMany,
            "PROOFNOTNEEDED" => ProofAnswer.NotNeeded,
            _ => ProofAnswer.Wrong,
        },
        _ => ProofAnswer.NotOpened,
    };

    /// <summary>
    /// Characters from the key's alphabet typed (dashes, spaces and lookalikes don't count).
    /// </summary>
    private static int Symbols(string typed) => typed.ToUpperInvariant().Count("23456789ABCDEFGHJKLMNPQRSTUVWXYZ".Contains);
}

/// <summary>
/// The words both lock pages show, shared between the two windows so they don't drift apart.
/// The two quiet keys have no words of their own: their dashes stay put while reading, which is
/// why they are masks rather than renderings.
/// </summary>
public static class KeyLockWords
{
    /// <summary>
    /// A mask for a hidden key in the same 4-4-2 grouping as Placeholder: ten dots for the ten key
    /// characters.
    /// </summary>
    public const string QuietKey = "••••-••••-••";

    /// <summary>The placeholder in the empty key field.</summary>
    public const string Placeholder = "XXXX-XXXX-XX";

    /// <summary>
    /// Labels for the two LockWay choices that KeyLockModel.Ways can offer.
    /// </summary>
    public static string Date => Lang.T("Date");
    public static string Key => Lang.T("Key");
    public static string SwitchLabel => Lang.T("What opens the lock");

    public static string YourKeyHead => Lang.T("Your key");
    /// <summary>
    /// The ten characters promised here are the ten alphabet symbols Check needs before it judges.
    /// </summary>
    public static string KeyLine => Lang.T(
        "CalneTo makes a 10-character key. Save it where you won’t reach it on a hard night, then type it back to prove it works.");
    public static string OnlyKey => Lang.T("Only with your key");
    public static string OtherWays => Lang.T("Or with support’s emergency code.");

    public static string PlanEnds => Lang.T(
        "If your Warrior plan ends, it opens by itself.");
    public static string MakeKey => Lang.T("Make my key");

    public static string FreeKeyTitle => Lang.T("A key only you keep");

    public static string FreeKeyLine => Lang.T(
        "Ten characters. Save it where you won’t reach it in a weak moment.");

    /// <summary>The step indicator.</summary>
    public static string StepOf(int step, int of) => Lang.F("Step {0} of {1}", step, of);

    public static string SaveKey => Lang.T("Save your key");

    public static string SaveKeyLine => Lang.T(
        "This is the only thing that opens the lock. Put it where you won’t reach it on a hard night: a note in a drawer, a person you trust.");

    public static string Copy => Lang.T("Copy");
    public static string Copied => Lang.T("Copied");
    public static string Share => Lang.T("Share");
    public static string ShareTitle => Lang.T("CalneTo lock key");
    /// <summary>
    /// The key is inserted as passed, in whatever form the caller holds it.
    /// </summary>
    public static string ShareText(string key) => Lang.F("My CalneTo lock key: {0}", key);

    public static string LoseIt => Lang.T("Lose it and it stays locked");

    public static string LoseItLine => Lang.T(
        "There’s no reset on this PC. Only support’s emergency code can open it then.");

    public static string SavedIt => Lang.T("I’ve saved it");

    public static string TypeBackTitle => Lang.T("Type it back");
    public static string TypeBackLine => Lang.T(
        "From where you saved it, not from memory. This proves you can get back in.");
    public static string YourKey => Lang.T("Your key");
    public static string KeyMatches => Lang.T("That’s it. You’re ready to lock.");

    public static string KeyMismatch => Lang.T("That doesn’t match the key you saved.");

    public static string KeyLenient => Lang.T(
        "Capitals, spaces and dashes don’t matter. A key never uses 0, 1, O or I.");

    public static string Back => Lang.T("Back");
    public static string Next => Lang.T("Next");
    public static string Cancel => Lang.T("Cancel");

    /// <summary>Held on screen while the key is being made. Calm activity, not a scare.</summary>
    public static string Making => Lang.T("Making your key…");

    public static string LastLook => Lang.T("Last look");

    public static string LockWithYourKey => Lang.T("Lock with your key?");

    /// <summary>
    /// Rows summing up what locking does, shown before the lock is made.
    /// </summary>
    public static string RowRemove => Lang.T("CalneTo can’t be removed from this PC");
    public static string RowRemoveLine => Lang.T("Removing it is refused until the lock opens.");
    public static string RowBlocker => Lang.T("The adult blocker stays on");
    public static string RowBlockerLine => Lang.T("With Strict and Sleep mode. Everything else waits 72 hours.");
    public static string RowOnlyKey => Lang.T("Only your key opens it");
    public static string RowLost => Lang.T("Lose it, and support’s emergency code still can.");
    public static string EnterKey => Lang.T("Enter key…");
    public static string OpenTitle => Lang.T("Open the lock");
    public static string OpenKeyLine => Lang.T("Enter the key you saved when you set this up.");
    public static string OnlyTheLock => Lang.T("Only the lock opens");

    public static string OnlyTheLockLine => Lang.T(
        "Your blocks stay on. After that, CalneTo can be removed again, and each protection turns off as usual.");

    public static string KeepItLocked => Lang.T("Keep it locked");
    /// <summary>
    /// Wrong maps to this text in Callout and TooMany to the next, both in Coral.
    /// </summary>
    public static string WrongKey => Lang.T("That key doesn’t match. Check where you saved it.");
    public static string TooMany => Lang.T("Too many tries. Wait a few minutes, then try again.");

    /// <summary>
    /// Shown for NotNeeded, the one answer Callout draws in Sun rather than Coral.
    /// </summary>
    public static string AlreadyOpen => Lang.T("This lock isn’t held by a key or card any more.");

    /// <summary>The service answered but the lock did not open: say that, not that the key was
    /// wrong.</summary>
    public static string NotOpened => Lang.T(
        "It took your key but didn’t open the lock. Try again, or write to support.");
    /// <summary>
    /// Shown for Unreachable, which Answer gives when the service sent no outcome at all.
    /// </summary>
    public static string NotAnswering => Lang.T("CalneTo Service didn’t answer. Try again in a moment.");
    /// <summary>
    /// Callout returns null for Opened, so this text never appears as the callout under the field.
    /// </summary>
    public static string Opened => Lang.T("Your uninstall lock is open. Everything Ember blocks is still on.");
    public static string Done => Lang.T("Done");

    public static string LostKey => Lang.T("Lost your key?");

    public static string CantReset => Lang.T(
        "It can’t be reset here. Support’s code still opens the lock, and everything Ember blocks stays on.");

    public static string SupportTitle => Lang.T("Support’s emergency code");

    /// <summary>
    /// Six characters, the length EmergencyCodeText.Ready requires before a code can be sent.
    /// </summary>
    public static string SupportLine => Lang.T("Write to support. They send a six-character code; type it here.");

    public static string UseCode => Lang.T("Use a code");
    public static string BackToKey => Lang.T("Back to the key");
    public static string Close => Lang.T("Close");

    /// <summary>
    /// The callout under the field for the last try, or null when there is nothing to say.
    /// </summary>
    public static SleepCallout? Callout(ProofAnswer? answer) => answer switch
    {
        ProofAnswer.Wrong => new(WrongKey, CalloutHue.Coral, SleepGlyph.Alert),
        ProofAnswer.TooMany => new(TooMany, CalloutHue.Coral, SleepGlyph.Clock),
        ProofAnswer.NotNeeded => new(AlreadyOpen, CalloutHue.Sun, SleepGlyph.Alert),
        ProofAnswer.NotOpened => new(NotOpened, CalloutHue.Coral, SleepGlyph.Alert),
        ProofAnswer.Unreachable => new(NotAnswering, CalloutHue.Coral, SleepGlyph.Alert),
        _ => null,
    };
}
