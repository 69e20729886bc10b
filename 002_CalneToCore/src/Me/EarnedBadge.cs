namespace CalneTo.Core.Me;

/// <summary>A badge the player has been awarded, with the date it was earned and, for
/// a finished challenge, which challenge (<see cref="ChallengeTitle"/>).</summary>
public sealed record EarnedBadge(
string Id, string Key, string Title, string Tier, string EarnedAt,
string? ChallengeTitle = null);
