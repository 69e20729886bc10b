/*
 * Holds a whole policy as one JSON object in which each section is replaced by a default when the
 * wire sends null, so no section property is ever null. Version and UpdatedAt stay out of JSON as
 * plain properties and travel through nullable wire mirrors instead. Copy builds a fresh document
 * with copied sections and new lists, ForClients trims the lock opener on such a copy, and Equals
 * compares every field, versions included.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// The whole parent's intent. A client that mutates its copy and publishes is publishing a
/// fiction, so derive copies with `Copy()` and hand one off.
public sealed class PolicyDocument : IEquatable<PolicyDocument>
{
    public const string CurrentSchema = "policy/v1";

    /// The site rule for a host as the parent wrote it (`www.x.com`), however it arrived:
    /// hand-edited, from the daemon, or by paste. Keys are normalized when rules are
    /// decoded, so the lookup is a single comparison rather than a scan-and-normalize.
    public SiteRule? SiteRuleFor(string host)
    {
        string key = SiteRule.HostOf(host) ?? host.ToLowerInvariant();
        return Sites.FirstOrDefault(rule => rule.Host == key);
    }

    /// Every thing the parent has put on a schedule. A push from any client replaces the
    /// whole document, so this is how a client counts what it would otherwise drop.
    [JsonIgnore]
    public int ScheduleCount => Apps.Count + Sites.Count;

    /// <summary>
    /// Kept out of JSON directly; VersionOnWire carries it, so a missing or null version reads as
    /// zero.
    /// </summary>
    [JsonIgnore] public long Version { get; set; }
    /// <summary>
    /// MinValue marks a document that never carried an updatedAt; a null on the wire also lands
    /// here.
    /// </summary>
    [JsonIgnore] public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.MinValue;

    /// <summary>
    /// A null schema, or one the wire never sent, reads as CurrentSchema.
    /// </summary>
    [JsonPropertyName("schema")]
    public string Schema { get => schema; [param: AllowNull] set => schema = value ?? CurrentSchema; }
    private string schema = CurrentSchema;

    /// <summary>
    /// JsonInclude together with the hidden attribute keeps this mirror serialized while steering
    /// code toward Version; the getter always yields a value, so the wire always carries a number.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("version")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public long? VersionOnWire { get => Version; set => Version = value ?? 0; }

    /// Optimistic-concurrency guard. `"bootstrap"` creates a policy that does not exist
    /// and fails once it does; `"replace"` publishes against a known version.
    [JsonPropertyName("op")] public string? Op { get; set; }

    [JsonInclude]
    [JsonPropertyName("updatedAt")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public DateTimeOffset? UpdatedAtOnWire { get => UpdatedAt; set => UpdatedAt = value ?? DateTimeOffset.MinValue; }

    /// <summary>
    /// Each section below follows one pattern: setting null, as a JSON null does, installs a new
    /// default instance, so callers never need a null check.
    /// </summary>
    [JsonPropertyName("blocker")]
    public Blocker Blocker { get => blocker; [param: AllowNull] set => blocker = value ?? new(); }
    private Blocker blocker = new();

    [JsonPropertyName("lists")]
    public Lists Lists { get => lists; [param: AllowNull] set => lists = value ?? new(); }
    private Lists lists = new();

    [JsonPropertyName("apps")]
    public List<AppRule> Apps { get => apps; [param: AllowNull] set => apps = value ?? new(); }
    private List<AppRule> apps = new();

    [JsonPropertyName("workarounds")]
    public Workarounds Workarounds { get => workarounds; [param: AllowNull] set => workarounds = value ?? new(); }
    private Workarounds workarounds = new();

    [JsonPropertyName("sleep")]
    public Sleep Sleep { get => sleep; [param: AllowNull] set => sleep = value ?? new(); }
    private Sleep sleep = new();

    [JsonPropertyName("morning")]
    public Morning Morning { get => morning; [param: AllowNull] set => morning = value ?? new(); }
    private Morning morning = new();

    [JsonPropertyName("sosUntil")] public DateTimeOffset? SosUntil { get; set; }

    /// Independent of every other key, like `aiShield` below, and for the same reason:
    /// it has to be on before the first tick has fired.
    [JsonPropertyName("autoPanic")]
    public AutoPanic AutoPanic { get => autoPanic; [param: AllowNull] set => autoPanic = value ?? new(); }
    private AutoPanic autoPanic = new();

    /// A key of its own, like `knownApps`, rather than a mode the three AI lists share: the
    /// block decision promises that reading the policy already answers it, and a setting that
    /// changes which list is the answer breaks that before it's even consulted.
    [JsonPropertyName("aiShield")]
    public AIShield AIShield { get => aiShield; [param: AllowNull] set => aiShield = value ?? new(); }
    private AIShield aiShield = new();

    /// Gates only.
    [JsonPropertyName("locks")]
    public Locks Locks { get => locks; [param: AllowNull] set => locks = value ?? new(); }
    private Locks locks = new();

    [JsonPropertyName("key")]
    public MacKey Key { get => key; [param: AllowNull] set => key = value ?? new(); }
    private MacKey key = new();

    [JsonPropertyName("browsers")]
    public Browsers Browsers { get => browsers; [param: AllowNull] set => browsers = value ?? new(); }
    private Browsers browsers = new();

    [JsonPropertyName("knownApps")]
    public List<string> KnownApps { get => knownApps; [param: AllowNull] set => knownApps = value ?? new(); }
    private List<string> knownApps = new();

    [JsonPropertyName("video")]
    public Video Video { get => video; [param: AllowNull] set => video = value ?? new(); }
    private Video video = new();

    [JsonPropertyName("youtube")]
    public YouTube YouTube { get => youTube; [param: AllowNull] set => youTube = value ?? new(); }
    private YouTube youTube = new();

    [JsonPropertyName("sites")]
    public List<SiteRule> Sites { get => sites; [param: AllowNull] set => sites = value ?? new(); }
    private List<SiteRule> sites = new();

    public PolicyDocument Copy()
    {
        // Version and UpdatedAt are set directly rather than through their wire mirrors. Apps,
        // KnownApps and Sites get new lists that hold the same elements, so adding or removing
        // entries on the copy leaves this document's lists alone.
        return new PolicyDocument
        {
            Schema = Schema,
            Version = Version,
            Op = Op,
            UpdatedAt = UpdatedAt,
            Blocker = Blocker.Copy(),
            Lists = Lists.Copy(),
            Apps = Apps.ToList(),
            Workarounds = Workarounds.Copy(),
            Sleep = Sleep.Copy(),
            Morning = Morning.Copy(),
            SosUntil = SosUntil,
            AutoPanic = AutoPanic.Copy(),
            AIShield = AIShield.Copy(),
            Locks = Locks.Copy(),
            Key = Key.Copy(),
            Browsers = Browsers.Copy(),
            KnownApps = KnownApps.ToList(),
            Video = Video.Copy(),
            YouTube = YouTube.Copy(),
            Sites = Sites.ToList(),
        };
    }

    /// The same intent with the lock opener reduced to what clients may see.
    public PolicyDocument ForClients()
    {
        // Works on a Copy and replaces the opener only when one is set; with no opener the result
        // equals a plain Copy.
        PolicyDocument copy = Copy();
        if (copy.Locks.Opener is { } opener) copy.Locks.Opener = opener.ForClients();
        return copy;
    }

    public bool Equals(PolicyDocument? other)
    {
        // Compares every section and both versioning fields, so two documents with the same rules
        // but a different Version or UpdatedAt are unequal; lists compare element by element, in
        // order.
        return other is not null
            && Schema == other.Schema
            && Version == other.Version
            && Op == other.Op
            && UpdatedAt == other.UpdatedAt
            && blocker == other.Blocker
            && lists.Equals(other.Lists)
            && apps.SequenceEqual(other.Apps)
            && workarounds == other.Workarounds
            && sleep.Equals(other.Sleep)
            && morning == other.Morning
            && SosUntil == other.SosUntil
            && autoPanic == other.AutoPanic
            && aiShield == other.AIShield
            && locks.Equals(other.Locks)
            && Key == other.Key
            && browsers == other.Browsers
            && knownApps.SequenceEqual(other.KnownApps)
            && video == other.Video
            && youTube.Equals(other.YouTube)
            && sites.SequenceEqual(other.Sites);
    }

    public override bool Equals(object? obj) => Equals(obj as PolicyDocument);

    /// <summary>
    /// Uses only Schema, Version and Op, which equal documents always share, so the hash agrees
    /// with Equals without walking every section.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Schema, Version, Op);
}
