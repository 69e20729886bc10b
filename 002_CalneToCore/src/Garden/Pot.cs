/*
 * One pot on the garden shelf: a streak of at least one day, its plant stage, when it ended and
 * began, and whether it is still growing or is the best run. GardenLogic.Garden makes one per
 * streak.
 */
namespace CalneTo.Core.Garden;

/// <summary>One pot on the shelf, made from one streak.</summary>
/// <param name="Days">Full days the streak held.</param>
/// <param name="Stage">The plant stage those days reach.</param>
/// <param name="EndedAt">When the streak ended, or null while it runs.</param>
/// <param name="Growing">Whether this is the running streak.</param>
/// <param name="Best">Whether this ended streak is the record.</param>
/// <param name="StartedAt">When the streak began, if known.</param>
public sealed record Pot(
    int Days, PlantStage Stage, DateTimeOffset? EndedAt, bool Growing, bool Best,
    DateTimeOffset? StartedAt = null);
