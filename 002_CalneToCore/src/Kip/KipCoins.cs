/*
 * Holds the user's coin balance alongside the rules, the chosen goal and the daily and shop flags,
 * and works out how much of the goal's price that balance covers.
 */
using CalneTo.Core.Journey;
using JetBrains.Annotations;

namespace CalneTo.Core.Kip;

/// <summary>
/// Goal progress is null when there is no goal or its price is not positive; a balance of 150
/// against a price of 100 reads as 1, not 1.5.
/// </summary>
[PublicAPI]
public sealed record KipCoins(
    int Balance,
    KipRules Rules,
    KipState.GoalPart? Goal = null,
    string? GoalName = null,
    int? PacePerWeek = null,
    bool Pledged = false,
    bool CheckedIn = false,
    bool Read = false,
    DateTimeOffset? PledgedAt = null,
    bool ShopOpen = true,
    bool Earning = true,
    TrailPay? Trail = null)
{
    /// Share of the chosen goal the balance covers, capped at 1.
    public double? GoalProgress => Goal is { Price: > 0 }
        ? Math.Min((double)Balance / Goal.Price, 1)
        : null;
}
