/*
 * Repeat of ComposerRefusalKind (the one built is in Threads.cs), cut from ThreadTextProblem.cs so
 * the type is declared once; kept in the tree, out of the build (README).
 */
namespace CalneTo.Core.Community.Threads;

/// <summary>Why the composer could not send what was written.</summary>
public enum ComposerRefusalKind
{
    Contact,
    LinksLocked,
    LinkNotAllowed,
    Duplicate,
    Wording,
    Wait,
    Offline,
    Restricted,
    Failed,
}
