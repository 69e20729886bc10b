/*
 * Holds what the resolver filters by: the rule bundle in force and the parts of the policy that
 * decide names (the adult blocker, safe search, strict YouTube, the person's own sites and allowed
 * sites, the short-video switch, each site's closed minutes and daily limits), stamped with the
 * minute of day and the sites resting now. At and WithBundle give re-stamped copies; nothing here
 * changes after it is built, so a reader may hold one copy for a whole decision.
 */
using CalneTo.Core.Rules;

namespace CalneTo.Protection;

/// <summary>The filter rules in force: the bundle and the policy's say on names, at one minute of day.</summary>
public sealed class FilterRules
{
    /// <summary>The sites lists as normalised hosts; entries that are not host names are left out.</summary>
    private readonly HashSet<string> _sites, _allow;

    public FilterRules(RuleBundle? bundle, bool adult, bool safeSearch, bool youTubeStrict,
        IEnumerable<string> sites, IEnumerable<string> allow, bool tikTok,
        IReadOnlyDictionary<string, IReadOnlySet<int>> closedMinutes,
        IReadOnlyDictionary<string, int> limitedMinutes)
    {
        Bundle = bundle;
        AdultBlockerOn = adult;
        SafeSearch = safeSearch;
        YouTubeStrict = youTubeStrict;
        TikTok = tikTok;
        _sites = new(sites.Select(HostName.Normalised).OfType<string>(), StringComparer.Ordinal);
        _allow = new(allow.Select(HostName.Normalised).OfType<string>(), StringComparer.Ordinal);
        ClosedMinutes = closedMinutes;
        LimitedMinutes = limitedMinutes;
    }

    private FilterRules(FilterRules from)
    {
        (Bundle, AdultBlockerOn, SafeSearch, YouTubeStrict, TikTok) = (from.Bundle, from.AdultBlockerOn, from.SafeSearch, from.YouTubeStrict, from.TikTok);
        (_sites, _allow, ClosedMinutes, LimitedMinutes) = (from._sites, from._allow, from.ClosedMinutes, from.LimitedMinutes);
        (Minute, Resting) = (from.Minute, from.Resting);
    }

    /// <summary>The rule bundle in force, or null when there is none.</summary>
    public RuleBundle? Bundle { get; private init; }
    public bool AdultBlockerOn { get; }
    public bool SafeSearch { get; }
    public bool YouTubeStrict { get; }
    /// <summary>Whether the short-video service's own names are blocked.</summary>
    public bool TikTok { get; }
    /// <summary>Per site host, the minutes of the day it is closed.</summary>
    public IReadOnlyDictionary<string, IReadOnlySet<int>> ClosedMinutes { get; }
    /// <summary>Per site host, its daily limit in minutes.</summary>
    public IReadOnlyDictionary<string, int> LimitedMinutes { get; }
    /// <summary>The local minute of day these rules were stamped at.</summary>
    public int Minute { get; private init; }
    /// <summary>The site hosts resting now (their day's minutes spent), or null for none.</summary>
    public IReadOnlySet<string>? Resting { get; private init; }

    /// <summary>Whether any switch or list blocks something, which is when encrypted DNS must be kept out too.</summary>
    public bool BlocksAnything => AdultBlockerOn || SafeSearch || YouTubeStrict || TikTok || _sites.Count > 0
        || ClosedMinutes.Count > 0 || LimitedMinutes.Count > 0;

    /// <summary>The same rules at another minute; a null resting set keeps the one these carry.</summary>
    public FilterRules At(int minute, IReadOnlySet<string>? resting) => new(this) { Minute = minute, Resting = resting ?? Resting };

    /// <summary>The same rules around another bundle.</summary>
    public FilterRules WithBundle(RuleBundle bundle) => new(this) { Bundle = bundle };

    /// <summary>Whether the host is one of the person's own blocked sites, or under one.</summary>
    public bool IsOwnSite(string host) => Under(host, _sites) is not null;

    /// <summary>Whether the host is on the person's allow list, or under an entry of it.</summary>
    public bool IsAllowed(string host) => Under(host, _allow) is not null;

    /// <summary>Whether a site rule closes the host now: its closed minutes hold this minute, or it is resting.</summary>
    public bool IsClosedNow(string host) =>
        Under(host, ClosedMinutes.Keys) is { } site && ClosedMinutes[site].Contains(Minute)
        || Resting is { } resting && Under(host, resting) is not null;

    /// <summary>Whether a site rule names the host at all, so its answer must not be kept long.</summary>
    public bool IsScheduled(string host) => Under(host, ClosedMinutes.Keys) is not null || Under(host, LimitedMinutes.Keys) is not null;

    /// <summary>The entry the host equals or sits under ("m.a.com" under "a.com"), or null.</summary>
    private static string? Under(string host, IEnumerable<string> entries) =>
        entries.FirstOrDefault(e => host == e || host.EndsWith("." + e, StringComparison.Ordinal));
}
