namespace CalneTo.Core.Me;

/// <summary>A badge in the catalogue of badges on offer, with its tier, the days it
/// takes (for a streak badge) and where it sorts.</summary>
public sealed record Achievement(string Key, string Title, string Tier, int? Days, int SortOrder);
