/*
 * Runs the protection as a hosted background service. ExecuteAsync loads the policy and the usage
 * minutes, builds the resolver parts and the route keeper, then starts the long-running loops:
 * rules updates, the pipe server, rule-change polling, time keeping, agents, the rules clock,
 * program cuts and browser doors. It then runs a protection check itself once a minute. Every
 * check goes through the one SerialRun built in the constructor, whether the timer, a network or
 * rule change, or a pipe request asks for it. A check starts the loopback DNS server, lets the
 * RouteKeeper decide whether DNS is taken or handed back, and rewrites firewall filters only when
 * their count or fingerprint has drifted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CalneTo.Core.Extension;
using CalneTo.Core.Guard;
using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.Rules;
using CalneTo.Protection;
using CalneTo.Protection.Agent;
using CalneTo.Protection.Browsers;
using CalneTo.Protection.Firewall;
using CalneTo.Protection.Policy;
using CalneTo.Protection.Resolver;
using CalneTo.Protection.Routing;
using CalneTo.Protection.Rules;
using CalneTo.Protection.Server;
using CalneTo.Protection.Usage;
using CalneTo.Protection.Vpn;
using CalneTo.Service.Ipc;
using CalneTo.Service.Windows;

namespace CalneTo.Service;

[SupportedOSPlatform("windows10.0.19041")]
internal sealed partial class ProtectionHost : BackgroundService
{
    private readonly ILogger<ProtectionHost> logger;
    /// <summary>
    /// Wraps CheckOnceAsync. The minute loop, network and rule changes and the recheck request all
    /// reach a check only through CheckAsync and this one instance.
    /// </summary>
    private readonly SerialRun _checking;
    private ResolverParts? _parts;
    private PolicyAuthority? _authority;
    private TimeKeeper? _time;
    private DnsServer? _server;
    private DnsRouting? _routing;
    private BrowserPolicy? _policy;
    private RulesUpdater? _updater;
    /// <summary>
    /// Both filter counts are set only by CheckOnceAsync and only read by Status; they keep their
    /// last value when a check skips the firewall.
    /// </summary>
    private int _firewallFilters;
    private int _lockFilters;
    /// <summary>
    /// Set only when a whole check ends without an exception, so a check that failed or waited for
    /// port 53 leaves the earlier time in Status.
    /// </summary>
    private DateTimeOffset? _checkedAt;
    private RouteKeeper? _keeper;
    /// <summary>
    /// A 0/1 flag set with Interlocked by network changes, rule changes and recheck requests. The
    /// next check swaps it back to 0 and nudges the keeper once, however many times it was set in
    /// between.
    /// </summary>
    private int _nudged;
    private UsageBook? _usage;
    private IBootClock? _boot;
    /// <summary>
    /// CutsEvery is the pause between program-cut passes, and CheckEvery the pause between
    /// protection checks.
    /// </summary>
    private static readonly TimeSpan CutsEvery = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A heartbeat younger than this counts as the agent running in that session when the session
    /// itself can't say.
    /// </summary>
    private static readonly TimeSpan BeatFresh = TimeSpan.FromSeconds(15);
    private static readonly string WindowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    private static string DataRoot => ServiceSettings.DataFolder;
    private static string BrowsersFolder => Path.Combine(DataRoot, "browsers");
    private static string VpnFolder => Path.Combine(DataRoot, "vpn");
    /// <summary>
    /// DataRoot plus "usage"; RemoveAll deletes it with the other data folders.
    /// </summary>
    private static string UsageFolder => Path.Combine(ServiceSettings.DataFolder, "usage");
    private static string UsagePath => Path.Combine(UsageFolder, "usage.json");

    private readonly ServiceWatch _watch = new("CalneToWatch");
    /// <summary>
    /// Starts at -1, so the first check always records the count, but it logs only when some rule
    /// covers every name.
    /// </summary>
    private int _lastWideRules = -1;
    private readonly object _agentLock = new();
    /// <summary>
    /// The keeper's clock is TickCount64 added to the Unix epoch: a time since boot that moves on
    /// steadily and ignores wall-clock changes, not a real date.
    /// </summary>
    private readonly AgentKeeper _agents = new(
        () => DateTimeOffset.UnixEpoch + TimeSpan.FromMilliseconds(Environment.TickCount64));
    private readonly AgentSessions _sessions = new();
    private readonly RestFirewall _rests = new();
    /// <summary>
    /// The last heartbeat per session, in wall UTC. It is written by the "agent" request and pruned
    /// by KeepAgentsOnce, always under _agentLock.
    /// </summary>
    private readonly Dictionary<uint, DateTimeOffset> _beats = new();
    /// <summary>
    /// Apps told to rest, keyed by their path without regard to case. CutResting builds the
    /// firewall cut from these values, and the collection is guarded by _agentLock.
    /// </summary>
    private readonly Dictionary<string, CalneTo.Core.Guard.WindowsApp> _resting
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The sessions seen at the last KeepAgentsOnce. Comparing them with the active list shows who
    /// signed in and who left.
    /// </summary>
    private readonly HashSet<uint> _knownSessions = new();

    public ProtectionHost(ILogger<ProtectionHost> logger)
    {
        this.logger = logger;
        _checking = new SerialRun(CheckOnceAsync);
    }

    protected override async Task ExecuteAsync(CancellationToken stopping)
    {
        var boot = new WindowsBootClock();
        _boot = boot;
        // The policy folder must exist before PolicyAuthority reads from it. Load runs before
        // anything else reads _authority.Policy.
        SecureFolder.Ensure(ResolverParts.PolicyFolder, true);
        _authority = new PolicyAuthority(ResolverParts.PolicyFolder, boot, null, null);
        _authority.Load();
        logger.LogInformation("Policy v{Version} from {Source}; adult blocker {Adult}.",
            _authority.Policy.Version, _authority.LoadedFrom,
            _authority.Policy.Blocker.Adult);
        // The usage book uses the same boot clock as the authority. Only IO and access errors are
        // caught here, and after them the minutes are still counted in memory.
        _usage = new UsageBook(boot);
        try
        {
            SecureFolder.Ensure(UsageFolder, false);
            bool read = _usage.Load(UsagePath);
            logger.LogInformation("App schedules' minutes {State}: {Count} app(s) today.",
                read ? "read" : "start empty",
                _usage.AppsToday(ScheduleNow(), TimeZoneInfo.Local));
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException)
        {
            logger.LogWarning(e, "App schedules' minutes can't be kept on disk; "
                + "they count in memory.");
        }
        try
        {
            // A failure here is only logged; the request box still works on that folder as far as
            // the folder allows.
            SecureFolder.Ensure(RequestsFolder, false);
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException)
        {
            logger.LogWarning("The browsers' requests folder couldn't be made: "
                + "{Kind}.", e.GetType().Name);
        }

        // ScheduleNow is handed over as a delegate, so the resolver reads the current schedule
        // time on every use rather than the time at start.
        _parts = new ResolverParts(_authority.Policy, ScheduleNow);
        _parts.Chain.DownChanged += down =>
        {
            if (down)
                logger.LogWarning("Family resolvers unreachable on this network: "
                    + "the network's DNS answers for now; CalneTo's lists still apply.");
            else
                logger.LogInformation("Family resolvers reachable again.");
        };
        // A new policy rebuilds the rules around the bundle already in force. Bumping _links then
        // wakes any browser-watch request that is waiting, so extensions get the new version.
        _authority.Changed += policy =>
        {
            _parts.Rules.Replace(PolicyAuthority.RulesFor(policy,
                _parts.Rules.Current.Bundle));
            _links.Bump();
        };
        _routing = new DnsRouting(_parts.Probe, logger);
        // A record left from an earlier run means DNS was still handed back to the network when
        // that run ended.
        HandBackRecord? handBack = RouteWorld.Load();
        // The server is reached through a delegate because _server is only created by the first
        // check that succeeds in starting it.
        _keeper = new RouteKeeper(
            new RouteWorld(_routing, () => _server, logger),
            () => DateTimeOffset.UtcNow, handBack);
        if (handBack is not null)
            logger.LogWarning("DNS is handed back to the network from before this "
                + "start; CalneTo takes it back when its route works.");
        _policy = new BrowserPolicy(logger);
        logger.LogInformation("Rules in force: {Version}.",
            _parts.Rules.Current.Bundle?.RulesVersion);
        // A rules change starts a check on the thread pool and nothing waits for it; failures
        // inside are logged by CheckOnceAsync.
        _parts.Rules.Changed += () =>
            _ = Task.Run(() => CheckAsync(CancellationToken.None));
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;

        // One client is shared by RulesUpdater and TimeKeeper. It lives as long as this method and
        // is disposed when ExecuteAsync returns.
        using var http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        })
        {
            Timeout = TimeSpan.FromMinutes(2),
        };
        _updater = new RulesUpdater(http, _parts.Rules, ResolverParts.Files,
            null, null, ServiceSettings.ManifestUrl);
        // Each loop starts here and runs until stopping is cancelled; this method itself carries
        // the protection check loop.
        Task updates = _updater.RunAsync(stopping);
        Task pipe = new PipeServer(HandleAsync, logger).RunAsync(stopping);
        Task rules = WatchDnsRulesAsync(stopping);
        _time = new TimeKeeper(_authority, boot, http, logger);
        Task time = _time.RunAsync(stopping);
        Task agents = KeepAgentsAsync(stopping);
        Task clock = KeepRulesClockAsync(stopping);
        Task browsers = KeepCutsAsync(stopping);
        Task doors = KeepDoorsAsync(stopping);

        // The first check runs at once, then once a minute. A cancelled delay ends the loop
        // instead of throwing.
        while (!stopping.IsCancellationRequested)
        {
            await CheckAsync(stopping).ConfigureAwait(false);
            try
            {
                await Task.Delay(CheckEvery, stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
        // The handler is removed first, so a network event during shutdown starts no new check.
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        // Waits for the loops at most five seconds. ContinueWith swallows a timeout or a fault, so
        // shutdown always goes on to dispose the server.
        await Task.WhenAll([updates, pipe, rules, time, agents, clock, browsers, doors])
            .WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None)
            .ContinueWith(_ => { }, TaskScheduler.Default)
            .ConfigureAwait(false);
        // The DNS server goes last, after the loops that might still use it have stopped or run
        // out of time.
        if (_server is not null)
            await _server.DisposeAsync().ConfigureAwait(false);
    }

    private async Task KeepRulesClockAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            // If TickClock throws, the wait stays at MostBetweenTicks, so a failing clock is
            // retried at the longest gap rather than in a tight loop.
            TimeSpan wait = RulesClock.MostBetweenTicks;
            try
            {
                wait = _parts!.TickClock();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e,
                    "Moving the rules' clock on failed; trying again.");
            }
            try
            {
                await Task.Delay(wait, stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task KeepCutsAsync(CancellationToken stopping)
    {
        // Both categories share one BrowserWatch and one SharedFacts cache, so a program file is
        // read once for both of them in each pass.
        var watch = new BrowserWatch();
        SharedFacts shared = new(watch);
        string windows = WindowsFolder;
        var browserFirewall = new BrowserFirewall();
        using CutLoop browsers = new(
            "Other browsers and Tor",
            p => p.Workarounds.NewBrowsers,
            new BrowserKeeper(shared, browserFirewall,
                CallerCheck.InstallFolder, windows),
            browserFirewall,
            () => BrowserWatch.Registered(),
            BrowsersFolder);
        var vpnFirewall = new VpnFirewall();
        using CutLoop vpn = new(
            "VPN apps",
            VpnApps.Enforced,
            new VpnKeeper(shared, vpnFirewall,
                CallerCheck.InstallFolder, windows),
            vpnFirewall,
            () => VpnWatch.Services(windows),
            VpnFolder);
        // Each keeper gets back its saved list before the first pass, so programs that were cut
        // before this start are cut again at once.
        CutLoop[] loops = [browsers, vpn];
        foreach (CutLoop loop in loops)
            loop.Keeper.Restore(LoadFound(loop));

        string? connectedSaid = null;
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                var policy = _authority?.Policy;
                // The running processes are listed only when at least one category is on;
                // otherwise every pass gets an empty list and no scan is made.
                List<string> running = policy is not null
                    && loops.Any(l => l.On(policy)) ? watch.Running() : [];
                foreach (var loop in loops)
                    Tick(loop, policy is not null && loop.On(policy),
                        running);
                VpnApps.Enforced(policy);
                string? connected = null;
                if (connected is not null != (connectedSaid is not null))
                {
                    if (connected is not null)
                        logger.LogWarning("A listed VPN is connected while "
                            + "VPN apps is on.");
                    connectedSaid = connected;
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e,
                    "Keeping programs cut failed; trying again.");
            }
            try
            {
                await Task.Delay(CutsEvery, stopping)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
        }
    }

    // A program is cut only while its category is on; switching it off
    // lets go of its firewall rules in the same pass.
    private void Tick(
        CutLoop loop, bool on, List<string> running)
    {
        if (on)
        {
            // The registry list is read again when the category turns on and every thirtieth pass
            // after that. Turning on skips the increment, so Pass stays 0, the next pass reads
            // again and moves Pass to 1, and later reads fall at Pass 30, 60 and so on, about once
            // a minute at two seconds a pass.
            if (!loop.WasOn || loop.Pass++ % 30 == 0)
                loop.Registered = loop.ReadRegistered();
            BrowserPass pass = loop.Keeper.Pass(true, running,
                loop.Registered);
            if (pass.Failed)
                logger.LogWarning("{What}: couldn't cut programs this "
                    + "time; trying again.", loop.What);
            else if (pass.Blocked != loop.LastCount)
                logger.LogInformation("{What} blocked: {Count} program(s).",
                    loop.What, pass.Blocked);
            // A failed pass stores -1, so the next good pass logs its count even if it equals the
            // last one logged.
            loop.LastCount = pass.Failed ? -1 : pass.Blocked;
        }
        else if (loop.WasOn || loop.LastCount != 0)
        {
            loop.Keeper.Pass(false, [], []);
            loop.Registered = [];
            loop.Pass = 0;
            if (loop.LastCount > 0)
                logger.LogInformation("{What} switched off: nothing "
                    + "blocked.", loop.What);
            loop.LastCount = 0;
        }
        loop.WasOn = on;
        // The list in force is written only when it differs regardless of case. Saved moves only
        // when the write succeeds, so a failed write is tried again on the next tick.
        if (!SameList(loop.Saved, loop.Keeper.InForce))
            loop.Saved = SaveFound(loop, loop.Keeper.InForce)
                ? loop.Keeper.InForce : loop.Saved;
    }

    private static bool SameList(IReadOnlyList<string> a, IReadOnlyList<string> b)
        => a.Count == b.Count && a.SequenceEqual(b, StringComparer.OrdinalIgnoreCase);

    // What was cut before, kept in the data folder, is cut again at
    // start. A list too damaged to read leaves those programs standing
    // until they are seen running again, and is named.
    private List<string> LoadFound(CutLoop loop)
    {
        try
        {
            // A missing file gives an empty list, and so does a file whose JSON is null.
            return File.Exists(loop.SavePath)
                ? JsonSerializer.Deserialize(
                    File.ReadAllBytes(loop.SavePath),
                    BrowsersJson.Default.ListString) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning("{What}: the saved list couldn't be read; "
                + "programs are found again as they run.", loop.What);
            return [];
        }
    }

    private bool SaveFound(CutLoop loop, IReadOnlyList<string> paths)
    {
        try
        {
            SecureFolder.Ensure(loop.Folder, false);
            // Writing to a temporary file and moving it over found.json leaves the old list whole
            // if the write fails partway.
            string temp = loop.SavePath + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(
                paths.ToList(), BrowsersJson.Default.ListString));
            File.Move(temp, loop.SavePath, true);
            return true;
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException)
        {
            logger.LogWarning("{What}: the list of cut programs couldn't "
                + "be saved; trying again.", loop.What);
            return false;
        }
    }

    // One category's watch: the keeper that cuts and lets go, what was
    // found, and the last count logged, kept here between passes.
    private sealed class CutLoop(
        string what, Func<PolicyDocument, bool> on, ProgramCutKeeper keeper,
        AppCutFirewall firewall, Func<List<string>> registered, string folder)
        : IDisposable
    {
        public string What => what;
        public Func<PolicyDocument, bool> On => on;
        public ProgramCutKeeper Keeper => keeper;
        public Func<List<string>> ReadRegistered => registered;
        public string SavePath => Path.Combine(folder, "found.json");
        public string Folder => folder;
        public List<string> Registered { get; set; } = [];
        public bool WasOn { get; set; }
        public int Pass { get; set; }
        /// <summary>
        /// -1 means no count has been logged yet; Tick reads this for both its logging and its
        /// release branch.
        /// </summary>
        public int LastCount { get; set; } = -1;
        public IReadOnlyList<string> Saved { get; set; } = [];
        public void Dispose() => firewall.Dispose();
    }

    // What each program on disk is, read once while its file is
    // unchanged and shared by both categories.
    private sealed class SharedFacts(IProgramReader reader) : IProgramReader
    {
        /// <summary>
        /// Each path remembers the file stamp it was read under, so an unchanged file is never read
        /// twice.
        /// </summary>
        private readonly Dictionary<string,
            (FileStamp Stamp, CalneTo.Core.Guard.ProgramFacts? Facts)> _read
            = new(StringComparer.OrdinalIgnoreCase);
        public FileStamp? Stamp(string path) => reader.Stamp(path);

        public CalneTo.Core.Guard.ProgramFacts? Read(string path)
        {
            FileStamp? stamp = reader.Stamp(path);
            // A file whose stamp can't be read gives null and is not cached, so it is read again
            // on the next ask.
            if (stamp is not { } current) return null;
            if (_read.TryGetValue(path, out var known)
                && known.Stamp == current) return known.Facts;
            var facts = reader.Read(path);
            // The cache is bounded by clearing it all once it reaches 4096 paths; the files are
            // simply read again afterwards.
            if (_read.Count >= 4096) _read.Clear();
            _read[path] = (current, facts);
            return facts;
        }
    }

    private Task CheckAsync(CancellationToken cancellation)
        => _checking.RunAsync(cancellation);

    private async Task CheckOnceAsync(CancellationToken cancellation)
    {
        // The stopwatch stamps each stage, so the slow-check log at the end can split the time
        // between routing, counting and writing.
        var watch = Stopwatch.StartNew();
        TimeSpan routingAt = default, countAt = default, firewallAt = default;
        try
        {
            // The server is created on every check until Start succeeds. If port 53 is taken, the
            // server is disposed, _server stays null and the check returns before routing and
            // firewall, to try again on the next check.
            if (_server is null)
            {
                var resolver = _parts!.Resolver();
                // Every answer the resolver gives is shown to DoorAnswerSeen, which is how door
                // addresses are learned from live traffic.
                resolver.AnswerSeen = DoorAnswerSeen;
                var server = new DnsServer(resolver, ResolverParts.Listen);
                try
                {
                    server.Start();
                    _server = server;
                    logger.LogInformation(
                        "Resolver listening on 127.0.0.1:53 and [::1]:53.");
                }
                catch (SocketException e)
                {
                    await server.DisposeAsync().ConfigureAwait(false);
                    logger.LogError(e,
                        "Port 53 on loopback is taken; protection waits "
                        + "until it's free.");
                    return;
                }
            }

            // Exchange reads and clears the flag in one step, so a nudge set during this check is
            // kept for the next one.
            if (Interlocked.Exchange(ref _nudged, 0) == 1)
                _keeper!.Nudge();
            // The state is taken before CheckAsync, so LogRoute can tell a new hand-back from one
            // that carries on.
            bool wasHandedBack = _keeper!.State == RouteState.HandedBack;
            RouteEvent route = await _keeper.CheckAsync(cancellation)
                .ConfigureAwait(false);
            LogRoute(route, wasHandedBack);
            bool handedBack = _keeper.State == RouteState.HandedBack;
            routingAt = watch.Elapsed;

            IReadOnlyList<IPAddress> servers = SplitDnsSource.PolicyServers();
            // The wide-rule warning is logged whenever the count changes, including a change back
            // to 0, but never when it was 0 before and is 0 again.
            int wide = NrptRules.WideCount(SplitDnsSource.Rules());
            if (wide != _lastWideRules)
            {
                if (wide > 0 || _lastWideRules > 0)
                    logger.LogWarning("Name-resolution rules from other "
                        + "software that cover every name: {Count}; "
                        + "their DNS servers aren't let through.", wide);
                _lastWideRules = wide;
            }

            // The firewall is touched only while handed back or while routing is in some mode.
            // Otherwise the filters and their counts stay as they were.
            if (handedBack || _routing!.Mode != RoutingMode.None)
            {
                var rules = FirewallPlan.For(
                    _parts!.Rules.Current, vpnDnsServers: null);
                // The second rule set is either the hand-back permits or one permit per VPN DNS
                // server that converts to a NetAddress; addresses that don't convert are dropped.
                var handBack = handedBack
                    ? FirewallPlan.HandBackRules(RouteWorld.HandBackServers())
                    : FirewallPlan.VpnRules(servers
                        .Select(NetAddress.FromIPAddress).OfType<NetAddress>());
                string wanted = FirewallPlan.Fingerprint(rules);
                string wantedVpn = FirewallPlan.Fingerprint(handBack);
                (int filters, int forVpn, int forOther) = FirewallRules
                    .Count("A VPN's DNS server");
                countAt = watch.Elapsed;
                // While handed back with nothing but the named group in place, nothing is written
                // and no lock is counted.
                if (handedBack && filters - forVpn <= 0)
                {
                    _firewallFilters = filters;
                    _lockFilters = 0;
                }
                else if (filters - forVpn
                    != FirewallPlan.FilterCount(rules)
                    || FirewallRules.AppliedFingerprint() != wanted)
                {
                    _firewallFilters = FirewallRules.Apply([.. rules, .. handBack],
                        Environment.ProcessPath!);
                    _lockFilters = FirewallPlan.LockFilters(
                        FirewallPlan.LockFilterCount(rules), handedBack);
                    FirewallRules.RecordFingerprint(wanted, "FirewallPlan");
                    FirewallRules.RecordFingerprint(wantedVpn, "FirewallVpn");
                    logger.LogInformation(
                        "Firewall rules in force: {Count}.",
                        _firewallFilters);
                }
                else if (forVpn != FirewallPlan.FilterCount(handBack)
                    || FirewallRules.AppliedVpnFingerprint() != wantedVpn)
                {
                    int written = FirewallRules.ReplaceNamed("A VPN's DNS server",
                        handBack, Environment.ProcessPath!);
                    FirewallRules.RecordFingerprint(wantedVpn, "FirewallVpn");
                    _firewallFilters = filters - forVpn + written;
                    _lockFilters = FirewallPlan.LockFilters(
                        forOther, handedBack);
                    logger.LogInformation(
                        handedBack
                            ? "DNS permits for the hand-back: {Count} filters."
                            : "VPN DNS servers let through: {Count} filters.",
                        written);
                }
                else
                {
                    _firewallFilters = filters;
                    _lockFilters = FirewallPlan.LockFilters(
                        forOther, handedBack);
                }
                firewallAt = watch.Elapsed;
            }
            // The browser policy is asserted on every check; before the authority exists, lock-in
            // counts as off.
            _policy!.Ensure(_authority?.Policy.Browsers.LockIn ?? false);
            EnsureNativeHost();

            // Only an installed watch service is checked, and the warning is logged only when
            // EnsureRunning reports that it was started.
            if (_watch.Installed && _watch.EnsureRunning())
                logger.LogWarning(
                    "CalneTo Watch wasn't running; started it.");

            _checkedAt = DateTimeOffset.UtcNow;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogError(e,
                "A protection check failed; the next one tries again.");
        }
        finally
        {
            // Only checks over three seconds are logged. Each part is the difference between two
            // stamps, and a stage that didn't run leaves its stamp at zero.
            if (watch.Elapsed > TimeSpan.FromSeconds(3))
                logger.LogInformation("A protection check took {Seconds:F1} s: "
                    + "routing {Routing:F1}, firewall count {Count:F1}, "
                    + "firewall write {Write:F1}, rest {Rest:F1}.",
                    watch.Elapsed.TotalSeconds, routingAt.TotalSeconds,
                    (countAt - routingAt).TotalSeconds,
                    (firewallAt - countAt).TotalSeconds,
                    (watch.Elapsed - firewallAt).TotalSeconds);
        }
    }

    private void LogRoute(RouteEvent happened, bool wasHandedBack)
    {
        // Only these four outcomes are logged. A retake without an earlier hand-back, and every
        // other event, pass silently.
        switch (happened)
        {
            case RouteEvent.HandedBack when !wasHandedBack:
                logger.LogWarning(
                    "CalneTo's DNS route stopped working ({Reason}): DNS "
                    + "handed back to the network so this PC keeps its "
                    + "names. Hand-backs since start: {Count}.",
                    _keeper!.LastReason, _keeper.HandBacks);
                break;
            case RouteEvent.HandedBack:
                logger.LogInformation(
                    "CalneTo's DNS route still can't be proven; the "
                    + "network's DNS keeps answering. Next try in "
                    + "{Minutes:F0} min.",
                    (_keeper!.Record!.Due - DateTimeOffset.UtcNow)
                        .TotalMinutes);
                break;
            case RouteEvent.Retaken when wasHandedBack:
                logger.LogInformation(
                    "CalneTo's DNS route works again: DNS taken back from "
                    + "the network. Retakes since start: {Count}.",
                    _keeper!.Retakes);
                break;
            case RouteEvent.Busy:
                logger.LogWarning(
                    "The DNS probe failed while the resolver was busy; "
                    + "nothing handed back.");
                break;
        }
    }

    /// <summary>
    /// Undoes each piece in turn: firewall filters, DNS routing, the route record, browser policy
    /// and native host keys. Errors from the record and the keys are swallowed so the later steps
    /// still run. With keepData the data folders stay; otherwise what CalneTo wrote under each
    /// person's account goes (RemovePersonal) and each data folder is deleted, ignoring IO and
    /// access errors.
    /// </summary>
    public static void RemoveAll(ILogger logger, bool keepData = false)
    {
        FirewallRules.Remove();
        new DnsRouting(new SelfTestProbe(), logger).Remove();
        try { RouteWorld.Clear(); }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException or SecurityException) { }
        new BrowserPolicy(logger).Remove();
        try { NativeHostKeys.Remove(); }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException or SecurityException) { }
        if (keepData) return;
        RemovePersonal(logger);
        foreach (string folder in new[]
        {
            ResolverParts.Files.Folder,
            ResolverParts.PolicyFolder,
            BrowsersFolder,
            VpnFolder,
            UsageFolder,
            RequestsFolder,
        })
        {
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception e) when (e is IOException
                or UnauthorizedAccessException) { }
        }
    }

    // Name-resolution rules of other software are polled; a change is
    // treated like a network change and checked at once.
    private async Task WatchDnsRulesAsync(CancellationToken stopping)
    {
        // The signature joins the other software's rules with a marker for this service's own
        // rule, so losing that rule also counts as a change.
        string last = DnsRulesSignature();
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), stopping)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            string current = DnsRulesSignature();
            if (current == last) continue;
            last = current;
            logger.LogInformation("Name-resolution rules changed; "
                + "checking now.");
            // A change is handled like a network change: resolver state reset, keeper nudged, and
            // a check awaited before polling goes on.
            _parts?.NetworkChanged();
            Interlocked.Exchange(ref _nudged, 1);
            await CheckAsync(stopping).ConfigureAwait(false);
        }
    }

    private static string DnsRulesSignature()
    {
        try
        {
            return SplitDnsSource.Signature()
                + (DnsRouting.HasOwnRule() ? "+calneto" : "-calneto");
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException or SecurityException)
        {
            return "";
        }
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        // Both the resolver parts and the time keeper are told, the keeper is nudged, and a check
        // runs on the thread pool so the system's event thread isn't held.
        _parts?.NetworkChanged();
        _time?.NetworkChanged();
        Interlocked.Exchange(ref _nudged, 1);
        _ = Task.Run(() => CheckAsync(CancellationToken.None));
    }

    private async Task<ServiceAnswer> HandleAsync(
        ServiceRequest request, PipeCaller caller)
    {
        switch (request.Op)
        {
            case "agent":
            {
                // The agent's heartbeat: the session's beat time is stored under _agentLock, and
                // the answer says whether the agent is needed today and which policy version is in
                // force.
                bool need = AgentKeeper.Needed(_authority!.Policy,
                    _authority.Now().Date);
                if (caller.Session is { } beating)
                    lock (_agentLock)
                        _beats[beating] = DateTimeOffset.UtcNow;
                return new(ServicePipe.Version, request.Id, true, null, null,
                    JsonSerializer.Serialize(
                        new AgentBeat(need, _authority.Policy.Version),
                        AgentJson.Default.AgentBeat));
            }

            case "identify":
            {
                IdentifyAsk? which = null;
                try
                {
                    which = request.Body is null ? null
                        : JsonSerializer.Deserialize(request.Body,
                            AgentJson.Default.IdentifyAsk);
                }
                catch (JsonException) { }
                // More than 300 paths are refused outright. Each path that isn't fully qualified
                // or doesn't exist gives null in its own place, so the ids line up with the paths
                // asked for.
                if (which is null || which.Paths.Count > 300)
                    return new(ServicePipe.Version, request.Id, false, "unreadable identify",
                        null, null);
                // Identities are read on the thread pool, since reading each file may be slow.
                var ids = await Task.Run(() => which.Paths
                    .Select(path => !Path.IsPathFullyQualified(path)
                        || !File.Exists(path)
                            ? null : AppIdentity.OfFile(path, null).Id)
                    .ToList()).ConfigureAwait(false);
                return new(ServicePipe.Version, request.Id, true, null, null,
                    JsonSerializer.Serialize(new IdentifyAnswer(ids),
                        AgentJson.Default.IdentifyAnswer));
            }

            case "rest":
            {
                RestAsk? ask = null;
                try
                {
                    ask = request.Body is null ? null
                        : JsonSerializer.Deserialize(request.Body,
                            AgentJson.Default.RestAsk);
                }
                catch (JsonException) { }
                if (ask is null)
                    return new(ServicePipe.Version, request.Id, false, "unreadable rest",
                        null, null);
                // Pid 0 means the agent names no app, only its idle and front state.
                CalneTo.Core.Guard.WindowsApp? app = ask.Pid == 0 ? null
                    : AppIdentity.OfProcess(ask.Pid);
                string? usageKey = null;
                // Foreground time is counted only when the agent says the app is in front, the
                // session is known and a usage book exists. Idle is clamped: non-finite or
                // negative becomes 0, and anything over 86400 s counts as one day, so -5 gives 0
                // and 100000 gives 86400.
                if (ask.Front == true && caller.Session is { } front
                    && _usage is not null)
                {
                    usageKey = app is null ? null
                        : AppGuard.UsageKey(app.Id, _authority!.Policy);
                    double idle = ask.Idle is { } given
                        && double.IsFinite(given) && given >= 0 ? given : 0;
                    _usage.Front(front, usageKey,
                        TimeSpan.FromSeconds(Math.Min(idle, 86400)),
                        _authority!.Now(), TimeZoneInfo.Local);
                }
                // With no app, the foreground time is already recorded, so the answer is empty:
                // nothing resting and nothing let through.
                if (ask.Pid == 0)
                    return new(ServicePipe.Version, request.Id, true, null, null,
                        JsonSerializer.Serialize(
                            new RestAnswer(null, null, false, false, null),
                            AgentJson.Default.RestAnswer));
                CalneTo.Core.Guard.RestReason? rest = app is null ? null
                    : RestOf(app);
                // Only the first report of a path rebuilds the resting cut, because TryAdd fails
                // for a path already held.
                if (app is not null && rest is not null)
                    lock (_agentLock)
                        if (_resting.TryAdd(app.Path, app)) CutResting();
                // The reason goes out as its enum name in camel case.
                string? kind = rest is null ? null
                    : JsonNamingPolicy.CamelCase.ConvertName(rest.Kind.ToString());
                // An app that isn't resting is let through when AppGuard allows it, or when
                // WindowsApps never rests it and it isn't explorer.exe, since && binds tighter
                // than ||.
                bool letThrough = app is not null && rest is null
                    && (AppGuard.IsLetThrough(app, _authority!.Policy,
                            _authority.Now().Date, TimeZoneInfo.Local,
                            WindowsFolder)
                        || WindowsApps.IsNeverRested(app,
                            CallerCheck.InstallFolder, WindowsFolder)
                        && !string.Equals(Path.GetFileName(app.Path),
                            "explorer.exe", StringComparison.OrdinalIgnoreCase));
                // The daily-limit warning is asked only for an app that isn't resting and that was
                // counted as in front on this call.
                bool warned = rest is null && usageKey is not null
                    && _usage is not null
                    && _usage.Warn(usageKey, _authority!.Policy,
                        _authority.Now(), TimeZoneInfo.Local);
                if (warned)
                    logger.LogInformation("A daily limit's ten-minute "
                        + "heads-up was sent to CalneTo Agent.");
                // The door view is worked out only for an app that isn't resting in a known
                // session.
                DoorFrontView? door = rest is null && app is not null
                    && caller.Session is { } asking
                        ? DoorFrontOf(asking, app.Path) : null;
                return new(ServicePipe.Version, request.Id, true, null, null,
                    JsonSerializer.Serialize(
                        new RestAnswer(kind, rest?.Until, letThrough, warned, door),
                        AgentJson.Default.RestAnswer));
            }

            case "usage":
            {
                UsageAsk? ask = null;
                try
                {
                    ask = request.Body is null ? null
                        : JsonSerializer.Deserialize(request.Body,
                            AgentJson.Default.UsageAsk);
                }
                catch (JsonException) { }
                // Over 300 ids, an unreadable body or no usage book are all refused the same way.
                if (ask is null || ask.Ids.Count > 300 || _usage is null)
                    return new(ServicePipe.Version, request.Id, false, "unreadable usage",
                        null, null);
                Dictionary<string, double> seconds = _usage.Today(ask.Ids,
                    ScheduleNow(), TimeZoneInfo.Local);
                // Seconds come back in the order the ids were asked, with 0 for any id that has
                // none, together with whether the time is trusted.
                return new(ServicePipe.Version, request.Id, true, null, null,
                    JsonSerializer.Serialize(new UsageAnswer(
                        [.. ask.Ids.Select(id => seconds.GetValueOrDefault(id))],
                        _authority!.Now().IsTrusted),
                        AgentJson.Default.UsageAnswer));
            }

            case "status":
                return new(ServicePipe.Version, request.Id, true, null, Status(caller), null);

            case "recheck":
                // The nudge is set before the check, so this check also makes the keeper look
                // again, and the answer carries the status after it.
                Interlocked.Exchange(ref _nudged, 1);
                await CheckAsync(CancellationToken.None).ConfigureAwait(false);
                return new(ServicePipe.Version, request.Id, true, null, Status(caller), null);

            case "policy":
                return new(ServicePipe.Version, request.Id, true, null, null,
                    Encoding.UTF8.GetString(PolicyJson.Encode(_authority!.Policy)));

            case "propose":
            {
                PolicyProposal? proposal = null;
                if (request.Body is null || !PolicyJson.TryDecode(
                    Encoding.UTF8.GetBytes(request.Body),
                    AuthorityJson.Default.PolicyProposal, out proposal))
                    return new(ServicePipe.Version, request.Id, false, "unreadable proposal",
                        null, null);
                // HoldBack only decides whether this is logged; the proposal goes on either way.
                if (VpnApps.HoldBack(_authority!.Policy, proposal!.Policy))
                    logger.LogInformation("Proposal {Op}: VPN apps is held; "
                        + "left off.", proposal.Op);
                // When VpnApps.RejectsProposal says so, given whether a listed VPN is connected
                // now, the proposal is refused without reaching the authority, and the VPN apps
                // field is named as the reason.
                PolicyDecision decision = VpnApps.RejectsProposal(
                    _authority.Policy, proposal.Policy, VpnWatch.Connected())
                    ? new PolicyDecision("rejected", _authority.Policy, null,
                        [PolicyField.VpnApps.Key])
                    : _authority.Propose(proposal);
                logger.LogInformation("Proposal {Op}: {Outcome}.",
                    proposal.Op, decision.Outcome);
                return new(ServicePipe.Version, request.Id, true, null, null,
                    Encoding.UTF8.GetString(PolicyJson.Encode(decision,
                        AuthorityJson.Default.PolicyDecision)));
            }

            case "device":
                return new(ServicePipe.Version, request.Id, true, null, null,
                    Encoding.UTF8.GetString(PolicyJson.Encode(
                        new DeviceAnswer(_authority!.Device),
                        UnlockIpcJson.Default.DeviceAnswer)));

            case "removal-gate":
            {
                var gate = _authority!.RemovalGate();
                return new(ServicePipe.Version, request.Id, true, null, null,
                    Encoding.UTF8.GetString(PolicyJson.Encode(
                        new RemovalGateAnswer(gate.Kind.ToString(), gate.Until),
                        AuthorityJson.Default.RemovalGateAnswer)));
            }

            case "remove":
            {
                PolicyProposal? removal = null;
                // A body is optional: without one, removal is asked with no unlock, proof or
                // device. Each removal gets a fresh id.
                if (request.Body is not null && !PolicyJson.TryDecode(
                    Encoding.UTF8.GetBytes(request.Body),
                    AuthorityJson.Default.PolicyProposal, out removal))
                    return new(ServicePipe.Version, request.Id, false, "unreadable removal",
                        null, null);
                PolicyDecision decision = _authority!.ProposeRemoval(
                    "remove-" + Guid.NewGuid().ToString("N"),
                    removal?.Unlock, removal?.Proof, removal?.Device);
                logger.LogWarning("Removal asked: {Outcome}.", decision.Outcome);
                return new(ServicePipe.Version, request.Id, true, null, null,
                    Encoding.UTF8.GetString(PolicyJson.Encode(decision,
                        AuthorityJson.Default.PolicyDecision)));
            }

            case "check-rules":
                if (_updater is not null)
                    await _updater.CheckOnceAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                return new(ServicePipe.Version, request.Id, true, null, Status(caller), null);
        }

        // Any other operation starting with "browser-" goes to HandleBrowserAsync; everything else
        // is unknown.
        if (request.Op.StartsWith("browser-", StringComparison.Ordinal))
            return await HandleBrowserAsync(request, caller).ConfigureAwait(false);
        return new(ServicePipe.Version, request.Id, false, "unknown operation", null, null);
    }

    private async Task KeepAgentsAsync(CancellationToken stopping)
    {
        try
        {
            // The first pass waits half of BeatFresh (7.5 s), so agents already running can send a
            // beat before anyone is judged missing.
            await Task.Delay(BeatFresh / 2, stopping)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        int ticks = 0;
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // Every fifteenth tick, about every 30 seconds at two seconds a tick, the cached
                // time zone data is dropped and the usage minutes are saved if they changed.
                if (++ticks % 15 == 0)
                {
                    TimeZoneInfo.ClearCachedData();
                    SaveUsage();
                }
                KeepAgentsOnce();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e,
                    "Keeping CalneTo Agent failed; trying again.");
            }
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), stopping)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
        // A last save, then the agents, the rest cut and the sessions are shut down under the lock
        // the pipe handlers also take.
        SaveUsage();
        lock (_agentLock)
        {
            _agents.ShuttingDown();
            _rests.Dispose();
            _sessions.Dispose();
        }
    }

    private void KeepAgentsOnce()
    {
        if (_authority is null) return;
        bool need = AgentKeeper.Needed(_authority.Policy, _authority.Now().Date);
        var active = AgentSessions.Active();
        lock (_agentLock)
        {
            // New sessions are announced before the gone ones are dropped. ToList copies the gone
            // list because _knownSessions changes inside the loop.
            foreach (uint id in active.Where(id => !_knownSessions.Contains(id)))
                _agents.SignedIn(id);
            foreach (uint id in _knownSessions.Where(id => !active.Contains(id)).ToList())
            {
                _agents.Gone(id);
                _usage?.Gone(id);
                _beats.Remove(id);
                _knownSessions.Remove(id);
            }
            _knownSessions.UnionWith(active);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            var snapshot = new List<AgentSession>(active.Count);
            foreach (uint id in active)
            {
                // Running gives true, false or null. False also drops the beat; null falls back to
                // a beat younger than BeatFresh.
                var running = _sessions.Running(id);
                if (running is false) _beats.Remove(id);
                snapshot.Add(new(id, running
                    ?? (_beats.TryGetValue(id, out var beat)
                        && now - beat < BeatFresh)));
            }
            int fresh = 0, failed = 0;
            // The keeper picks which sessions need a start, and every start is counted as a
            // success or a failure for the two log lines.
            foreach (uint id in _agents.ToStart(snapshot, need))
            {
                if (_sessions.Start(id)) fresh++; else failed++;
            }
            if (fresh > 0)
                logger.LogInformation("CalneTo Agent started in {Count} "
                    + "session(s).", fresh);
            if (failed > 0)
                logger.LogWarning("CalneTo Agent couldn't be started in {Count} "
                    + "session(s).", failed);
            // A resting app is dropped once the agent isn't needed or the app no longer has a
            // reason to rest. The cut is rebuilt only if the count changed.
            int before = _resting.Count;
            foreach (var (path, app) in _resting.ToList())
                if (!need || RestOf(app) is null)
                    _resting.Remove(path);
            if (_resting.Count != before) CutResting();
        }
    }

    private void CutResting()
    {
        try
        {
            // Set replaces the whole cut with the paths RestCut accepts, so apps dropped from
            // _resting lose their cut in the same call.
            _rests.Set([.. _resting.Values
                .Where(app => RestCut.Cuts(app, WindowsFolder))
                .Select(app => app.Path)]);
            logger.LogInformation(
                "Resting apps with their network cut: {Count}.",
                _rests.Paths.Count);
        }
        catch (FirewallException e)
        {
            logger.LogWarning(e,
                "A resting app's network couldn't be cut; the cover "
                + "still holds.");
        }
    }

    private CalneTo.Core.Guard.RestReason? RestOf(
        CalneTo.Core.Guard.WindowsApp app)
    {
        var policy = _authority!.Policy;
        var now = ScheduleNow();
        // Without a usage book, an empty ledger is used, so only rules that need no minutes can
        // rest an app.
        if (_usage is null) return AppGuard.Rest(app, policy,
            new CalneTo.Core.Guard.UsageLedger(), now, TimeZoneInfo.Local,
            CallerCheck.InstallFolder, WindowsFolder);
        return _usage.Read(ledger => AppGuard.Rest(app, policy, ledger,
            now, TimeZoneInfo.Local, CallerCheck.InstallFolder,
            WindowsFolder));
    }

    /// <summary>
    /// The usage book's view of now is used when there is one; otherwise the authority's date.
    /// </summary>
    private DateTimeOffset ScheduleNow()
        => _usage?.Now(_authority!.Now()) ?? _authority!.Now().Date;

    private void SaveUsage()
    {
        // Writes only when the book reports changes since the last save.
        if (_usage is not { Dirty: true }) return;
        try
        {
            _usage.Save(UsagePath);
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException)
        {
            logger.LogWarning(e,
                "App schedules' minutes couldn't be saved; trying again.");
        }
    }
}
