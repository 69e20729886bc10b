using System.Collections.Generic;

namespace CalneTo.Core.Challenges;

/// <summary>What the results screen shows.</summary>
public sealed record ResultsModel(
    IReadOnlyList<ChallengeCard> Cards,
    int Held,
    int Made);

/// <summary>A tab position, with where it moves from and to.</summary>
public sealed record TabMoment(string Id, int From, int To);

/// <summary>What the screen needs to draw — every number already decided.</summary>
public sealed record ChallengesModel(
    bool              FirstTime,
    ChallengeCard     Month,
    IReadOnlyList<ChallengeCard> Yours,
    IReadOnlyList<ChallengeCard> NextUp,
    IReadOnlyList<ChallengeCard> Recent,
    int               Results,
    int?              StreakDay,
    ChallengeCard?    Result,
    TabMoment?        TabMoment);

/// <summary>Everything the page holds.</summary>
public sealed record PageFacts(
    long              Now,
    Challenge         Challenge,
    IReadOnlyList<Span> MyStreaks,
    bool              ProtectionOn,

    bool?             IsPublic       = null,
    string?           Note           = null,
    long?             CreatedAt      = null,
    string?           Code           = null,
    Cohort?           Cohort         = null,
    IReadOnlyList<Member>? Roster    = null,

    long?             FetchedAt      = null,
    bool              Offline        = false,

    NextUp?           Next           = null);

/// <summary>The next challenge offered.</summary>
/// 
/// <param name="Joined">Whether this challenge was already joined.</param>
public sealed record NextUp(Challenge Challenge, bool Joined);
