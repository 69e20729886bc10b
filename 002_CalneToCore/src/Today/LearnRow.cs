using CalneTo.Core.Extension;

namespace CalneTo.Core.Today;

/// <summary>Today row inviting the user to learn more.</summary>
public sealed record LearnRow() : TodayRow(TodayRowId.Learn);
