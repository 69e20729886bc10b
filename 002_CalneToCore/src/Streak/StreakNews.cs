/*
 * Turns a change from another device into news stamped with when it was learned, and tells whether
 * that news is still within its week of showing.
 */
namespace CalneTo.Core.Streak;

/// <summary>
/// One streak change that reached this device from another one, with the
/// moment it was learned.
/// </summary>
public sealed record StreakNews(StreakNewsKind Kind, StreakAcross.Device Device,
    long? AtMs, long LearnedMs)
{
    /// <summary>
    /// How long the news stays shown after it was learned: a week.
    /// </summary>
    public const long KeptMs = 7L * 24 * 60 * 60 * 1000;

    /// <summary>
    /// Any Told value other than Reset, Off or Changed becomes Already.
    /// </summary>
    public static StreakNews From(StreakAcross.Change change, long learnedMs) => new(
        change.Told switch
        {
            StreakAcross.Told.Reset => StreakNewsKind.Reset,
            StreakAcross.Told.Off => StreakNewsKind.Off,
            StreakAcross.Told.Changed => StreakNewsKind.Changed,
            _ => StreakNewsKind.Already,
        },
        change.Device, change.At, learnedMs);

    public bool Fresh(long nowMs)
    {
        long age = nowMs - LearnedMs;
        // Both ends count: an age of exactly KeptMs is still fresh, while a negative age from a
        // clock behind LearnedMs is not.
        return age >= 0 && age <= KeptMs;
    }
}
