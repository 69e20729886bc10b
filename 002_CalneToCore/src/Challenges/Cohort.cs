namespace CalneTo.Core.Challenges;

/// <summary>Head counts of a challenge's members.</summary>
public sealed record Cohort(int Standing, int Seeds, int Quiet, int Left)
{
    /// <summary>Members still in the challenge.</summary>
    public int Total => Standing + Seeds + Quiet;
}
