/*
 * Serves the browser extension's side of the pipe and keeps the browser doors. HandleBrowserAsync
 * checks each caller by the image path of its process: take, applied, pass and copies come only
 * from the agent program, and usage, request, beat and watch only from the registered native host.
 * KeepDoorsAsync runs every quarter second to two seconds, asks DoorKeeper which running browsers
 * to shut and writes the door firewall filters; host beats wake it early. Beats, copies and the
 * version that watch requests wait on live in _links, whose Bump wakes every waiter. The running
 * list and door state are shared under _doorLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CalneTo.Core.Dns;
using CalneTo.Core.Extension;
using CalneTo.Core.Guard;
using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;
using CalneTo.Protection.Extension;
using CalneTo.Service.Ipc;
using CalneTo.Service.Windows;

namespace CalneTo.Service;

// The browser extension's side: its native host, its requests, and the
// doors shut to a browser that runs without it.
internal sealed partial class ProtectionHost
{
    private static string RequestsFolder => Path.Combine(DataRoot, "requests");
    private static string DoorsFolder => Path.Combine(DataRoot, "doors");

    /// <summary>
    /// Each door pass waits at least DoorsAtMost and at most DoorsEvery. WarmDoorEvery spaces the
    /// lookups of the door page names.
    /// </summary>
    private static readonly TimeSpan DoorsEvery = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DoorsAtMost = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan WarmDoorEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LaunchEvery = TimeSpan.FromSeconds(2);

    private DoorKeeper? _doorKeeper;
    /// <summary>
    /// The number of browser-watch requests parked at once, changed only with Interlocked.
    /// </summary>
    private int _watches;
    private readonly ExtensionLinks _links = new();
    private readonly DoorAddresses _doorAddresses = new();
    private readonly object _doorLock = new();
    /// <summary>
    /// When every door's waiting is counted from; reset after a suspend or when the clock goes
    /// back.
    /// </summary>
    private DateTimeOffset _doorSince = DateTimeOffset.UtcNow;
    private List<ProcessTree.RunningBrowserFound> _running = new();
    private HashSet<LockedBrowser> _shadowed = new();
    private HashSet<LockedBrowser> _keptOut = new();
    private bool _hostRegistered = true;
    private bool _lockInHolds;
    /// <summary>
    /// The browser found above each calling pid, with the tick count when it was found.
    /// </summary>
    private readonly ConcurrentDictionary<uint,
        (LockedBrowser? Browser, long At)> _verified = new();
    /// <summary>
    /// Requests held per session, read by browser-take and by the status count, always under a lock
    /// on this dictionary.
    /// </summary>
    private readonly Dictionary<uint, List<HostRequest>> _requests = new();
    private readonly Dictionary<uint, long> _launched = new();
    private readonly RequestBox _requestBox = new(RequestsFolder, 64);
    private readonly CoverPassBook _passes
        = new(Path.Combine(DoorsFolder, "cover-pass.json"));
    /// <summary>
    /// At most one pending wake, so many beats in a row end a single wait early.
    /// </summary>
    private readonly SemaphoreSlim _doorWake = new(0, 1);
    /// <summary>
    /// The account of each session with the tick count when it was read, under a lock on this
    /// dictionary.
    /// </summary>
    private readonly Dictionary<uint, (string? User, long At)> _people = new();

    private static string? CallerPath(PipeCaller caller)
    {
        // A caller without a process id is never looked up.
        return caller.Pid == 0 ? null : CallerCheck.ImagePath(caller.Pid);
    }

    private static bool IsHost(PipeCaller caller)
    {
        string? path = CallerPath(caller);
        // The full image path must equal the registered host path, ignoring case.
        return path is not null && string.Equals(Path.GetFullPath(path),
            NativeHostKeys.HostPath, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsApp(PipeCaller caller)
    {
        string? path = CallerPath(caller);
        return path is not null && string.Equals(Path.GetFullPath(path),
            AgentSessions.AgentPath, StringComparison.OrdinalIgnoreCase);
    }

    private void EnsureNativeHost()
    {
        try
        {
            // Replaced keys are written again and logged. The other reads below are refreshed on
            // every check, so door passes see the current state.
            int replaced = NativeHostKeys.Ensure();
            if (replaced > 0)
                logger.LogInformation("CalneTo's browser host registered again: "
                    + "{Count} key(s).", replaced);

            _hostRegistered = NativeHostKeys.Registered();
            var shadowed = NativeHostKeys.Shadowed();
            // Logged only when some browser is shadowed and the set differs from the last one
            // seen.
            if (shadowed.Count > 0 && !shadowed.SetEquals(_shadowed))
                logger.LogWarning(
                    "A user-level browser host takes CalneTo's place in "
                    + "{Count} browser(s).", shadowed.Count);
            _shadowed = shadowed;
            // Browsers are counted as kept out only when the host keys are managed; otherwise the
            // set is empty.
            _keptOut = NativeHostKeys.Managed()
                ? LockedBrowsers.All.Where(NativeHostKeys.KeepsOut).ToHashSet()
                : [];
            _lockInHolds = BrowserPolicy.LockInHolds();
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException or SecurityException)
        {
            logger.LogWarning(e,
                "CalneTo's browser host couldn't be checked; trying again.");
        }
    }

    // Which browser a caller runs under, kept for ten minutes per pid.
    private LockedBrowser? BrowserOf(PipeCaller caller)
    {
        // A pid's browser is trusted for 600,000 ms of tick count, ten minutes. After that the
        // process tree is read again.
        if (_verified.TryGetValue(caller.Pid, out var known)
            && Environment.TickCount64 - known.At < 600_000)
            return known.Browser;

        LockedBrowser? browser = ProcessTree.BrowserAbove(caller.Pid)?.Item1;
        // The cache is bounded by clearing it all once it holds more than 256 pids.
        if (_verified.Count > 256) _verified.Clear();
        _verified[caller.Pid] = (browser, Environment.TickCount64);
        return browser;
    }

    private ServiceAnswer Answer(ServiceRequest request, string body)
        => new(ServicePipe.Version, request.Id, true, null, null, body);

    private static ServiceAnswer Refuse(ServiceRequest request, string why)
        => new(ServicePipe.Version, request.Id, false, why, null, null);

    private static T? Read<T>(string? body, JsonTypeInfo<T> type) where T : class
    {
        // A body over 262,144 characters is refused before parsing, and unreadable JSON gives null
        // instead of throwing.
        if (body is null || body.Length > 262144) return null;
        try
        {
            return JsonSerializer.Deserialize(body, type);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Requests from the extension's native host and from the agent,
    // each taken only from its own program.
    private async Task<ServiceAnswer> HandleBrowserAsync(
        ServiceRequest request, PipeCaller caller)
    {
        // Nothing browser-related is answered before the policy has loaded.
        if (_authority is null) return Refuse(request, "starting");

        switch (request.Op)
        {
            case "browser-take":
            {
                if (!IsApp(caller) || caller.Session is not { } toTake)
                    return Refuse(request, "not CalneTo");
                List<HostRequest> taken;
                lock (_requests)
                {
                    // Taking removes the session's list outright, and only requests still fresh
                    // are handed on. Requests waiting in the box for the signed-in user come
                    // first.
                    taken = _requests.Remove(toTake, out var left)
                        ? left.Where(r => r.IsFresh(DateTimeOffset.UtcNow)).ToList()
                        : [];
                }
                string? user = AgentSessions.UserOf(toTake);
                if (user is not null)
                    taken.InsertRange(0, _requestBox.Waiting(user));
                return Answer(request,
                    JsonSerializer.Serialize(
                        new TakenRequests(taken),
                        ExtensionJson.Default.TakenRequests));
            }

            case "browser-applied":
            {
                if (!IsApp(caller) || caller.Session is not { } forApp)
                    return Refuse(request, "not CalneTo");
                var applied = Read(request.Body,
                    ExtensionJson.Default.AppliedRequests);
                string? user = applied is not null
                    ? AgentSessions.UserOf(forApp) : null;
                if (applied is null || user is null)
                    return Refuse(request, "unreadable");
                // Applied requests are closed in the box for the session's user, and the number
                // reported back is logged when it is positive.
                int removed = _requestBox.Done(user, applied.Ids);
                if (removed > 0)
                    logger.LogInformation("Requests from CalneTo in a browser "
                        + "applied: {Count}.", removed);
                return Answer(request, "{}");
            }

            case "browser-pass":
            {
                if (!IsApp(caller) || caller.Session is not { } session)
                    return Refuse(request, "not CalneTo");
                PassAsk? ask = null;
                // Bodies over 1024 characters are never parsed, and an unknown browser name is
                // refused like an unreadable body.
                if (request.Body is { Length: <= 1024 } body)
                {
                    try
                    {
                        ask = JsonSerializer.Deserialize(body,
                            CoverPassJson.Default.PassAsk);
                    }
                    catch (JsonException) { }
                }
                LockedBrowser? browser = ask is null ? null
                    : LockedBrowsers.FromWire(ask.Browser);
                if (browser is not { } asked)
                    return Refuse(request, "unreadable pass");
                return Answer(request, Pass(session, asked));
            }

            case "browser-copies":
            {
                if (!IsApp(caller) || caller.Session is not { } owner)
                    return Refuse(request, "not CalneTo");
                CopiesReport? report = Read(request.Body,
                    ExtensionJson.Default.CopiesReport);
                // A report naming more than eight browsers is refused.
                if (report is null || report.Browsers.Count > 8)
                    return Refuse(request, "unreadable copies");
                _links.Copies(owner, report, DateTimeOffset.UtcNow);
                return Answer(request, "{}");
            }

            case "browser-usage":
            {
                if (!IsHost(caller))
                    return Refuse(request, "not CalneTo's browser host");
                SiteUsage? usage = Read(request.Body,
                    ExtensionJson.Default.SiteUsage);
                LockedBrowser? reporting = BrowserOf(caller);
                DateTimeOffset now = ScheduleNow();
                if (usage is not null && _usage is not null)
                {
                    // The browser is the verified one above the host, or "other". Seconds are cut
                    // to whole seconds, and Make may give null, in which case nothing is counted.
                    SiteUsage? made = SiteUsage.Make(usage.Day, usage.Host,
                        usage.Seconds,
                        (reporting is { } kind ? LockedBrowsers.Wire(kind) : null)
                            ?? "other",
                        usage.Profile, _authority.Policy, now, TimeZoneInfo.Local);
                    if (made is not null)
                    {
                        _usage.Site(made.Host, made.Seconds, _authority.Now(),
                            TimeZoneInfo.Local, made.Browser);
                        // Each counted site refreshes the resting sites and may wake watchers.
                        KeepSitesToday();
                    }
                }
                return Answer(request, View(caller, reporting,
                    _authority.Policy.Version));
            }

            case "browser-request":
            {
                if (!IsHost(caller))
                    return Refuse(request, "not CalneTo's browser host");
                HostRequest? asked = Read(request.Body,
                    ExtensionJson.Default.HostRequest);
                if (asked is null || caller.Session is not { } requester)
                    return Refuse(request, "unreadable request");
                DateTimeOffset at = DateTimeOffset.UtcNow;
                // Sites and keywords go through their normalizers, which drop what they can't
                // read; at most 1000 sites and 200 keywords are kept. An unknown page becomes
                // "browsers" for Open and null otherwise. A time in the future becomes now, and
                // the caller's id is dropped.
                HostRequest kept = asked with
                {
                    Sites = [.. asked.Sites.Select(HostRequest.Site)
                        .OfType<string>().Take(1000)],
                    Keywords = [.. asked.Keywords.Select(HostRequest.Keyword)
                        .OfType<string>().Take(200)],
                    Page = asked.Page is { } page && HostRequest.Pages.Contains(page)
                        ? page
                        : asked.Kind == HostRequestKind.Open ? "browsers" : null,
                    At = asked.At > at ? at : asked.At,
                    Id = null,
                };
                // An open request is answered at once and never kept in the box.
                if (kept.Kind == HostRequestKind.Open)
                    return Answer(request, Open(requester, kept, at));
                if (kept.Sites.Count == 0 && kept.Keywords.Count == 0)
                    return Refuse(request, "nothing to keep");
                string? user = AgentSessions.UserOf(requester);
                if (user is null || _requestBox.Keep(user, kept, at) is null)
                {
                    logger.LogWarning("A request from CalneTo in a browser "
                        + "couldn't be kept ({Kind}).", kept.Kind);
                    return Refuse(request, "not kept");
                }
                logger.LogInformation("A request from CalneTo in a browser is "
                    + "kept for the app ({Kind}).", kept.Kind);
                _links.Bump();
                return Answer(request, "{}");
            }

            case "browser-beat":
            {
                if (!IsHost(caller))
                    return Refuse(request, "not CalneTo's browser host");
                var beatAsk = Read(request.Body, ExtensionJson.Default.BeatAsk);
                if (beatAsk is null)
                    return Refuse(request, "unreadable beat");
                LockedBrowser? verified = BrowserOf(caller);
                // A beat is recorded only with a record, a verified browser and a session. A
                // closed beat gets ClosedAt now unless it already has one, and the door loop is
                // woken to act on it.
                if (beatAsk.Record is { } beatRecord && verified is { } beatWho
                    && caller.Session is { } beatSession)
                {
                    _links.Record(beatSession, beatWho,
                        beatAsk.Closed ? beatRecord with
                        {
                            ClosedAt = beatRecord.ClosedAt ?? DateTimeOffset.UtcNow,
                        } : beatRecord);
                    WakeDoors();
                }
                return Answer(request, View(caller, verified, beatAsk.Known));
            }

            case "browser-watch":
            {
                if (!IsHost(caller))
                    return Refuse(request, "not CalneTo's browser host");
                var ask = Read(request.Body, ExtensionJson.Default.WatchAsk);
                if (ask is null) return Refuse(request, "unreadable watch");
                LockedBrowser? browser = BrowserOf(caller);
                // Bounded: each waiter holds a pipe, so a waiter over the
                // cap is answered at once.
                if (Interlocked.Increment(ref _watches) > 32)
                {
                    Interlocked.Decrement(ref _watches);
                    return Answer(request, View(caller, browser, KnownOf(ask.Key)));
                }
                try
                {
                    // A long poll: the answer goes back as soon as its key differs from the one
                    // the host sent, or the deadline passes. Otherwise it waits on _links for a
                    // Bump or the time left.
                    var deadline = DateTimeOffset.UtcNow + ExtensionOps.WatchFor;
                    for (;;)
                    {
                        string body = View(caller, browser, KnownOf(ask.Key),
                            out string key);
                        if (key != ask.Key || DateTimeOffset.UtcNow >= deadline)
                            return Answer(request, body);
                        await _links.WaitAsync(deadline - DateTimeOffset.UtcNow,
                            CancellationToken.None).ConfigureAwait(false);
                    }
                }
                finally { Interlocked.Decrement(ref _watches); }
            }

            default:
                return Refuse(request, "unknown operation");
        }
    }

    /// <summary>
    /// The policy version is the part of the key before the first '|': "12|x" gives 12. Anything
    /// unparsable gives -1, which never equals a version, so the full policy is sent.
    /// </summary>
    private static long KnownOf(string key)
        => long.TryParse(key.Split('|')[0], NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var r) ? r : -1;

    private string View(PipeCaller caller,
        LockedBrowser? browser, long known)
        => View(caller, browser, known, out _);

    // The policy goes along only when the asker's version is not the
    // one in force.
    private string View(PipeCaller caller,
        LockedBrowser? browser, long known, out string key)
    {
        var document = _authority!.Policy;
        bool? enabled = null;
        // Enabled stays null without a verified browser and a session. It is true when the policy
        // doesn't require the extension, when no door keeper exists yet, or when that door isn't
        // shut.
        if (browser is { } asked && caller.Session is { } session)
            lock (_doorLock)
                enabled = !document.Browsers.RequireCalneTo
                    || _doorKeeper is null || !_doorKeeper.DoorFor(session, asked).IsShut;
        string? policy = known == document.Version ? null
            : Encoding.UTF8.GetString(PolicyJson.Encode(document.ForClients()));

        var view = new ExtensionView(document.Version, policy, enabled,
            _sitesToday, null,
            (browser is { } kind ? LockedBrowsers.Wire(kind) : null) ?? "other");
        key = view.Key;
        return JsonSerializer.Serialize(view, ExtensionJson.Default.ExtensionView);
    }

    private SitesToday? _sitesToday;
    private void KeepSitesToday()
    {
        if (_authority is null || _usage is null || _parts is null) return;
        var policy = _authority.Policy;
        // Sites are counted for today only when the policy has a limit rule; otherwise no site
        // rests.
        SitesToday? today = policy.Sites.Any(s => s.Kind == RuleKind.Limit)
            ? _usage.SitesToday(policy, _authority.Now(), TimeZoneInfo.Local)
            : null;
        var resting = new HashSet<string>(today?.Resting ?? [],
            StringComparer.Ordinal);
        // The resolver's resting set is replaced on every call; a count is logged only when Rest
        // returns true.
        if (_parts.Rules.Rest(resting))
            logger.LogInformation(
                "Websites resting for the day: {Count}.", resting.Count);
        // Watchers are woken only when the day's key changes, not on every call.
        if (today?.Key != _sitesToday?.Key) { _sitesToday = today; _links.Bump(); }
    }

    private async Task KeepDoorsAsync(CancellationToken stopping)
    {
        // The door filters belong to this loop and are disposed when it ends.
        using var doors = new DoorFirewall();
        _doorKeeper = new DoorKeeper(CallerCheck.InstallFolder, WindowsFolder);
        try
        {
            SecureFolder.Ensure(DoorsFolder, false);
            // A failed load is logged and the loop goes on with no passes given.
            if (!_passes.Load())
                logger.LogWarning(
                    "The browsers' 3-minute passes couldn't be read; "
                    + "starting with none given.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("The browsers' doors folder couldn't be made: "
                + "{Kind}.", e.GetType().Name);
        }
        var lastPass = DateTimeOffset.UtcNow;
        var scanAddresses = DateTimeOffset.MinValue;
        long lastAddress = -1;
        int lastShut = -1;
        int lastTrips = 0;
        bool writeFailed = false;
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                var passNow = DateTimeOffset.UtcNow;
                // A suspend or a clock set back starts every door's
                // waiting again.
                if (passNow - lastPass > TimeSpan.FromSeconds(30)
                    || passNow < lastPass) _doorSince = passNow;
                lastPass = passNow;
                KeepSitesToday();
                var current = _authority?.Policy;
                bool requireCalneTo = current?.Browsers.RequireCalneTo ?? false;
                List<ProcessTree.RunningBrowserFound> running
                    = requireCalneTo ? ProcessTree.Browsers() : [];
                PassNow passClock = PassNow();
                DoorPass pass;
                // The pass runs under _doorLock because its callbacks read _shadowed, _keptOut and
                // the links that pipe handlers also use.
                lock (_doorLock)
                {
                    _running = running;
                    pass = _doorKeeper!.Pass(new DoorWorld(
                        requireCalneTo,
                        current?.Blocker.Adult ?? false, passNow, _doorSince,
                        [.. running.Select(r => new RunningBrowser(r.Session,
                            r.Browser, r.Path, r.Started))],
                        _links.Beats,
                        (session, browser) => _links.CopiesOf(session, browser, passNow),
                        (session, browser) => _shadowed.Contains(browser),
                        browser => _keptOut.Contains(browser),
                        (session, browser) => _passes.IsOpen(PersonOf(session),
                            browser, passClock)));
                }
                // While any program is shut, the door page names are looked up again at most every
                // five minutes, on the thread pool and without waiting.
                if (pass.ShutPrograms.Count > 0
                    && passNow - scanAddresses > WarmDoorEvery)
                {
                    scanAddresses = passNow;
                    _ = Task.Run(() => WarmDoorNamesAsync(stopping), stopping);
                }
                var doorPrograms = DoorPlan.Programs(pass.ShutPrograms,
                    CallerCheck.InstallFolder, WindowsFolder);
                long addressVersion = _doorAddresses.Version;
                // The filters are rewritten when the pass changed, the last write failed or new
                // addresses were learned.
                // While doors are shut they are also rewritten in the first two seconds of each
                // half minute, seconds 0-1 and 30-31.
                if (pass.Changed || writeFailed || addressVersion != lastAddress
                    || (doorPrograms.Count > 0
                        && passNow.Second % 30 < 2))
                {
                    try
                    {
                        doors.Set(doorPrograms,
                            doorPrograms.Count == 0 ? []
                            : DoorPlan.Permits(_doorAddresses.Current(passNow)));
                        // The address version is recorded only after a successful write, so a
                        // failed one is tried again next pass.
                        lastAddress = addressVersion;
                        writeFailed = false;
                    }
                    catch (FirewallException e)
                    {
                        writeFailed = true;
                        logger.LogWarning(e,
                            "A browser's door couldn't be shut "
                            + "this time; trying again.");
                    }
                }
                if (doorPrograms.Count != lastShut)
                {
                    logger.LogInformation("Browsers shut to CalneTo's page "
                        + "and their store: {Count} program(s).",
                        doorPrograms.Count);
                    lastShut = doorPrograms.Count;
                }
                // GuardTrips is a running count; every change is logged once.
                if (_doorKeeper.GuardTrips != lastTrips)
                {
                    lastTrips = _doorKeeper.GuardTrips;
                    logger.LogWarning("Every browser stopped answering at "
                        + "once: every door is open until one answers "
                        + "again.");
                }
                if (pass.Changed) _links.Bump();
                // Link records of sessions no longer active are pruned.
                _links.Prune(passNow, [.. AgentSessions.Active()]);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e, "Keeping the browsers' doors failed; "
                    + "trying again.");
            }
            try
            {
                // At least 250 ms between passes, then up to 1.75 s more that WakeDoors can cut
                // short; a pass with no wake waits the full two seconds.
                await Task.Delay(DoorsAtMost, stopping).ConfigureAwait(false);
                await _doorWake.WaitAsync(DoorsEvery - DoorsAtMost, stopping)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private void WakeDoors()
    {
        try
        {
            // Release throws when a wake is already pending, and a second wake adds nothing, so
            // the exception is ignored.
            _doorWake.Release();
        }
        catch (SemaphoreFullException) { }
    }

    // The account signed in to a session, read again after thirty seconds.
    private string? PersonOf(uint session)
    {
        long now = Environment.TickCount64;
        lock (_people)
        {
            if (_people.TryGetValue(session, out var known)
                && now - known.At < 30_000)
                return known.User;
        }
        string? user = AgentSessions.UserOf(session);
        lock (_people)
        {
            // The cache is bounded by clearing it all once it holds more than 64 sessions.
            if (_people.Count > 64) _people.Clear();
            _people[session] = (user, now);
        }
        return user;
    }

    private PassNow PassNow()
    {
        DateTimeOffset wall = DateTimeOffset.UtcNow;
        // Without a boot clock, seconds come from TickCount64 and no trusted date is given.
        if (_boot is not { } boot)
            return new("", Environment.TickCount64 / 1000d, wall, null);
        TrustedNow? trusted = _authority?.Now();
        // A date goes along only when the authority says the time is trusted.
        return new(boot.BootSession(), boot.SecondsSinceBoot(), wall,
            trusted is { IsTrusted: true } sure ? sure.Date : null);
    }

    private DoorFrontView? DoorFrontOf(uint session, string path)
    {
        // Only while the policy requires the extension and the door keeper has started.
        if (_authority?.Policy.Browsers.RequireCalneTo != true || _doorKeeper is null)
            return null;
        string normal = BrowserIdentity.NormalPath(path);
        // A path that BrowserIdentity never treats as a browser gets no door view.
        if (BrowserIdentity.IsNever(new CalneTo.Core.Guard.ProgramFacts(path, null,
                null, null, false, default, 0, false),
            CallerCheck.InstallFolder, WindowsFolder))
            return null;
        LockedBrowser browser;
        DoorState door;
        lock (_doorLock)
        {
            // The running browser must be in the same session, with the same normalized path,
            // ignoring case.
            var found = _running.FirstOrDefault(r => r.Session == session
                && string.Equals(BrowserIdentity.NormalPath(r.Path), normal,
                    StringComparison.OrdinalIgnoreCase));
            if (found is null) return null;
            browser = found.Browser;
            door = _doorKeeper.DoorFor(session, browser);
        }
        // Only a shut door with something to ask shows a view, and an open pass for the account
        // hides it.
        if (!door.IsShut || door.Ask is not { } ask) return null;
        PassNow now = PassNow();
        string? person = PersonOf(session);
        if (_passes.IsOpen(person, browser, now)) return null;
        // When another pass can't be had yet, the wait is turned into a wall time.
        DateTimeOffset? again = _passes.Again(person, browser, now) is { } wait
            ? now.Wall + wait : null;
        return new DoorFrontView(LockedBrowsers.Wire(browser),
            BrowserDoor.Name(ask), again);
    }

    private string Pass(uint session, LockedBrowser browser)
    {
        bool saved = false;
        bool shut;
        lock (_doorLock)
        {
            // Counted as shut while the raw door is shut or a pass is already running for it, and
            // only when the policy requires the extension.
            shut = (_authority?.Policy.Browsers.RequireCalneTo ?? false)
                && _doorKeeper is not null
                && (_doorKeeper.RawDoorFor(session, browser).IsShut
                    || _doorKeeper.IsPassing(session, browser));
        }
        PassNow now = PassNow();
        PassResult result = _passes.Ask(PersonOf(session), browser, shut, now,
            out saved);
        // Only a given pass and a refused early ask are logged; a given pass also wakes the door
        // loop so the door opens at once.
        switch (result.Outcome)
        {
            case PassOutcome.Granted:
                logger.LogInformation("A browser's 3-minute way in was given.");
                if (!saved)
                    logger.LogWarning("The 3-minute way in couldn't be written "
                        + "to disk; it holds until CalneTo Service stops.");
                WakeDoors();
                break;
            case PassOutcome.Used:
                logger.LogInformation("A browser's 3-minute way in was asked "
                    + "again within the hour; refused.");
                break;
        }
        // Durations from the pass book become wall times against the same clock reading used for
        // the ask.
        return JsonSerializer.Serialize(new PassAnswer(result.Open,
            result.Closes is { } closes ? now.Wall + closes : null,
            result.Again is { } again ? now.Wall + again : null),
            CoverPassJson.Default.PassAnswer);
    }

    private void DoorAnswerSeen(DnsMessage answer)
    {
        try
        {
            // A malformed answer is skipped, so learning never breaks the resolver's reply path.
            _doorAddresses.Learn(answer, DateTimeOffset.UtcNow);
        }
        catch (Exception e) when (e is ArgumentException
            or InvalidOperationException) { }
    }

    // The addresses of CalneTo's own door pages, looked up ahead so the
    // shut door can still permit them.
    private async Task WarmDoorNamesAsync(CancellationToken stopping)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (string name in DoorNames.Reachable)
        {
            try
            {
                // Each name is resolved by the system resolver. Every address is kept at least
                // KeepAtLeast, and a failed name is skipped so the others still get looked up.
                foreach (IPAddress address in await System.Net.Dns
                    .GetHostAddressesAsync(name, stopping).ConfigureAwait(false))
                    _doorAddresses.Add(address, now + DoorAddresses.KeepAtLeast);
            }
            catch (Exception e) when (e is SocketException
                or ArgumentException) { }
            catch (OperationCanceledException) { return; }
        }
    }
}
