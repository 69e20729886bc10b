/*
 * Builds the ProtectionStatus answer for the status, recheck and check-rules operations from the
 * fields the other loops keep. A part that isn't built yet gives a default such as false, zero or
 * "not started", so the answer works while the host is starting. The agent and browser parts are
 * filled only for a caller with a session, reading the agents under _agentLock and the doors and
 * links under _doorLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Agent;
using CalneTo.Core.Extension;
using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Protection.Agent;
using CalneTo.Protection.Routing;
using CalneTo.Service.Ipc;
using CalneTo.Service.Windows;

namespace CalneTo.Service;

// What the service tells about itself: the protection status a panel
// asks for, with the agent and the browsers of the asking session.
internal sealed partial class ProtectionHost
{
    public ProtectionStatus Status(PipeCaller? caller = null)
    {
        BrowsersStatus? browsers = BrowsersOf(caller);
        bool handedBack = _keeper?.State == RouteState.HandedBack;
        // A hand-back overrides the routing mode in the status text.
        string routing = handedBack ? "HandedBack"
            : (_routing?.Mode ?? RoutingMode.None).ToString();
        return new ProtectionStatus(
            _server is not null,
            routing,
            _routing?.VerifiedAt,
            _firewallFilters,
            _parts?.Rules.Current.Bundle?.RulesVersion ?? 0,
            _updater?.LastOutcome ?? "not started",
            _parts?.Stats.Blocked ?? 0,
            _parts?.Stats.FamilyUnavailableCount ?? 0,
            _parts?.Stats.NoUpstreamCount ?? 0,
            _watch.Running,
            _authority?.Policy.Version ?? 0,
            _authority?.Policy.Blocker.Adult ?? false,
            _authority?.LockHolds ?? false,
            _authority?.Now().IsTrusted ?? false,
            _time?.LastOutcome ?? "not started",
            _parts?.Chain.AllDown ?? false,
            AgentOf(caller),
            browsers,
            BrowsingOf(browsers),
            _lockFilters,
            _checkedAt);
    }

    private AgentStatus? AgentOf(PipeCaller? caller)
    {
        // No agent status without a loaded policy and a caller's session.
        if (_authority is null || caller?.Session is not { } session) return null;
        bool need = AgentKeeper.Needed(_authority.Policy, _authority.Now().Date);
        lock (_agentLock)
            return _agents.StatusOf(session, need);
    }

    private static BrowsingStatus BrowsingOf(BrowsersStatus? browsers)
        => ExtensionBoard.Browsing(browsers, DateTimeOffset.UtcNow);

    private BrowsersStatus? BrowsersOf(PipeCaller? caller)
    {
        if (_authority is null) return null;
        PolicyDocument policy = _authority.Policy;
        uint? session = caller?.Session;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var links = new List<BrowserLinkStatus>();
        bool guard;
        int waiting = 0;
        lock (_doorLock)
        {
            guard = _doorKeeper?.Guard ?? false;
            if (session is { } inSession)
            {
                foreach (LockedBrowser browser in LockedBrowsers.PageOrder)
                {
                    IReadOnlyList<Beat> beats = _links.Beats(inSession, browser);
                    // A live beat is one neither silent by NativeMessage's rule nor closed; the
                    // last beat is the newest of all, live or not.
                    List<Beat> live = beats.Where(b =>
                        !NativeMessage.IsSilent(b, now) && b.ClosedAt is null).ToList();
                    Beat? last = beats.MaxBy(b => b.At);
                    IReadOnlyList<CalneToCopy>? copies
                        = _links.CopiesOf(inSession, browser, now);
                    bool isRunning = _running.Any(r => r.Session == inSession
                        && r.Browser == browser);
                    // The door reads "none" unless the extension is required and the browser runs
                    // in this session.
                    string door = "none";
                    string? doorAsk = null;
                    if (policy.Browsers.RequireCalneTo && isRunning
                        && _doorKeeper is not null)
                    {
                        DoorState state = _doorKeeper.DoorFor(inSession, browser);
                        door = state.Kind switch
                        {
                            DoorKind.Settling => "settling",
                            DoorKind.Shut => "shut",
                            _ => "open",
                        };
                        doorAsk = state.Ask is { } ask ? BrowserDoor.Name(ask) : null;
                    }
                    links.Add(new BrowserLinkStatus(
                        LockedBrowsers.Wire(browser),
                        isRunning,
                        door,
                        doorAsk,
                        last?.At,
                        live.Count > 0,
                        beats.Select(b => b.Profile).Distinct().Count(),
                        last?.ExtensionVersion,
                        last?.State,
                        last?.SiteAccess,
                        last?.IncognitoAllowed,
                        copies?.Count,
                        copies is not null ? copies.Count(c => c.Enabled) : 0,
                        copies is not null && copies.Any(c => c.PausedForPermissions),
                        copies is not null && copies.Count > 0
                            && copies.Where(c => c.Enabled).DefaultIfEmpty()
                                .All(c => c?.TooOldToConnect ?? false),
                        _shadowed.Contains(browser),
                        _keptOut.Contains(browser),
                        copies is not null && copies.Where(c => c.Enabled)
                            .GroupBy(c => c.Profile).Any(g => g.Count() > 1)));
                }
            }
        }
        if (session is { } asking)
        {
            lock (_requests)
            {
                // Waiting counts the fresh in-memory requests plus those in the box for the
                // session's user.
                waiting = _requests.TryGetValue(asking, out var list)
                    ? list.Count(r => r.IsFresh(now)) : 0;
            }
            string? user = AgentSessions.UserOf(asking);
            if (user is not null)
                waiting += _requestBox.Count(user);
        }
        return new BrowsersStatus(policy.Browsers.RequireCalneTo,
            policy.Browsers.LockIn, policy.Browsers.LockIn && _lockInHolds,
            guard, links, _hostRegistered, waiting);
    }
}
