namespace CalneTo.Core.Journey;

/// <summary>
/// What the journey is — the day, the ember, where it stands against the one it wants.
///
/// <see cref="Day"/> is the streak — the days the user stood to for. It grows a night
/// at a time, rests a night quietly (the signal said so) and, only when used off,
/// goes back to under a day.
///
/// <see cref="BestFlag"/> is the high mark the user has planted: nothing erases it.
/// </summary>
/// <param name="BestAhead">
/// The journey is ahead of its record right now — an engine <i>fact</i>, so the
/// view never does the day-arithmetic. While it's true the engine already draws
/// today' seeds — the record moves with them — and BestFlag is null: nothing is
/// to plant until the run ends under it.
/// </param>
public sealed record JourneyModel(
    int Day,
    EmberStage Stage,
    Chapter Chapter,
    (EmberStage Stage, int Day)? NextStage,
    double Progress,
    Strip Strip,
    IReadOnlyList<Node> Nodes,
    IReadOnlyList<ChapterRow> Chapters,
    int? BestFlag,
    int? Coins,
    bool Dailies,
    int? BestAhead);
