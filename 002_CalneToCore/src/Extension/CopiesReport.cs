using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>
/// Body of the browsers' <c>POST /extension/copies</c> report about one moderated site family: which of its known
/// copies exist in that browser profile and how far along each is. Every field but
/// <see cref="OwnerEligible"/> defaults, so omitting one reads as "not present".
/// </summary>
public sealed record CopiesReport(string Domain, IReadOnlyList<string>? Copies, string? Kind, string? ProfileRoot, bool OwnerEligible = false);
