/*
 * Decides which names bypass the public resolvers. Operator-declared private suffixes, each paired
 * with its own name-server endpoints, are filtered and ordered once in the constructor. Match then
 * returns the deepest route that covers a queried name. IsAcceptable is the gate for both kinds of
 * suffix: a single label must be in PrivateLabels, and a dotted name must pass AllowEntry's check
 * and stay out of .arpa, with home.arpa the one exception. Nothing changes after construction, and
 * the shared None instance never matches anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Resolver;

/// <summary>
/// The split-horizon secondary path — this rig IS the enterprise "split-horizon resolver" node. Each route is a PRIVATE
/// SUFFIX answered by that network's own nameservers, so the work laptop can resolve its own hosts while they never leak to the public
/// resolvers. It constructs NOTHING: the operator declared the routes, sitting next to the secondary-DNS addresses on the admin panel
/// (it is the admin's network — the trusted install flow, never a policy fetch). Empty routes are the initial state and the normal
/// state; the path answers nothing and the primary family path serves every query.
/// </summary>
public sealed class SplitDns
{
    /// <summary>No routes — the initial and the default state; nothing matches and the primary family path serves everything.</summary>
    public static readonly SplitDns None = new(Array.Empty<(string Suffix, IReadOnlyList<System.Net.IPEndPoint> Authoritative)>());

    /// <summary>Dot-less names that may be routed — private namespaces that exist nowhere on the public internet, so a route
    /// cannot swallow a public TLD and a collision with real resolution is impossible.</summary>
    public static readonly IReadOnlySet<string> PrivateLabels = new HashSet<string>(StringComparer.Ordinal)
    {
        "lan", "home", "internal", "intranet", "corp", "localdomain", "private", "office", "domain",
    };

    /// <summary>Whether an UNVALIDATED suffix may become a route: a dotted name obeys the one host-name rule (so "*" and
    /// every wildcard is out — a route captures exactly one suffix and the longest route wins, and a "*.x" form would make that
    /// boundary ambiguous) and may not be DNS delegation infrastructure — the arpa zones hold the reverse cache and the
    /// rebinding guard, so a route swallowing them would hang their ANSWERS between the two cross-coupled toggles (the same bite
    /// story as OpenDnsPeers) — while a dot-less one must be the private namespace the admin designated; list declaration
    /// order and file order are never the precedence. "home.arpa" is the the sole exception: reserved private DNS delegation infrastructure — the one name a split route may capture without touching the reverse cache or rebinding guard.
    /// </summary>
    public static bool IsAcceptable(string suffix) => suffix.Contains('.')
        ? AllowEntry.IsAcceptable(suffix) && !suffix.EndsWith(".arpa", StringComparison.Ordinal) || suffix == "home.arpa"
        : PrivateLabels.Contains(suffix);

    // Routes sorted deepest first so the longest matching suffix wins regardless of the order the operator declared them.
    private readonly List<(string Suffix, IReadOnlyList<System.Net.IPEndPoint> Authoritative)> _routes;

    /// <summary>
    /// Leading dots are trimmed before normalising, so ".corp" and "corp" become the same route. An
    /// entry is dropped silently, without throwing, when its suffix normalises to null, it has no
    /// endpoints, or it fails IsAcceptable. Sorting by length puts "eng.corp" (8 characters) ahead
    /// of "corp" (4). The LINQ sort is stable, so equal-length suffixes, duplicates included, keep
    /// their declaration order and the first one declared wins.
    /// </summary>
    public SplitDns(IEnumerable<(string Suffix, IReadOnlyList<System.Net.IPEndPoint> Authoritative)> routes) =>
        _routes = routes
            .Select(r => (Suffix: HostName.Normalised(r.Suffix.TrimStart('.')), r.Authoritative))
            .Where(r => r.Suffix != null && r.Authoritative.Count > 0 && IsAcceptable(r.Suffix))
            .Select(r => (Suffix: r.Suffix!, r.Authoritative))
            .OrderByDescending(r => r.Suffix.Length)
            .ToList()!;

    /// <summary>The route a name matches (the deepest), or null when this rig does not answer it.</summary>
    public (string Suffix, IReadOnlyList<System.Net.IPEndPoint> Authoritative)? Match(string name)
    {
        // The first hit in the deepest-first list is the longest match: "build.eng.corp" hits
        // "eng.corp" before "corp" is tried. The leading dot in the EndsWith test keeps "mycorp"
        // from matching "corp". The comparison is ordinal, so the name must already be in the same
        // normalised form as the stored suffixes.
        foreach (var route in _routes)
            if (name == route.Suffix || name.EndsWith("." + route.Suffix, StringComparison.Ordinal))
                return route;
        // A null tells the caller this path does not answer the name; for None the result is
        // always null.
        return null;
    }
}
