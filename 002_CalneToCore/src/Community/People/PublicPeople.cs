/*
 * Labels for people's pages: how far loading a person has got, and where opening a link or notice
 * lands.
 */
using System.Text.Json;

namespace CalneTo.Core.Community.People;

/// <summary>How far the app has got with one person's life, apart from its words.</summary>
public enum Known
{
    Loading,
    Ready,
    Unavailable,
}

/// <summary>Where opening a link or a notice lands.</summary>
public enum LandingKind
{
    /// <summary>
    /// None is first, so it is the value of an unset LandingKind.
    /// </summary>
    None,
    Tab,
    Chat,
    Thread,
    Profile,
    Challenge,
    Warrior,
    Settings,
    Inbox,
    Partner,
    Web,
}
