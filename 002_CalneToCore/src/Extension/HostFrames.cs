/*
 * Turns extension messages into validated HostRequest values and browser usage reports into
 * SiteUsage values, returning null whenever a check fails. Site and keyword lists share one filter
 * that normalizes them, drops duplicates and caps the count. Open requests carry only a page from
 * a fixed set, which LaunchArgument and PageFromArguments convert to and from a command-line
 * argument. Usage reports are kept only for hosts that the policy gives a Limit rule.
 */
using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Extension;

public sealed record HostRequest(
    [property: JsonPropertyName("kind")] HostRequestKind Kind,
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("profile")] string Profile,
    [property: JsonPropertyName("sites")] IReadOnlyList<string> Sites,
    [property: JsonPropertyName("keywords")] IReadOnlyList<string> Keywords,
    [property: JsonPropertyName("page")] string? Page,
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("id")] string? Id = null)
{
    public const int MaxSites = 1000;
    public const int MaxKeywords = 200;

    public static HostRequest? Make(IncomingMessage message, string browser, string profile,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Each kind yields a request only after its own checks, and an unknown kind yields null;
        // the request is stamped with the supplied now.
        switch (message.Type)
        {
            case IncomingKind.Adopt:
                // Missing lists count as empty, and an Adopt request survives if any site or
                // keyword passes, so one bad list does not discard the other.
                var sites = Clean(message.Sites ?? [], Site, MaxSites);
                var keywords = Clean(message.Keywords ?? [], Keyword, MaxKeywords);
                return sites.Count == 0 && keywords.Count == 0
                    ? null
                    : new HostRequest(HostRequestKind.Adopt, browser, profile,
                        sites, keywords, null, now);
            case IncomingKind.Add:
                if (message.Site is not { } site || Site(site) is not { } host) return null;
                return new HostRequest(HostRequestKind.Add, browser, profile,
                    [host], [], null, now);
            case IncomingKind.Open:
                // A missing or unknown page falls back to "browsers" instead of rejecting the
                // request.
                var page = message.Page is { } raw && Pages.Contains(raw) ? raw : "browsers";
                return new HostRequest(HostRequestKind.Open, browser, profile, [], [], page, now);
            default:
                return null;
        }
    }

    public static IReadOnlySet<string> Pages { get; } = new HashSet<string>(StringComparer.Ordinal)
    { "browsers", "sites", "sos", "home", "schedules", "newapps" };

    public static readonly TimeSpan OpenFreshFor = TimeSpan.FromSeconds(30);

    public static string? Site(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var text = raw.Trim().ToLowerInvariant();
        if (text.IndexOf("://", StringComparison.Ordinal) is >= 0 and var scheme)
            text = text[(scheme + 3)..];
        if (text.IndexOfAny(['/', '?', '#', ':']) is >= 0 and var cut) text = text[..cut];
        text = text.TrimEnd('.');
        // A bare name without a dot, such as "localhost", is rejected.
        if (text.Length is < 1 or > 253 || !text.Contains('.', StringComparison.Ordinal))
            return null;
        if (!text.All(static c => c is >= 'a' and <= 'z' || c is >= '0' and <= '9'
                or '-' or '.')) return null;
        return text.StartsWith('.') || text.Contains("..", StringComparison.Ordinal) ? null : text;
    }

    public static string? Keyword(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var text = raw.Trim().ToLowerInvariant();
        // Inner spaces and punctuation are kept; only the trimmed length of 2 to 60 and the
        // absence of line-break characters are enforced.
        return text.Length is < 2 or > 60 || text.Any(OutOfKeywordAlphabet) ? null : text;
    }

    static bool OutOfKeywordAlphabet(char c) => c is '\n' or '\v' or '\f' or '\r'
        or '\u0085' or '\u2028' or '\u2029';

    static List<string> Clean(IReadOnlyList<string> items,
        Func<string, string?> make, int max)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var clean = new List<string>();
        // At most twice the cap is read, which bounds the work on a huge list; with max 1000,
        // entries from the 2001st onward are never examined.
        foreach (var item in items.Take(max * 2))
            if (make(item) is { } value && seen.Add(value))
            {
                clean.Add(value);
                if (clean.Count == max) break;
            }
        return clean;
    }

    /// An "open the app" request is a moment old — a relaunch from twenty minutes ago is not it.
    public bool IsFresh(DateTimeOffset now)
    {
        if (Kind != HostRequestKind.Open) return true;
        var age = now - At;
        // Allows a stamp up to 60 seconds in the future, to tolerate clock skew, but no more than
        // 30 seconds in the past.
        return age >= -TimeSpan.FromSeconds(60) && age <= OpenFreshFor;
    }

    /// The single argument that can cross to the app — a small enumeration, nothing more.
    public static string LaunchArgument(string page)
        => page is "sos" ? "--sos"
         : Pages.Contains(page) ? "--open=" + page
         : "--open=browsers";

    /// The page named on the command line, or none if the line carries no such request.
    public static string? PageFromArguments(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        foreach (var argument in arguments)
            if (argument.StartsWith("--open=", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first argument with the prefix counts, matched case-insensitively; if
                // its page is unknown, the result is null even when a later argument names a valid
                // page.
                var page = argument["--open=".Length..].ToLowerInvariant();
                return Pages.Contains(page) ? page : null;
            }
        return null;
    }
}

public sealed record SiteUsage(
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("profile")] string Profile,
    [property: JsonPropertyName("day")] string Day,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("seconds")] int Seconds,
    [property: JsonPropertyName("at")] DateTimeOffset At)
{
    public const int MaxSeconds = 120;

    /// Builds and validates one browser report at the trust boundary.
    public static SiteUsage? Make(string? day, string? host, long? seconds,
        string browser, string profile, PolicyDocument? policy,
        DateTimeOffset now, TimeZoneInfo zone)
    {
        // Seconds must be 1 to 120, and the day must pass LocalDay.IsTodayOrYesterday for the
        // given zone.
        if (policy is null || host is not { Length: <= 253 } raw
            || LimitSite(raw, policy) is not { } canonical
            || seconds is not (> 0 and <= MaxSeconds) || day is null
            || !LocalDay.IsTodayOrYesterday(day, now, zone))
            return null;
        // The stored host is the rule's own host rather than the reported text, and the cast
        // cannot overflow because seconds is at most 120.
        return new SiteUsage(browser, profile, day, canonical, (int)seconds.Value, now);
    }

    /// Reports are accepted only for an existing Limit rule.
    public static string? LimitSite(string raw, PolicyDocument policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // The result is the host of the rule that SiteRuleFor returns, or null when it returns no
        // rule or the rule is not a Limit.
        return SiteRule.HostOf(raw) is { } host
            && policy.SiteRuleFor(host) is { Kind: RuleKind.Limit } rule
            ? rule.Host : null;
    }

    public static string LedgerKey(string host) => "site:" + host;

    /// <summary>
    /// For example, "example.com" and "firefox" give "site:example.com|firefox", while the
    /// one-argument overload gives "site:example.com".
    /// </summary>
    public static string LedgerKey(string host, string browser)
        => "site:" + host + "|" + browser;
}
