/*
 * Describes one website rule: a normalized host, a rule kind, an optional limit and daily windows,
 * with a key and closed minutes derived from them. HostOf reduces a pasted URL or address to a
 * registrable domain, and the Host init accessor runs every value through it, so rules built by
 * the constructor and rules read from JSON agree. After deserialization a missing host is
 * rejected, and equality is by value over all four fields.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// A block or a schedule on one website.
///
/// Site rules and app rules share the same minutes, so a site rule is scheduled by the
/// same code as an app rule rather than by a second scheduler.
///
/// A schedule may block both (one parent rule wants both), so the minute, not the rule, is
/// the identity. Detail lives on the rule; `Key` is prefixed with `site:`, so it can't be
/// read back as a schedule name.
public sealed record SiteRule : IJsonOnDeserialized
{
    public SiteRule() { }

    [global::System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public SiteRule(string host, RuleKind kind, int? limitMinutes = null,
                    IReadOnlyList<DailyWindow>? windows = null)
    {
        Host = host;
        Kind = kind;
        LimitMinutes = limitMinutes;
        Windows = windows ?? Array.Empty<DailyWindow>();
    }

    private readonly string host = default!;
    private readonly RuleKind kind = default!;
    private readonly int? limitMinutes;
    private readonly IReadOnlyList<DailyWindow> windows = Array.Empty<DailyWindow>();

    /// A bare hostname, normalized on the way in, so every key built from it agrees.
    [JsonPropertyName("host")]
    public required string Host
    {
        get => host;
        // A null is stored as null so OnDeserialized can reject it; text that HostOf refuses is
        // kept, lower cased, rather than lost.
        init => host = value is null ? null! : HostOf(value) ?? value.ToLowerInvariant();
    }

    /// Second-level labels under which a country code delegates (co.uk, com.au).
    internal static readonly HashSet<string> RegistryLabels = new()
    {
        "co","com","net","org","gov","edu","ac","ne","or","go","gob","gouv",
        "mil","nic","ltd","plc","sch","nhs","police","res",
        "info","biz","nom","int","web","firm","gen","ind","idv","lg","ad","ed","gr",
    };

    /// "https://www.MIT.edu/x", "m.facebook.com:443", "user@host.example" → the bare host,
    /// or null when it isn't one. Never throws; the panel sends whatever the field holds.
    public static string? HostOf(string raw)
    {
        string value = raw.Trim().ToLowerInvariant();
        int scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) value = value[(scheme + 3)..];
        // Cutting at `:` drops a port, so `m.facebook.com:443` becomes `m.facebook.com`; the `@`
        // split below then removes any user part.
        int cut = value.IndexOfAny(new[] { '/', '?', '#', ':' });
        if (cut >= 0) value = value[..cut];
        int at = value.LastIndexOf('@');
        if (at >= 0) value = value[(at + 1)..];

        value = value.TrimEnd('.');               // host/. is the same host
        if (value.Length is < 1 or > 253 || value.StartsWith('.') || value.Contains(".."))
            return null;
        if (!value.All(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c is '-' or '.'))
            return null;

        string[] parts = value.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2
            || !parts.All(l => l.Length is >= 1 and <= 63 && !l.StartsWith('-') && !l.EndsWith('-'))
            || !parts[^1].Any(c => c is >= 'a' and <= 'z'))   // a numeric TLD is an IPv4 address
            return null;

        // A country code delegates under its SLD (co.uk, com.au), so a bare ccTLD rule
        // would name every .uk and .au site in the world.
        int keep = parts.Length >= 3 && parts[^1].Length == 2 && RegistryLabels.Contains(parts[^2]) ? 3 : 2;
        if (parts.Length == 2 && keep == 2 && parts[^1].Length == 2
            && RegistryLabels.Contains(parts[0]))
            return null;
        // `parts[^keep..]` takes the last labels, so `m.facebook.com` yields `facebook.com`.
        return string.Join('.', parts[^keep..]);
    }

    [JsonPropertyName("kind")]
    public required RuleKind Kind
    {
        get => kind;
        init => kind = value;
    }

    [JsonPropertyName("limitMinutes")]
    public int? LimitMinutes
    {
        get => limitMinutes;
        init => limitMinutes = value;
    }

    [JsonPropertyName("windows")]
    public IReadOnlyList<DailyWindow> Windows
    {
        get => windows;
        [param: global::System.Diagnostics.CodeAnalysis.AllowNull]
        init => windows = value ?? Array.Empty<DailyWindow>();
    }

    /// <summary>
    /// Exposed for callers that validate LimitMinutes; the init accessor stores whatever value it
    /// is given.
    /// </summary>
    public static (int Low, int High) LimitRange => (5, 720);

    void IJsonOnDeserialized.OnDeserialized()
    {
        // The required keyword only demands that the key be present; an explicit JSON null passes
        // that check and is caught here.
        if (Host is null) throw new System.Text.Json.JsonException("A site rule needs its host.");
    }

    [JsonIgnore]
    public string Key => "site:" + Host;

    [JsonIgnore]
    public HashSet<int> ClosedMinutes => AppRule.ClosedMinutesOf(Kind, Windows);

    /// <summary>
    /// Replaces the record's generated comparison; Windows is compared element by element in order,
    /// because comparing the list references would make separately built but identical rules
    /// unequal.
    /// </summary>
    public bool Equals(SiteRule? other)
    {
        return other is not null
            && Host == other.Host
            && Kind == other.Kind
            && LimitMinutes == other.LimitMinutes
            && Windows.SequenceEqual(other.Windows);
    }

    public override int GetHashCode() => HashCode.Combine(Host, Kind, LimitMinutes, Windows.Count);
}
