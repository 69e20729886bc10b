/*
 * Display vocabulary for protection screens: banner tints, row marks, layer progress, circle
 * tones, helper reach, lock phases and ways, scan results, summary actions, camera starts and card
 * output results.
 */
namespace CalneTo.Core.Protect;

/// <summary>Tints on the mark banner; the circle's glow keeps its own red.</summary>
public enum ChipTone { Good, Attention, Quiet }

/// <summary>What a row wears, provable on either platform with no controls.</summary>
public enum MarkKind
{
    /// <summary>
    /// Checking comes first, so default(MarkKind) is Checking.
    /// </summary>
    Checking, On, Off, SetUp, Broken, NotConnected, Locked, Ended, Warrior, Value,
}

/// <summary>The ways a layer describes itself; the words are the device's own to translate.</summary>
public enum PartMark { Waiting, WaitingForOk, Working, Done }

/// <summary>What the Today and Protect circles read; phrases come in the host's own language.</summary>
public enum TopTone { Good, Attention, Off, Checking, NotAnswering, CantRead }

/// <summary>How reachable the helper is, kept apart so "checking" and "could not read" can differ.</summary>
public enum ProtectReach { Loading, Ready, Unreachable, CantRead }

/// <summary>Shown on Today's protection headline, not used as Guard state.</summary>
public enum LockPhaseKind
{
    /// <summary>
    /// Loading is 0, the value an unset LockPhaseKind holds.
    /// </summary>
    Loading,
    NotConnected,
    CantRead,
    CheckingPlan,
    Offer,
    PaymentProblem,
    TooSoon,
    Picking,
    Locked,
    LockedBy,
    Ended,
}

/// <summary>
/// Date, Key or Card; Key and Card share names with OpenerForm, but the two are separate types.
/// </summary>
public enum LockWay { Date, Key, Card }

/// <summary>Result of reading something off the screen; the words belong to the page.</summary>
public enum ScanKind
{
    /// <summary>
    /// Thirteen scan outcomes, with Starting as the default.
    /// </summary>
    Starting,
    Looking,
    Hint,
    Dark,
    Matched,
    Wrong,
    PictureReading,
    PictureNone,
    Denied,
    NoCamera,
    Busy,
    Lost,
    Paused,
}

/// <summary>What the summary card offers on a given turn; null hides the button.</summary>
public enum SummaryAction { TurnOn, Fix, SetUp }

/// <summary>
/// Shares Denied, NoCamera and Busy with ScanKind, but the types are separate, so a value must be
/// mapped by name rather than cast.
/// </summary>
public enum CameraStart { Started, Denied, NoCamera, Busy }

/// <summary>What making the physical card produced, once the save sheet answered.</summary>
public enum CardOutputResult { Done, Cancelled, Unavailable, Failed, NoPicture }
