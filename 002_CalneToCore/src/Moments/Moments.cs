/*
 * Immutable records for finished challenges, earned badges and streak outcomes; challenges and
 * badges expose prefixed string keys.
 */
namespace CalneTo.Core.Moments;

public sealed record ChallengeFinish(string Id, string Title, bool Held, int Days, int Best, long StartMs, long EndMs, bool Official)
{
    public string Key => KeyOf(Id);

    /// <summary>
    /// Builds the key from an id alone, so "42" gives "challenge:42", the same as Key.
    /// </summary>
    public static string KeyOf(string id) => "challenge:" + id;
}

public sealed record BadgeMoment(long ServerId, string UserAchievementId, string AchievementKey,
    string Tier, string Title, long EarnedAt, string? ChallengeId, string? ChallengeTitle, long ExpiresAt)
{
    /// <summary>
    /// Keyed by UserAchievementId, not ServerId or AchievementKey.
    /// </summary>
    public string Key => "badge:" + UserAchievementId;
}

public abstract record ReturnStreak
{
    public sealed record None : ReturnStreak;

    public sealed record Grew(int From, int To) : ReturnStreak;

    public sealed record Fresh(int Day) : ReturnStreak;
}
