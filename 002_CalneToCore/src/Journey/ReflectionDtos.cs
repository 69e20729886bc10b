/*
 * Header glance records. The coins glance derives capped goal progress.
 */
namespace CalneTo.Core.Journey;

/// <summary>Journey glance subsets.</summary>
public sealed record GardenGlance(int Plants, int BestDays);

public sealed record CoinsGlance(int Balance, int? GoalPrice = null, string? GoalName = null)
{
    /// <summary>
    /// Balance 30 at price 120 gives 0.25. A missing or non-positive price gives null.
    /// </summary>
    public double? GoalProgress =>
        GoalPrice is { } p and > 0 ? Math.Min((double)Balance / p, 1) : null;
}
