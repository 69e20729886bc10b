/*
 * Repeat of ThreadsRefusalKind (built in ThreadsModels.cs) and ThreadsRouteKind (built in
 * Threads.cs), cut from ThreadServers.cs so the type is declared once; kept in the tree, out of
 * the build (README).
 */
namespace CalneTo.Core.Community.Threads;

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

/// <summary>Where a route into threads leads.</summary>
public enum ThreadsRouteKind { Communities, Community, Thread, Mine }
