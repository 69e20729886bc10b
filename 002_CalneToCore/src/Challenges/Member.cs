using System.Collections.Generic;

namespace CalneTo.Core.Challenges;

/// <summary>One member's entry in a challenge roster.</summary>
public sealed record Member(
    string Id,
    string Name,
    Face Face,
    int? Rank,
    int Best,
    MemberStatus Status,
    long JoinedAt,
    bool You = false,
    bool Creator = false,
    IReadOnlyList<Span> Streaks = null,
    long? LastHeard = null,
    int? BestHours = null
);
