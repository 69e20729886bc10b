namespace CalneTo.Core.Challenges;

/// The stage chart's presentation model.
public abstract record Stage
{
    /// <summary>The challenge is announced but not under way.</summary>
    public sealed record Upcoming(int InDays) : Stage;

    /// <summary>The challenge is under way: <paramref name="Day"/> of the
    /// challenge, with <paramref name="Left"/> days remaining.</summary>
    public sealed record Active(int Day, int Left) : Stage;

    /// <summary>The challenge is over. <paramref name="Held"/> is false
    /// when it broke early; <paramref name="EndedOnDay"/> is the day it
    /// ended, when known.</summary>
    public sealed record Finished(
        bool Held,
        int? EndedOnDay
    ) : Stage;
}
