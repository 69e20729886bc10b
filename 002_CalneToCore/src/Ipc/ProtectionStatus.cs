using CalneTo.Core.Agent;
using CalneTo.Core.Extension;
using CalneTo.Core.Protect;

namespace CalneTo.Core.Ipc;

/// <summary>
/// The ONE structured protection verdict (STATUS CONTRACT): every surface — tray/UI, CLI
/// exit code, TestProtocol — derives ACTIVE / DEGRADED / INACTIVE from only this shape.
/// It carries real facts only, never a scalar "one switch for all" abstraction.
/// </summary>
/// <param name="ResolverListening">The local CalneTo resolver is bound and answering.</param>
/// <param name="Routing">
/// "direct" (verified — DNS reaches our resolver), "mismatch" (verified — something else
/// owns the DNS path), or "unverified" (cannot determine). A clean report always reads
/// "direct"; the two non-direct values each carry their own recovery hint.
/// </param>
/// <param name="RoutingVerifiedAt">When <paramref name="Routing"/> was last actually
/// probed — never shown as recency when unverified.</param>
/// <param name="FirewallFilters">Live filters in our OWN WFP sublayer (counted, not per-filter enumerated).</param>
/// <param name="RulesVersion">Version of the rules blob actually Loaded, 0 when none.</param>
/// <param name="Blocked">Session queries blocked — leads with adult and compound-impossible, honestly labelled.</param>
/// <param name="FamilyUnavailable">Family-Block fail-closed count.</param>
/// <param name="NoUpstream">Resolver-failure SafeDNS fail-closed count — a degradation to surface.</param>
/// <param name="WatchRunning">The rules watcher is alive.</param>
/// <param name="PolicyVersion">Admin-policy file version.</param>
/// <param name="AdultBlocker">An adult-capable blocker is coexisting (an advisory — not a CoBlock).</param>
/// <param name="LockHolds">With the Family Lock on, the whole stack verified live; not meaningful when off.</param>
/// <param name="LockFilters">Live filters of the persistent machine-wide lock layer, null when unreadable or not queried.</param>
/// <param name="TimeTrusted">Every live time source has looked back within the trust window — a watchdog-down universe cannot read as HONEST.</param>
/// <param name="FamilyDown">SafeDNS is going down (ISP AUP maintenance) and is absent from every protected configuration — neither failure nor discretion.</param>
/// <param name="Agent">The agent's own bounded live observation — what its workers detect, how fresh, how well trained — feeding <c>JudgementQuality</c>.</param>
/// <param name="Browsers">Per-browser DoH/ECH cut status — real facts, not the stored wish.</param>
/// <param name="Browsing">Child browsing — the managed browsers' seized-channel state against this session's arm state.</param>
/// <param name="CheckedAt">When the verdict was computed.</param>
public sealed record ProtectionStatus(
    [property: System.Text.Json.Serialization.JsonPropertyName("resolverListening")]
    bool ResolverListening,
    [property: System.Text.Json.Serialization.JsonPropertyName("routing")]
    string Routing,
    [property: System.Text.Json.Serialization.JsonPropertyName("routingVerifiedAt")]
    DateTimeOffset? RoutingVerifiedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("firewallFilters")]
    int FirewallFilters,
    [property: System.Text.Json.Serialization.JsonPropertyName("rulesVersion")]
    ulong RulesVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("rulesCheck")]
    string RulesCheck,
    [property: System.Text.Json.Serialization.JsonPropertyName("blocked")]
    long Blocked,
    [property: System.Text.Json.Serialization.JsonPropertyName("familyUnavailable")]
    long FamilyUnavailable,
    [property: System.Text.Json.Serialization.JsonPropertyName("noUpstream")]
    long NoUpstream,
    [property: System.Text.Json.Serialization.JsonPropertyName("watchRunning")]
    bool WatchRunning,
    [property: System.Text.Json.Serialization.JsonPropertyName("policyVersion")]
    long PolicyVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("adultBlocker")]
    bool AdultBlocker,
    [property: System.Text.Json.Serialization.JsonPropertyName("lockHolds")]
    bool LockHolds,
    [property: System.Text.Json.Serialization.JsonPropertyName("timeTrusted")]
    bool TimeTrusted,
    [property: System.Text.Json.Serialization.JsonPropertyName("timeCheck")]
    string TimeCheck,
    [property: System.Text.Json.Serialization.JsonPropertyName("familyDown")]
    bool FamilyDown = false,
    [property: System.Text.Json.Serialization.JsonPropertyName("agent")]
    AgentStatus Agent = null!,
    [property: System.Text.Json.Serialization.JsonPropertyName("browsers")]
    BrowsersStatus Browsers = null!,
    [property: System.Text.Json.Serialization.JsonPropertyName("browsing")]
    BrowsingStatus Browsing = null!,
    [property: System.Text.Json.Serialization.JsonPropertyName("lockFilters")]
    int? LockFilters = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("checkedAt")]
    DateTimeOffset? CheckedAt = null);
