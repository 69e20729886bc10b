namespace CalneTo.Core.Today;

/// <summary>The words of one banner.</summary>
public sealed record BannerWords(
    string Id, BannerTone Tone, string Title, string Line, string Action);

/// <summary>
/// One power's words, with its badge and optional badge text.
/// </summary>
public sealed record PowerWords(
    TodayRowId Id, string Title, string Line, PowerBadge Badge, bool Opens, string? BadgeText = null);

/// <summary>One row of the protection ladder.</summary>
public sealed record LevelRow(LevelId Id, string Title, LevelState State, string? Action = null);
