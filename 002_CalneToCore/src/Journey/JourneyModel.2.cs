namespace CalneTo.Core.Journey;

/// <summary>Everything the cells decide, pre-cut for one day: the spine, the ladder rows, the
/// strip, the header badges. The shell reads this and renders; decisions never move into a
/// view.</summary>
public sealed record JourneyModel(
    int Day,
    EmberStage Stage,
    Chapter Chapter,
    (EmberStage stage, int day)? NextStage,
    double Progress,
    Strip Strip,
    IReadOnlyList<Node> Nodes,
    IReadOnlyList<ChapterRow> Chapters,
    int? BestAhead,
    int? Coins,
    bool Dailies,
    int? Purchased);
