namespace CalneTo.Core.Challenges;

/// <summary>A challenge's span.</summary>
/// <param name="Start">UnixTimeMilliseconds.</param>
/// <param name="End">Unset means open ended.</param>
public sealed record Span(long Start, long? End);
