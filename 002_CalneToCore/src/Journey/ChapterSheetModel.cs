namespace CalneTo.Core.Journey;

/// <summary>The detail behind a chapter tap: the facts the wax seal and its ink line read from,
/// plus the whole ladder the map lists. Past and future chapters are the same sheet with the
/// streak between hidden: where you are, where it ends, where the next gate is.</summary>
public sealed record ChapterSheetModel(
    Chapter Chapter,
    ChapterState State,
    int Day,
    int OpensIn,
    double Progress,
    EmberStage? NextStage,
    int? NextIn,
    int? Best,
    IReadOnlyList<ChapterRow> Chapters,
    EmberStage From,
    int FromDay);
