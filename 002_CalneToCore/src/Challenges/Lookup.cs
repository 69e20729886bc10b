namespace CalneTo.Core.Challenges;

/// <summary>The result of looking up a challenge code.</summary>
public abstract record Lookup
{
    /// <summary>Open for you to join.</summary>
    public sealed record Found(PageFacts Facts) : Lookup;

    /// <summary>No challenge with that code.</summary>
    public sealed record NotFound : Lookup;

    /// <summary>Found, but it has ended.</summary>
    public sealed record Ended(string? Title, long End) : Lookup;

    /// <summary>Found, but already full.</summary>
    public sealed record Full(string? Title, int Cap, string? Creator) : Lookup;

    /// <summary>Found, but you left it before.</summary>
    public sealed record LeftBefore(string? Creator) : Lookup;

    /// <summary>Already in THIS one.</summary>
    public sealed record AlreadyIn(string? Id) : Lookup;

    /// <summary>The server is offline.</summary>
    public sealed record Offline : Lookup;
}
