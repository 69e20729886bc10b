namespace CalneTo.Core.Challenges;

// Everything a challenge screen shows for one challenge, gathered into a single record.
public sealed record ChallengePageModel(
    Challenge Challenge,
    bool IsPublic,
    int Days,
    Stage? Stage,
    Run? Run,
    PageYou? You,
    Cohort? Cohort,
    ChallengeResult? Result,
    string? Note,
    long? CreatedAt,
    string? Code,
    int? SpotsLeft,
    bool Mine,
    bool CanLeave,
    bool CanInvite,
    IReadOnlyList<int> MonthStarts,
    bool Offline,
    long? FetchedAt,
    bool Outside,
    long Now,
    int? StreakDay,
    int? BestHours,
    bool Solo,
    IReadOnlyList<Member> Members,
    NextUp? Next,
    int? People
);
