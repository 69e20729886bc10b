namespace CalneTo.Core.Community;

/// <summary>One reaction chip under a message — the emoji, how many chose it, and
/// whether the reader did.</summary>
public sealed record ChatChip(string Emoji, int Count, bool Mine);
