/*
 * Names every setting the policy can hold as a kind plus an optional item, such as a host, keyword
 * or app identifier, and turns each into the string key it is stored under. Fixed switches are
 * shared static values with no item, and per-item settings come from the factory methods that fill
 * Item.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>The switches.</summary>
public readonly record struct PolicyField(PolicyFieldKind Kind, string? Item = null)
{
    /// <summary>
    /// As a record struct, two fields are equal when Kind and Item both match, so these statics
    /// equal any newly built field of the same kind.
    /// </summary>
    public static readonly PolicyField AdultBlocker = new(PolicyFieldKind.AdultBlocker);
    public static readonly PolicyField Strict = new(PolicyFieldKind.Strict);
    public static readonly PolicyField SafeDns = new(PolicyFieldKind.SafeDns);
    public static readonly PolicyField SafeSearch = new(PolicyFieldKind.SafeSearch);
    public static readonly PolicyField YouTubeStrict = new(PolicyFieldKind.YouTubeStrict);

    public static PolicyField Site(string host) => new(PolicyFieldKind.Site, host);

    public static readonly PolicyField PrivateWindows = new(PolicyFieldKind.PrivateWindows);
    public static readonly PolicyField NewBrowsers = new(PolicyFieldKind.NewBrowsers);
    public static readonly PolicyField VpnApps = new(PolicyFieldKind.VpnApps);
    public static readonly PolicyField VirtualMachines = new(PolicyFieldKind.VirtualMachines);

    public static PolicyField Keyword(string word) => new(PolicyFieldKind.Keyword, word);
    public static PolicyField Allow(string host) => new(PolicyFieldKind.Allow, host);
    public static PolicyField App(string bundleID) => new(PolicyFieldKind.App, bundleID);

    public static readonly PolicyField NewApps = new(PolicyFieldKind.NewApps);
    public static readonly PolicyField Mirroring = new(PolicyFieldKind.Mirroring);
    public static readonly PolicyField Sleep = new(PolicyFieldKind.Sleep);
    public static readonly PolicyField Morning = new(PolicyFieldKind.Morning);
    public static readonly PolicyField AutoPanic = new(PolicyFieldKind.AutoPanic);
    public static readonly PolicyField AIShield = new(PolicyFieldKind.AIShield);
    public static readonly PolicyField UninstallLock = new(PolicyFieldKind.UninstallLock);
    public static readonly PolicyField LockIn = new(PolicyFieldKind.LockIn);
    public static readonly PolicyField RequireCalneTo = new(PolicyFieldKind.RequireCalneTo);

    public static PolicyField KnownApp(string bundleID)
        => new(PolicyFieldKind.KnownApp, bundleID);

    /// <summary>
    /// The item is the switch's wire name from VideoSwitches, and Key joins it with a dot rather
    /// than a colon.
    /// </summary>
    public static PolicyField Video(VideoSwitch which)
        => new(PolicyFieldKind.Video, VideoSwitches.WireName(which));
    public static PolicyField SiteRule(string host)
        => new(PolicyFieldKind.SiteRule, host);

    /// <summary>
    /// Computed on every read, with the item appended as given: Site("example.com") gives
    /// "site:example.com", and a null item leaves just "site:".
    /// </summary>
    public string Key => Kind switch
    {
        PolicyFieldKind.AdultBlocker => "adult",
        PolicyFieldKind.Strict => "strict",
        PolicyFieldKind.SafeDns => "safeDNS",
        PolicyFieldKind.SafeSearch => "safeSearch",
        PolicyFieldKind.YouTubeStrict => "youTubeStrict",
        PolicyFieldKind.Site => "site:" + Item,
        PolicyFieldKind.Keyword => "keyword:" + Item,
        PolicyFieldKind.Allow => "allow:" + Item,
        PolicyFieldKind.App => "app:" + Item,
        PolicyFieldKind.PrivateWindows => "privateWindows",
        PolicyFieldKind.NewBrowsers => "newBrowsers",
        PolicyFieldKind.VpnApps => "vpnApps",
        PolicyFieldKind.VirtualMachines => "virtualMachines",
        PolicyFieldKind.NewApps => "newApps",
        PolicyFieldKind.Mirroring => "mirroring",
        PolicyFieldKind.Sleep => "sleep",
        PolicyFieldKind.Morning => "morning",
        PolicyFieldKind.AutoPanic => "autoPanic",
        PolicyFieldKind.AIShield => "aiShield",
        PolicyFieldKind.UninstallLock => "uninstallLock",
        PolicyFieldKind.LockIn => "lockIn",
        PolicyFieldKind.RequireCalneTo => "requireCalneTo",
        PolicyFieldKind.KnownApp => "knownApp:" + Item,
        PolicyFieldKind.Video => "video." + Item,
        PolicyFieldKind.SiteRule => "siteRule:" + Item,
        _ => throw new ArgumentOutOfRangeException(nameof(Kind)),
    };
}
