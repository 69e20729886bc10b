/*
 * Holds the wording for browser protection and for requiring CalneTo in every browser, along with
 * the two policy switches behind them. Every text goes through Lang.T each time it is read, so
 * callers get it in the current language without caching anything. The PowerSpec values tie each
 * title to its PolicyField and to Browsers.LockIn or Browsers.RequireCalneTo.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;

namespace CalneTo.Core.Extension;

/// <summary>
/// The browser switches the app needs. Phrasing is one place, so the notice and the Powers
/// panel can't say different things.
/// </summary>
public static class ExtensionPowers
{
    /// <summary>
    /// Properties rather than fields, so each read calls Lang.T again.
    /// </summary>
    public static string ProtectionTitle => Lang.T("Browser protection");
    public static string ProtectionLine => Lang.T("Private and guest windows, new browser profiles, the browsers’ own DNS and extensions that send your browsing through another server are off in Chrome, Edge, Brave and Firefox.");
    public static string ProtectionRemoved => Lang.T("Browser protection was removed from this PC.");
    public static string ProtectionFootnote => Lang.T("Your browsers say “Managed by your organization” while this is on. CalneTo puts back what was there before when it goes off.");

    public static string DoorTitle => Lang.T("CalneTo in every browser");
    public static string DoorLine => Lang.T("A browser without CalneTo opens only CalneTo’s page and its store until CalneTo is in it.");
    public static string GuardLine => Lang.T("CalneTo in your browsers isn’t answering. Every browser opens as usual until it does.");
    public static string DoorFootnote => Lang.T("WebView2 and the apps built on it are never affected.");

    /// <summary>
    /// Reads and sets Browsers.LockIn; a new PowerSpec is built on every access.
    /// </summary>
    public static PowerSpec ProtectionSpec => new(
        ProtectionTitle, PolicyField.LockIn, p => p.Browsers.LockIn,
        p => p.Browsers.LockIn = true, p => p.Browsers.LockIn = false);

    /// <summary>
    /// Same shape as ProtectionSpec, but for Browsers.RequireCalneTo.
    /// </summary>
    public static PowerSpec DoorSpec => new(
        DoorTitle, PolicyField.RequireCalneTo, p => p.Browsers.RequireCalneTo,
        p => p.Browsers.RequireCalneTo = true, p => p.Browsers.RequireCalneTo = false);

    public static string ProtectionAskTitle => Lang.T("Turn on Browser protection?");
    public static string ProtectionAskLine => Lang.T("CalneTo sets these in Chrome, Edge, Brave and Firefox:");
    /// <summary>
    /// A new list is built on each read, so its items follow the current language.
    /// </summary>
    public static IReadOnlyList<string> ProtectionAskItems =>
    [
        Lang.T("Private and guest windows off"),
        Lang.T("New browser profiles off"),
        Lang.T("Proxies and the browsers’ own DNS off"),
        Lang.T("Extensions that send your browsing elsewhere off"),
        Lang.T("Developer mode for extensions off"),
    ];
    public static string ProtectionAskNote => Lang.T("Your browsers will say “Managed by your organization”. CalneTo puts back what was there before when you turn this off.");

    public static string DoorAskTitle => Lang.T("Turn on CalneTo in every browser?");
    /// <summary>
    /// Reuses DoorLine, so the confirmation and the notice always say the same thing.
    /// </summary>
    public static string DoorAskLine => DoorLine;
    public static string DoorAskNote => Lang.T("CalneTo in your browser tells this PC which browser and profile it’s in, whether it’s on, and, only for sites you set a daily limit on, the minutes you spend on them. It never sends the pages you visit.");

    public static string TurnOn => Lang.T("Turn on");
    public static string NotNow => Lang.T("Not now");
}
