/*
 * Labels for reading and changing threads: whether a reply can be made, how a list or a single
 * thread ended, whether the member's own post is a thread or a reply, where a route leads, and
 * every refusal reason. A list can end Empty, where a single thread can end Gone.
 */
namespace CalneTo.Core.Community.Threads;

/// <summary>Why a reply might not be — said the same way at every place one is decided.</summary>
public enum ReplyStateKind { Open, Locked, Closed, Waiting }

/// <summary>How a screen of threads ended.</summary>
public enum ThreadsPhase { Loading, Ready, Empty, Failed, Off }

/// <summary>How one thread ended.</summary>
public enum ThreadPhase { Loading, Ready, Failed, Gone, Off }

/// <summary>Why a thread could not be shown or changed — carries no words, because no two of these
/// people are told the same one: a moderator's "removed" is a thread's "held", and a moderator's
/// "locked" is an author's "Waiting — they are writing more". Each screen words its own meaning.</summary>
public enum ThreadsRefusalKind
{
    /// <summary>
    /// Every refusal shares this one enum, numbered in order from Off at 0, so a member added
    /// anywhere but the end shifts the value of those after it.
    /// </summary>
    Off, Unavailable, AccountRequired, ConsentRequired, AdultRequired,
    Restricted, MembersOnly, NotAuthor, Locked, NotOpen, OthersReplied, VersionMismatch,
    PreconditionRequired, Duplicate, AlreadyReported, Full, RateLimited, SlowMode,
    ContactDetails, LinksLocked, LinkNotAllowed, ContentRefused,
    TitleLength, BodyLength, NoteLength, BadVisibility, BadCursor, NotFound, Gone,
    Offline, SignedOut, Failed,
}

/// <summary>Whether one of the member's own posts is a thread or a reply.</summary>
public enum ThreadMineKind { Thread, Reply }

/// <summary>Where a route into threads leads.</summary>
public enum ThreadsRouteKind { Communities, Community, Thread, Mine }
