using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using CalneTo.Core.Languages;

namespace CalneTo.App.Shell;

/// <summary>
/// What the app tells the shell about a place: its title, its Fluent glyph, its keyboard shortcut,
/// and the order of the sidebar.
/// </summary>
public static class Places
{
    /// <summary>The keyboard shortcut of a place, or null when it has none.</summary>
    public static string? Keys(this Place place) => place switch
    {
        Place.SlipTracker => "Ctrl+6",
        Place.Settings => "Ctrl+,",
        _ => null,
    };

    /// <summary>The localized title of a place.</summary>
    public static string Title(this Place place) => place switch
    {
        Place.Today => Lang.T("Today"),
        Place.Journey => Lang.T("Journey"),
        Place.Protect => Lang.T("Protect"),
        Place.Community => Lang.T("Community"),
        Place.Challenges => Lang.T("Challenges"),
        Place.SlipTracker => Lang.T("Slip tracker"),
        Place.Partner => Lang.T("Partner"),
        Place.Settings => Lang.T("Settings"),
        Place.Profile => Lang.T("Your profile"),
        _ => place.ToString(),
    };

    /// <summary>The Fluent glyph of a place.</summary>
    public static string Glyph(this Place place) => place switch
    {
        Place.Today => "\uE80F",
        Place.Journey => "\uE707",
        Place.Protect => "\uEA18",
        Place.Community => "\uE716",
        Place.Challenges => "\uE7C1",
        Place.SlipTracker => "\uE9D2",
        Place.Partner => "\uE8D7",
        Place.Settings => "\uE713",
        Place.Profile => "\uE77B",
        _ => "\uE10F",
    };

    /// <summary>The sidebar list, top to bottom.</summary>
    public static readonly Place[] Sidebar =
    {
        Place.Today, Place.Journey, Place.Protect, Place.Community, Place.Challenges,
    };

    /// <summary>The sidebar's personal section.</summary>
    public static readonly Place[] Yours = { Place.SlipTracker };
}

/// <summary>
/// Where a pushed sub-page came from: the <see cref="Place"/> it belongs to, and the delegate that
/// re-opens that place when the page steps back.
/// </summary>
public sealed record PageOrigin(Place Place, Action Reopen);
