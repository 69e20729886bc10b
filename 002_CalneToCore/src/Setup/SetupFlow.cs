/*
 * Setup enums: service status, test outcomes, ready items, step moods, layers, step marks and
 * ready row states.
 */
namespace CalneTo.Core.Setup;

public enum SetupStatus { Checking, On, Starting, Off, CantRead }

public enum ProtectionTestOutcome { Blocked, NotBlocked, Offline }

public enum ReadyItem { AdultSites, PrivateWindows }

public enum StepEmber { Watching, Determined, Worried, Caring }

public enum SetupLayer { Service, Routing, NetworkLock, Guard }

public enum StepMark { Done, Current, Working, Denied, Later }

/// <summary>
/// ReadyRow adds Working to ReadyState's Waiting, On and Failed, so the integers differ: On is 2
/// here and 1 in ReadyState.
/// </summary>
public enum ReadyRow { Waiting, Working, On, Failed }

/// <summary>Whether the handoff finished while the page still stood, and only the page may finish it.</summary>
public enum ReadyState { Waiting, On, Failed }

public enum StepPress { CheckAgain, SkipSheet }
