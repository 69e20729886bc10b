using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

// Preview/Challenges — the challenge records.

namespace CalneTo.Core.Challenges;

// One challenge's detail: the challenge fields, its participants, creator, the user's status and live stats.
public sealed record ChallengeDetail(string? Id, string? Title, string? Description, string? StartTime,
  string? EndTime, int? MaxParticipants, bool IsCancelled, string? CancelledAt, string? CreatedAt,
  int? ParticipantCount, IReadOnlyList<ChallengeParticipant> Participants, string? CreatorName,
  string? CreatorPhoto, bool HasCreator, string? UserStatus, bool IsPublic, bool? Official,
  ChallengeLiveStats LiveStats, int? YourRank, string? InviteCode);

// One streaks leaderboard entry: `{ id, user_id, name, photo, days }`.
public sealed record StreakLeader(string Id, string UserId, string Name, string Photo, int Days);
