/*
 * Decides whether a stage-up screen is owed and supplies its data. Due takes the streak start, the
 * day and the last StageUpMark seen, and returns the gate stage unless that same streak and day
 * were already shown. StageUpShow then derives the previous stage and the chapter from its Day and
 * Stage each time they are read.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey;

/// <summary>
/// The Stage Up screen, as data: which screen to show, for which crossing,
/// and the pure parts of its words.
///
/// The mark is the streak start and the gate day already seen, so the
/// screen comes once per gate day of a streak; a new streak after a slip
/// has a new start and may show it again.
/// </summary>
public sealed record StageUpMark(long StreakStartMs, int Day);

/// <summary>
/// From and Chapter are computed on every read and never stored.
/// </summary>
public sealed record StageUpShow(int Day, EmberStage Stage)
{
    /// <summary>The stage before this one, for the map's "you were here /
    /// you are here" pair.</summary>
    public EmberStage From => StageUpLogic.Before(Stage);

    /// <summary>The chapter for this day.</summary>
    public Chapter Chapter => Chapters.Of(Day);
}

public static class StageUpLogic
{
    /// <summary>
    /// The stage due on a gate day, unless this very streak and day were
    /// already seen. No streak start, no day, or not a gate day: nothing
    /// is due.
    /// </summary>
    public static EmberStage? Due(long? streakStartMs, int? day, StageUpMark? seen)
    {
        // A day missing from GateStages is not a gate day, so nothing is due.
        if (streakStartMs is not { } start
            || day is not { } d
            || !JourneyLogic.GateStages.TryGetValue(d, out var stage))
            return null;
        // Record equality compares both fields. The same day in a new streak, which has a new
        // start, is therefore due again.
        return seen == new StageUpMark(start, d) ? null : stage;
    }

    /// <summary>The previous stage, for the map's closed step. Total at
    /// the bottom end: below the first stage it falls back to Spark.</summary>
    public static EmberStage Before(EmberStage stage) =>
        stage == default ? EmberStage.Spark : stage - 1;

    /// <summary>"Chapter I · Day 7".</summary>
    public static string Eyebrow(StageUpShow show) => Lang.F(
        "Chapter {0} · Day {1}", Chapters.Number(show.Chapter), show.Day);

    /// <summary>
    /// The label for the screen's closing action.
    /// </summary>
    public static string KeepGoing => Lang.T("Keep going");
}
