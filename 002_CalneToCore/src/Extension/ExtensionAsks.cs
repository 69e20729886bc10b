using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>
/// Body of the browsers' <c>POST /extension/watch</c>: which site domains to add to or remove from the watch set.
/// One signed ask per change carries both, so a domain being switched off isn't re-asked by its inverse.
/// </summary>
public sealed record WatchAsk(IReadOnlyList<string> Domains, IReadOnlyList<string> Off);

/// <summary>The browsers' <c>POST /extension/hosts</c> question; an empty <c>{}</c> carries neither field.</summary>
public sealed record HostRequestsAsk(bool Long = false, string? Since = null);

/// <summary>
/// The browsers' <c>POST /extension/beat</c> body: the extension is present. <see cref="Seconds"/> sizes the absence that
/// switches off collateral enforcement; <see cref="Version"/> rides along for diagnostics.
/// </summary>
public sealed record BeatAsk(int Seconds, string? Version);

/// <summary>
/// Body of the browsers' <c>POST /extension/view</c>: the site being looked at carries both fields; any other view names
/// neither and clears the previous reading.
/// </summary>
public sealed record ExtensionView(string? Domain = null, string? Keyword = null);

/// <summary>The browsers' <c>POST /extension/taken</c> (and <c>/evicted</c>) body: request ids, confirmation or refusal.</summary>
public sealed record TakenRequests(IReadOnlyList<string> Ids);
