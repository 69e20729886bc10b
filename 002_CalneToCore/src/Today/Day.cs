/*
 * Today screen vocabulary: status and mode, row ids, power badges, banner kinds and tones, lost
 * layers, fact glyphs, ceremony phases and week strip day colors.
 */
namespace CalneTo.Core.Today;

/// <summary>What Today wears.</summary>
public enum TodayStatus
{
    /// <summary>Before the helper has answered once, so the first look is not an alarm.</summary>
    Checking,
    OnGuard,
    Strict,
    Paused,
    Off,
    Unreachable,
    /// <summary>Nothing distributed yet; shown before a slip.</summary>
    NotSetUp,
}

/// <summary>Drives the top banner's card and the home's downward pull; Strict is lock.</summary>
public enum TodayMode
{
    /// <summary>
    /// Has the same three members in the same order as SleepModeSwitch, so their values match.
    /// </summary>
    Off,
    On,
    Strict,
}

/// <summary>What a row is actually a switch for, so a tap never assumes it is one kind of row.</summary>
public enum TodayRowId
{
    /// <summary>
    /// These row ids are a separate type from ProtectRowId, even where names such as UninstallLock
    /// and Sites repeat.
    /// </summary>
    UninstallLock,
    BlockApps,
    Sites,
    Sleep,
    Browsers,
    /// <summary>1.0.6 Task 33: How to make this stronger — scrolls to Learn on the Journey page.</summary>
    Learn,
}

/// <summary>
/// Each row's weight: the on-state one pixel heavier than off, no hue at rest. Act
/// and Fix are what this device has a verdict worth underlining; Warrior is under
/// the cost rule too and keeps its own paint.
/// </summary>
public enum PowerBadge { None, On, Warrior, Note, Act, Fix }

/// <summary>
/// 1.0.0's shared rescue. Lost means a guard that WAS set up has lost a layer —
/// the helper could not be reached, or it could not route — and is never shown before
/// the first signed answer: a first look is not an alarm. Each names the action that recovers it.
/// </summary>
public enum TodayBannerKind { Lost, NotSetUp, Unreachable, Sleeping, BrowserProtectionLost, BrowserAsk }

/// <summary>
/// There are three tones for six banner kinds, so several kinds must share a tone.
/// </summary>
public enum BannerTone { Lost, Info, Night }

/// <summary>Indicates which OS layer lost its locator; title wording belongs to view assets.</summary>
public enum LostLayer { Routing, Agent }

/// <summary>
/// Four fact glyphs, with Flame as the default.
/// </summary>
public enum FactGlyph { Flame, Trophy, Shield, Bag }

/// <summary>
/// Ceremony phases run in order from Nod at 0 to Done at 4.
/// </summary>
public enum CeremonyPhase { Nod, Dimming, Ember, Rekindled, Done }

/// <summary>
/// Every way the week strip colors a day. Slip is one-pixel red at 55%, on whichever
/// circle it belongs to — red because a slip is still a slip, and only that much
/// because the 21 days are not a score.
/// </summary>
public enum WeekDay { Clean, Slip, Today, TodayOff, Future }
