/*
 * Classifies a streak run from a start time and the local clock: Decide maps its inputs to
 * Unknown, Resumed or Started, and CarriesOn is true only for Resumed.
 */
namespace CalneTo.Core.FirstRun;

/// <summary>
/// Where this run lands on a streak, chosen from the clock alone.
/// </summary>
public abstract record StreakBack
{
    /// <summary>No start is known, or an answer is still pending.</summary>
    public sealed record Unknown() : StreakBack;

    /// <summary>The server is being asked.</summary>
    public sealed record Asking() : StreakBack;

    /// <summary>The streak carries on from its start.</summary>
    public sealed record Resumed(DateTimeOffset Start) : StreakBack;

    /// <summary>The streak starts anew.</summary>
    public sealed record Started(DateTimeOffset Start) : StreakBack;

    /// <summary>
    /// A pending answer or a missing start gives Unknown. A start more than one second before local
    /// resumes; with local at 10:00:00.5, a start of 10:00:00 is not earlier than 09:59:59.5, so it
    /// counts as Started, as does any future start.
    /// </summary>
    public static StreakBack Decide(bool pending, DateTimeOffset? start, DateTimeOffset local)
        => !pending && start is { } s ? (s < local.AddSeconds(-1) ? new Resumed(s) : new Started(s)) : new Unknown();

    public bool CarriesOn => this is Resumed;
}
