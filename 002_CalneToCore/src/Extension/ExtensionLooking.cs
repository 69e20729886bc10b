using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>Body of the browsers' <c>POST /extension/looking</c>: the newest top-level host, with any pending search text.</summary>
public sealed record ExtensionLooking(string? Domain, SearchTerm? Search);

/// <summary>An address-bar search as the extension captured it: SafeSearch classification serves such searches.</summary>
public sealed record SearchTerm(string Query, DateTimeOffset At);
