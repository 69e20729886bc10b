using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>A batch of applied request ids returned by a host.</summary>
public sealed record AppliedRequests(IReadOnlyList<string> Ids);
