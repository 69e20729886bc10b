/*
 * Immutable records carry challenge data: a participant owns a read-only list of streak rows, and
 * live stats hold separate nullable counts.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Challenges;

/// <summary>
/// Times stay as raw strings; only the start time is required.
/// </summary>
public sealed record ChallengeStreakRow(
    string StartTime,
    string? UpdatedTime,
    string? EndTime,
    bool IsActive);

public sealed record ChallengeParticipant(
    string UserId,
    string? Name,
    string? JoinedAt,
    string? LeftAt,
    bool IsCreator,
    IReadOnlyList<ChallengeStreakRow> Streaks,
    int? Rank,
    int? LongestDays,
    int? LongestHours,
    string? GameStatus,
    string? ShownPhoto);

public sealed record ChallengeLiveStats(
    int? Surviving,
    int? Fallen,
    int? Inactive,
    int? Left);
