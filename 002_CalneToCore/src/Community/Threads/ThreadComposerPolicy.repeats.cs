/*
 * Repeat of PostOutcomeKind (the one built is in PostOutcome.cs), cut from ThreadComposerPolicy.cs
 * so the type is declared once; kept in the tree, out of the build (README).
 */
namespace CalneTo.Core.Community.Threads;

/// <summary>How the new-thread composer ended.</summary>
public enum PostOutcomeKind
{
    /// <summary>
    /// Published is first, so it is also the value of an unset PostOutcomeKind, and code reading an
    /// outcome cannot tell the two apart.
    /// </summary>
    Published,
    Held,
    /// <summary>A real community that still needs its age or consent before it takes a thread — the screen offers those and asks again.</summary>
    NeedsConsent,
    /// <summary>Nothing to offer: no community that could be right, a just-full one, or the server's word for why.</summary>
    Invalid,
    Duplicate,
    LinksLocked,
    ContactDetails,
    Wait,
    /// <summary>The server is busy with this thread — it may have been made. Ask the world again rather than
    /// offering the same published thread again.</summary>
    Busy,
    Refused,
}
