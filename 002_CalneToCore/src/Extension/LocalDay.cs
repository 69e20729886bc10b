/*
 * Handles the host side of the native messaging link with the browser extension. LocalDay turns an
 * instant into a local calendar key. KeptRequests folds add and adopt requests into a policy copy
 * under the list caps. HostSession merges each incoming message into one Beat record per app
 * instance. After a hello or beat, it replies with the welcome once, plus whichever policy, lock,
 * door and today pushes differ from what it last sent. Its changed methods let the caller push
 * later updates, but only after the first greeting. KnownProxyExtensions holds a fixed list of
 * add-on ids.
 */
namespace CalneTo.Core.Extension;

using System.Globalization;
using CalneTo.Core.Policy;

/// <summary>The local `yyyy-MM-dd` day key.</summary>
public static class LocalDay
{
    /// <summary>
    /// The instant is moved into the zone before formatting, and the invariant culture keeps the
    /// digits and separators fixed whatever the machine's culture. For example, 23:30 UTC in a zone
    /// five hours ahead gives the next day's key.
    /// </summary>
    public static string Key(DateTimeOffset date, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(date, zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Today or yesterday in the local zone.</summary>
    public static bool IsTodayOrYesterday(string day, DateTimeOffset now, TimeZoneInfo zone)
        => day == Key(now, zone) || day == Key(now.AddDays(-1), zone);
}

/// <summary>Applies kept host requests to the policy's lists.</summary>
public static class KeptRequests
{
    /// <summary>Adds the sites and keywords of adopt and add requests to a copy of the policy:
    /// an already listed entry is skipped, and adding stops once the cap is reached. Returns the
    /// copy, or null when nothing changed, and the ids of every such request in order, so the
    /// caller can mark them handled whether or not their entries fit.</summary>
    public static (PolicyDocument Policy, IReadOnlyList<string> AnswerIds) Apply(
        PolicyDocument policy,
        IEnumerable<HostRequest> requests,
        bool warrior)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(requests);
        // Entries are added to a copy, so the caller's document is never altered. The copy is
        // returned only when something was actually added.
        var document = policy.Copy();
        var changed = false;
        var answerIds = new List<string>();
        foreach (var request in requests.Where(r =>
                     r.Kind is HostRequestKind.Adopt or HostRequestKind.Add))
        {
            // The id is recorded before any entry is tried. A request whose entries were all
            // duplicates or hit the cap is still listed for answering. A request without an id is
            // applied but never listed.
            if (request.Id is not null)
            {
                answerIds.Add(request.Id);
            }

            foreach (var site in request.Sites)
            {
                // Duplicates match regardless of case, so "Example.com" is skipped when
                // "example.com" is already listed.
                if (document.Lists.Sites.Contains(site, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The cap is checked against the current count before each add. When it refuses,
                // break skips only the rest of this request's sites; its keywords and any later
                // requests are still tried.
                if (!WarriorCaps.CanAdd(
                        WarriorCaps.ListKind.Sites,
                        document.Lists.Sites.Count,
                        warrior))
                {
                    break;
                }

                document.Lists.Sites.Add(site);
                changed = true;
            }

            foreach (var keyword in request.Keywords)
            {
                if (document.Lists.Keywords.Contains(keyword, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Keywords are capped separately from sites, with their own list kind and count.
                if (!WarriorCaps.CanAdd(
                        WarriorCaps.ListKind.Keywords,
                        document.Lists.Keywords.Count,
                        warrior))
                {
                    break;
                }

                document.Lists.Keywords.Add(keyword);
                changed = true;
            }
        }

        // A null policy tells the caller there is nothing new to save, even when answer ids are
        // present.
        return (changed ? document : null, answerIds);
    }
}

/// <summary>The host-side record of one native app instance.</summary>
public sealed class HostSession
{
    /// <summary>
    /// Every missing or malformed profile token folds into this one name.
    /// </summary>
    public const string DefaultProfile = "default";

    /// <summary>
    /// These fields remember what was last pushed to this instance so unchanged values are not
    /// resent. Each is set only when a push is actually produced.
    /// </summary>
    private long? _sentPolicyVersion;
    private bool _lockSent;
    /// <summary>
    /// _lockSent is kept apart because a null window, meaning no lock, is a real value to have
    /// sent. Without the flag, a first null window would look as if it had already gone out.
    /// </summary>
    private long? _sentLock;
    private bool? _sentDoor;
    private SitesToday _sentToday;

    public HostSession(HostCaller caller)
    {
        Caller = caller;
    }

    public HostCaller Caller { get; }

    public Beat Beat { get; private set; }

    public bool Greeted { get; private set; }

    /// <summary>Merges one native message into this session's beat and returns what it produced.</summary>
    public Step Handle(
        ReadOnlySpan<byte> json,
        DateTimeOffset now,
        PolicyDocument policy,
        string group = null,
        bool? door = null,
        SitesToday today = null,
        TimeZoneInfo zone = null)
    {
        // When the caller carries an extension id but IsCalneTo is false, the message is never
        // parsed and the step only asks the host to exit.
        if (Caller.ExtensionId is not null && !Caller.IsCalneTo)
        {
            return new Step { Exit = true };
        }

        var message = IncomingMessage.Parse(json);
        // An unparsable message or a version below 1 gives an empty step and leaves Beat
        // untouched, since Beat is only assigned at the end.
        if (message is null || message.V < 1)
        {
            return new Step();
        }

        var step = new Step();
        // The first accepted message creates the record. BrowserName prefers the caller's own
        // browser over what the message claims.
        var record = Beat ?? new Beat
        {
            Browser = BrowserName(message.Browser),
            At = now,
            Profile = DefaultProfile,
        };
        // Only a hello may change the browser and profile. Beats and other messages keep the ones
        // set earlier.
        if (message.Type == IncomingKind.Hello)
        {
            record = record with
            {
                Browser = BrowserName(message.Browser),
                Profile = ProfileToken(message.Profile),
            };
        }

        // Every accepted message refreshes At and reopens a closed record. Fields the message
        // leaves null keep their earlier values. A version longer than 24 characters is cut to its
        // first 24, so a 30-character version keeps 24.
        record = record with
        {
            At = now,
            ClosedAt = null,
            ExtensionVersion = message.Version is { Length: > 24 } v ? v[..24] : message.Version ?? record.ExtensionVersion,
            IncognitoAllowed = message.IncognitoAllowed ?? record.IncognitoAllowed,
            SiteAccess = message.SiteAccess ?? record.SiteAccess,
            RulesVersion = message.RulesVersion ?? record.RulesVersion,
            State = StateWord(message.State) ?? record.State,
        };
        var profile = record.Profile ?? DefaultProfile;
        switch (message.Type)
        {
            case IncomingKind.Hello:
            case IncomingKind.Beat:
                // The welcome goes out once per session, ahead of any pushes in the same step,
                // carrying the group and the current policy version if there is a policy.
                if (!Greeted)
                {
                    Greeted = true;
                    step.Replies.Add(NativeMessage.Welcome(group, policy?.Version));
                }

                // A hello forces every push even when nothing changed, so each handshake resends
                // the full state. A beat sends only what differs from the last push.
                var forced = message.Type == IncomingKind.Hello;
                step.Replies.AddRange(Pushes(policy, now, forced));
                step.Replies.AddRange(DoorPush(door, record.Browser, forced));
                step.Replies.AddRange(TodayPush(today, forced));
                break;
            case IncomingKind.Adopt:
            case IncomingKind.Add:
            case IncomingKind.Open:
                // HostRequest.Make may return null. The adopted reply is queued only when a
                // request was produced.
                step.Request = HostRequest.Make(message, record.Browser, profile, now);
                if (message.Type == IncomingKind.Adopt && step.Request is not null)
                {
                    step.AfterKept.Add(NativeMessage.Adopted());
                }

                break;
            case IncomingKind.Usage:
                // Usage accounting is left to SiteUsage.Make, with the machine's local zone used
                // when no zone is given.
                step.Usage = SiteUsage.Make(
                    message.Day,
                    message.Host,
                    message.Seconds,
                    record.Browser,
                    profile,
                    policy,
                    now,
                    zone ?? TimeZoneInfo.Local);
                break;
            case IncomingKind.Blocked:
                // A block is counted only when its kind passes ReasonWord and appears in
                // AdultKinds. Any other kind leaves the count and last-blocked fields as they
                // were.
                if (message.Kind is { } kindWord
                    && ReasonWord(kindWord) is { } kind
                    && NativeMessage.AdultKinds.Contains(kind))
                {
                    record = record with
                    {
                        BlockedSinceLaunch = record.BlockedSinceLaunch + 1,
                        LastBlocked = kind,
                        LastBlockedAt = now,
                    };
                }

                break;
            case IncomingKind.Bye:
                // Bye still reaches the end of the method, so the refreshed record is saved before
                // the exit.
                step.Exit = true;
                break;
        }

        // The record is stored here, after every case, so a block count and the refreshed fields
        // land together.
        Beat = record;
        step.Record = record;
        return step;
    }

    /// <summary>The pushes a policy change earns: only once this session has been greeted,
    /// never before.</summary>
    public List<byte[]> PolicyChanged(PolicyDocument policy, DateTimeOffset now)
        => Greeted ? Pushes(policy, now, false) : [];

    /// <summary>
    /// A door push needs a Beat because the browser named in it decides whether a door applies at
    /// all.
    /// </summary>
    public List<byte[]> DoorChanged(bool? door)
        => Greeted && Beat is { } beat ? DoorPush(door, beat.Browser, false) : [];

    public List<byte[]> TodayChanged(SitesToday today)
        => Greeted ? TodayPush(today, false) : [];

    /// <summary>Marks the beat closed at the given moment.</summary>
    public Beat Closed(DateTimeOffset now)
        => Beat is null ? null : Beat = Beat with { ClosedAt = now };

    private List<byte[]> TodayPush(SitesToday today, bool force)
    {
        // Same returns false for a null argument, so the first non-null list is always sent. A
        // null today sends nothing and keeps the remembered list.
        if (today is null || (!force && today.Same(_sentToday)))
        {
            return [];
        }

        _sentToday = today;
        return [NativeMessage.Today(today)];
    }

    private List<byte[]> DoorPush(bool? door, string browser, bool force)
    {
        // A null door, or a browser that LockedBrowsers.FromWire does not recognize, sends nothing
        // and keeps the last value sent.
        if (door is not { } open || LockedBrowsers.FromWire(browser) is null)
        {
            return [];
        }

        if (!force && _sentDoor == open)
        {
            return [];
        }

        _sentDoor = open;
        return [NativeMessage.Door(open)];
    }

    /// <summary>The policy and uninstall-lock pushes this session has not sent yet, or all of
    /// them when forced.</summary>
    private List<byte[]> Pushes(PolicyDocument policy, DateTimeOffset now, bool force)
    {
        if (policy is null)
        {
            return [];
        }

        var pushes = new List<byte[]>();
        // Policies are compared only by Version. A changed document with an unchanged version is
        // not resent unless forced.
        if (force || _sentPolicyVersion != policy.Version)
        {
            _sentPolicyVersion = policy.Version;
            pushes.Add(NativeMessage.Policy(policy));
        }

        // An UninstallUntil at or before now counts as no lock. For example, one that ended an
        // hour ago gives a null window. That differs from a stored future window, so one null lock
        // push goes out.
        var window = policy.Locks.UninstallUntil is { } until && until > now
            ? until.ToUnixTimeMilliseconds()
            : (long?)null;
        if (force || !_lockSent || _sentLock != window)
        {
            _lockSent = true;
            _sentLock = window;
            pushes.Add(NativeMessage.Lock(window));
        }

        return pushes;
    }

    /// <summary>
    /// The caller's known browser wins. Otherwise the name the message gives is lowercased and
    /// looked up. A null or unknown name becomes "other".
    /// </summary>
    private string BrowserName(string said)
        => Caller.Browser is { } known
            ? LockedBrowsers.Wire(known)
            : LockedBrowsers.FromWire(said?.ToLowerInvariant()) is { } named
                ? LockedBrowsers.Wire(named)
                : "other";

    /// <summary>The profile one handshake names: 1 to 40 lowercase letters, digits or hyphens;
    /// anything else folds into the default.</summary>
    public static string ProfileToken(string raw)
        => raw is { Length: >= 1 and <= 40 }
            && raw.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
                ? raw
                : DefaultProfile;

    /// <summary>The three wire words for the control's three states; anything else
    /// folds into "no state word".</summary>
    public static string StateWord(string raw)
        => raw is "on" or "off" or "paused" ? raw : null;

    /// <summary>The only block kinds the band records: ASCII lowercase with underscores and
    /// at most 30 characters.</summary>
    public static string ReasonWord(string raw)
        => raw is { Length: >= 1 and <= 30 }
            && raw.All(c => c is >= 'a' and <= 'z' or '_')
                ? raw
                : null;

    /// <summary>The outcome of one native message: the merged record, the replies it earned,
    /// whether the host should exit, and any request or usage it produced.</summary>
    public sealed class Step
    {
        public Beat Record { get; set; }

        /// <summary>
        /// Replies go out in the order they were added: welcome, then policy, lock, door and today
        /// pushes.
        /// </summary>
        public List<byte[]> Replies { get; } = [];

        /// <summary>
        /// Set for a bye message, or when the caller fails the IsCalneTo check.
        /// </summary>
        public bool Exit { get; set; }

        public HostRequest Request { get; set; }

        /// <summary>What the page reported using, accounted to its profile.</summary>
        public SiteUsage Usage { get; set; }

        /// <summary>Messages to send only after this step's request and policy write have both
        /// landed.</summary>
        public List<byte[]> AfterKept { get; } = [];
    }
}

/// <summary>The known Firefox proxy and VPN add-on ids.</summary>
public static class KnownProxyExtensions
{
    /// <summary>
    /// Ids are plain strings to compare exactly. The list is built once and shared by every reader
    /// through a read-only interface.
    /// </summary>
    public static IReadOnlyList<string> Firefox { get; } =
    [
        "browsec@browsec.com", "nordvpnproxy@nordvpn.com", "foxyproxy@dev-one.example",
        "1vpn@example.com", "{94ed9bbf-a1e2-4e58-81ae-cd16dad818d8}", "vpn@proton.ch",
        "{732216ec-0dab-43bb-ac85-4b5e1977599d}", "sandvpn_@sandvpn.com", "vpn@mozilla.com",
        "@hoxx-vpn", "@windscribeff", "{1935b298-ac62-11ec-b909-0242ac120002}", "@setupvpncom",
        "firefox-addon@expressvpn.com", "{4bf7c817-a8ab-4d98-b84d-65f79f05415d}",
        "{585280b0-ee78-428a-92c5-3fb3c0b85460}", "firefox-webext@zenmate.com",
        "{98e5888b-e5f3-4321-a647-28bc617deda2}", "browser@tunnelbear.com",
        "addonuser1@gmail.com", "{3e4d2037-d300-4e95-859d-3cba866f46d3}",
        "{290ce447-2abb-4d96-8384-7256dd4a1c43}", "client@anonymox.net", "adguard-vpn@adguard.com",
        "vpnfirefox@softnour.com", "vpn@hide-my-ip.org", "switchyomega@feliscatus.addons.mozilla.org",
        "{1935b298-ac62-11ec-b909-0242ac120003}", "{5d0d1f87-5991-42d3-98c3-54878ead1ed1}",
        "enquiry@purevpn.com", "{0c3ab5c8-57ac-4ad8-9dd1-ee331517884d}",
        "{7079d3c5-b1a0-4964-8a7a-add0d2af8f52}", "{a871656a-91f6-402c-912b-6291197b9c49}",
        "admin@myprivacytools.com", "smartproxy@salarcode.com", "contaner-proxy@dev-four.example",
        "{3ef131fa-0e45-4242-b183-21b11300d951}", "firefox@blancvpn.com", "dev-two@host-two.example",
        "foxyproxy-basic@dev-one.example", "support@xsecvpn.com", "stealthyextension@gmail.com",
        "{06d09a41-7ecd-429e-a6fa-87b0d1b2d5cc}", "{6b1d4418-eff5-4ede-ae7c-950ab7476049}",
        "@vpn-unlimited-secure-proxy", "{802a5f9b-f6a9-4b02-9700-b30390c3279b}",
        "{e4a12b8a-ab12-449a-b70e-4f54ccaf235e}", "app@svobodych.com",
        "{d5f82d78-ad03-4e54-8c50-b1b18cd6bf1c}", "mobile@privadovpn.com", "admin@fastestvpn.com",
        "{a407f3e6-2e46-4cbe-8255-f5aed8678b8f}", "jid1-XgC5trUcILmXBw@jetpack", "free@vorphine.uk",
        "@VPNetworksLLC", "tuxler-ff@tuxler.com", "{20d87fd0-9e40-482f-8081-ce6802d639a8}",
        "puhlyash-vps-proxy@puhvps.com", "{8ccce4f1-aa06-4551-a7ed-28d1fc2dd681}",
        "bestproxyswitcher@bestproxyswitcher.com", "{2a1f4c95-40dc-4fcd-bd1f-d7ebb003ef42}",
        "@ahoy", "dev-three@host-three.example", "proxyma@proxyma.space", "apps@ivacy.com",
        "switchyomega@vproxy.dev", "{34a4a417-ce67-4c28-930c-46cf8ca9b626}",
        "{b07bbeb5-4333-42f1-a66a-b4028fa70071}", "extension@stealthsurf.app",
        "{21803f21-2e5e-48a6-94f1-667da5724593}", "{22a34c86-59e3-4313-aac3-e3c65a9b1e7d}",
        "{d3300f05-ef12-4598-a6a4-2432b935ef59}", "{f2d40686-c6df-4d47-82a5-21eddd8ba3f0}",
        "{70047043-6213-463d-89a6-07512fdf8538}", "fastvpn@fastz.vip", "contact@loxch.com",
        "{31dea008-38a8-44c5-8404-d1b110f47ab5}", "{5e5279f0-419b-4b47-85d6-2f2ea8263b87}",
        "zavesa@zavesa.info", "boycat@extension.io", "incproxy@example.com", "zmega-vpn@zmega.app",
    ];
}
