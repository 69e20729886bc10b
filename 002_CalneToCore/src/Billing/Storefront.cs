namespace CalneTo.Core.Billing;

/// <summary>
/// The storefront a brand has published, read off <c>GET /api/web-billing/plans</c>:
/// whether web sales are paused, and the stores it is sold in meanwhile.
/// </summary>
public sealed record Storefront(
    bool Paused,
    IReadOnlyList<StoreLink> Stores
);
