namespace CalneTo.Core.Billing;

/// <summary>One paid period, priced as the store prices it.</summary>
public sealed record PlanOffer(
    Period Period,
    decimal Amount,
    string Price,
    string? PerMonth = null,
    int? SavePercent = null);
