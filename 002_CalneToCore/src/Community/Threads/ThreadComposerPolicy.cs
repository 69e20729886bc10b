/*
 * Outcome labels for the thread and reply composers, and the consent a community still needs. The
 * new-thread and reply outcomes share Published, Held, Invalid, Wait, NeedsConsent, Busy and
 * Refused. Only a thread has Duplicate, LinksLocked and ContactDetails, and only a reply has
 * Closed.
 */
namespace CalneTo.Core.Community.Threads;

/// <summary>What stops each answer from being offered again — by the same rules the server uses, so the rule is here once.</summary>
public enum ConsentNeed { Consent, Adult, Both }

/// <summary>How the reply composer ended.</summary>
public enum ReplyOutcomeKind
{
    Published,
    Held,

    Invalid,
    Wait,

    /// <summary>Out from under them: locked, gone, slowed, or someone else's reply arrived — says why, and what to do.</summary>
    Closed,

    /// <summary>A real community that still needs its age or consent before it takes a reply — the screen offers those in place and sends the reply again.</summary>
    NeedsConsent,

    /// <summary>The server is busy — it may have gone through. Ask the world again rather than trusting a guess.</summary>
    Busy,

    Refused,
}
