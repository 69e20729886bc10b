/*
 * Holds two small settings records, the key on the console Mac and the browser restrictions; both
 * copy through an empty `with` expression and compare by their members.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// The console Mac's character. `Kind` names who holds the key; it defaults to `mac_admin`.
public sealed partial record MacKey : IEquatable<MacKey>
{
    private KeyHolder? holder;
    private string kind = "mac_admin";
    private DateTimeOffset? sealedAt;
    private string? account;

    [JsonPropertyName("holder")] public KeyHolder? Holder { get => holder; set => holder = value; }
    /// <summary>
    /// A null kind, as from a JSON null, falls back to `mac_admin`, the same as a key that never
    /// set one.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get => kind; [param: global::System.Diagnostics.CodeAnalysis.AllowNull] set => kind = value ?? "mac_admin"; }
    [JsonPropertyName("sealedAt")] public DateTimeOffset? SealedAt { get => sealedAt; set => sealedAt = value; }
    [JsonPropertyName("account")] public string? Account { get => account; set => account = value; }

    public MacKey Copy() => this with { };
}

/// Which browser restrictions the policy asks for.
public sealed record Browsers : IEquatable<Browsers>
{
    [JsonPropertyName("lockIn")] public bool LockIn { get; set; }
    [JsonPropertyName("requireCalneTo")] public bool RequireCalneTo { get; set; }

    public Browsers Copy() => this with { };
}
