/*
 * Status result enums for protection screens: summary tones, browser link and lock time states,
 * answers to proofs and emergency or code attempts, list refusals, proposal decisions, switch
 * asks, typed-back matches, unlock pulls, and section, row and layer page ids.
 */
namespace CalneTo.Core.Protect;

public enum SummaryTone { Good, Attention, Off, Checking }

public enum BrowserLinkState { Connected, NeedsCalneTo, Checking }

public enum LockTime { Trusted, Checking, Offline, Unreachable }

public enum ProofAnswer { Opened, Wrong, TooMany, NotNeeded, NotOpened, Unreachable }

public enum EmergencyAnswerKind { Opened, Wrong, TooMany, WaitsForTime, Unreachable, Wait }

public enum EmergencyCodeAnswerKind { Opened, NotRight, Wait, SessionEnded, NoAnswer, Server }

public enum SiteRefusal { NotASite, WordLength, Already, NeedsWarrior, Full, Checking, NotCarried }

public enum ChannelRefusal { NotAHandle, Already, Full }

public enum ProposalDecisionKind { Opened, NotYet, RefusedForGood, NotTaken }

public enum SwitchAsk { TurnOn, TurnOff, Confirm, Held, Wait }

/// <summary>
/// Sorts typed-back input as a partial match, a full match or a mismatch.
/// </summary>
public enum TypeBack { Partial, Match, Mismatch }

public enum UnlockPullResult { Opened, WaitsForTime, None, Unreachable }

public enum UnlockPullVerdict { Signs, Register, DoesNotSign, Unknown }

public enum ProtectSectionId { Main, Warrior, More, Workarounds }

/// <summary>
/// Fourteen row ids; their order, not their text, gives each one its integer value.
/// </summary>
public enum ProtectRowId
{
    AdultBlocker,
    SafeSearch,
    EveryBrowser,
    UninstallLock,
    SleepMode,
    AppSchedules,
    Reels,
    Sites,
    BlockNewApps,
    PanicMode,
    NetworkLock,
    BackupGuard,
    OtherBrowsers,
    VpnApps,
}

public enum LayerPageId { EveryBrowser, NetworkLock, BackupGuard, StaysOn }
