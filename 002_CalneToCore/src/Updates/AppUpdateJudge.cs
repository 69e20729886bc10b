/*
 * Decides what update to show. Verdict weighs the endpoint's answer against the release site's
 * listing, the installed version and the version last put off. Updated compares the installed
 * version with the last celebrated one to choose the greeting after an update. Every ordering goes
 * through AppVersionOrder.IsNewer, so the records hold only version strings.
 */
using System;

namespace CalneTo.Core.Updates;

/// <summary>One update to show: the version and whether it is required.</summary>
public sealed record AppUpdateOffer(string Latest, bool Required);

/// <summary>What movement to suggest: a real upgrade, held for later,
/// or nothing.</summary>
/// <param name="Offer">New version for the banner; <c>null</c> when
/// nothing is offered.</param>
/// <param name="Waiting">Newest known version; <c>null</c> when not
/// newer than installed.</param>
public sealed record AppUpdateVerdict(AppUpdateOffer? Offer, string? Waiting)
{
    /// <summary>Installed is current and nothing is waiting.</summary>
    public static readonly AppUpdateVerdict Nothing = new(null, null);
}

/// <summary>
/// CalneTo’s own update decision: the endpoint’s answer, checked against
/// what the release site lists. This knows no dates.
/// </summary>
public static class AppUpdateJudge
{
    /// <summary>
    /// Verdict for one answer. Nothing is offered unless the endpoint and
    /// the site both know a version newer than installed, the endpoint’s
    /// is not newer than the site’s, and the site’s version runs on
    /// <paramref name="os"/>. A mandatory answer makes the update required;
    /// a suggested or none answer offers it quietly unless it is the one
    /// already put off with Later; any other answer only marks it waiting.
    /// </summary>
    /// <param name="answer">The endpoint’s answer.</param>
    /// <param name="offer">What the site knows; <c>null</c> until it said.</param>
    /// <param name="current">Installed version.</param>
    /// <param name="os">This machine’s <c>os_support</c> marker.</param>
    /// <param name="laterSaid">The version last put off with Later, if any.</param>
    public static AppUpdateVerdict Verdict(
        AppVersionAnswer answer, ReleaseOffer? offer, string current, string os,
        string? laterSaid = null)
    {
        ArgumentNullException.ThrowIfNull(answer);
        // Trimmed so stray whitespace from the endpoint never affects the comparisons;
        // offer.Version is used as given.
        string latest = answer.Latest.Trim();
        if (!AppVersionOrder.IsNewer(latest, current))
            return AppUpdateVerdict.Nothing;
        // The site must list something newer than installed, must not lag behind the endpoint, and
        // must run on this machine. For example, installed 2.0, endpoint 2.1 and site 2.0 gives
        // Nothing, because the site hasn't caught up.
        if (offer is null || !AppVersionOrder.IsNewer(offer.Version, current)
            || AppVersionOrder.IsNewer(latest, offer.Version)
            || !AppVersionOrder.Runs(os, offer.MinimumOs))
            return AppUpdateVerdict.Nothing;
        // The endpoint's version is never newer than the site's by this point. So star is the
        // site's version when it is strictly newer, and the endpoint's otherwise: endpoint 2.1
        // with site 2.2 gives 2.2.
        string star = AppVersionOrder.IsNewer(offer.Version, latest) ? offer.Version : latest;
        // The type is compared case-insensitively, so "Mandatory" also makes the update required.
        switch (answer.UpdateType.ToLowerInvariant())
        {
            case "mandatory":
                return new(new AppUpdateOffer(star, Required: true), star);
            case "suggested":
            case "none":
                string? said = laterSaid?.Trim();
                // The put-off version must match star exactly after trimming, so putting off 2.1
                // still lets 2.2 show. The version stays in Waiting either way.
                return new(said == star ? null : new AppUpdateOffer(star, Required: false), star);
            default:
                return new(null, star);
        }
    }

    /// <summary>Whether the installed build is one it hasn’t been thanked for
    /// yet: “celebrated” records the version. A record Ember never wrote
    /// is <c>null</c> — the first launch after installing: Ember stays put
    /// and says hi. An older record is an upgrade; a newer one remembers a
    /// downgrade, and Ember says hi.</summary>
    /// <returns>“updated” and “says hi”.</returns>
    public static (bool Updated, bool SaysHi) Updated(string current, string? celebrated)
    {
        if (celebrated is null)
            return (Updated: false, SaysHi: true);
        if (AppVersionOrder.IsNewer(current, celebrated))
            return (Updated: true, SaysHi: false);
        // Equal versions give neither flag. A celebrated version newer than the installed one
        // means a downgrade, which gets a hello.
        return (Updated: false,
            SaysHi: AppVersionOrder.IsNewer(celebrated, current));
    }
}
