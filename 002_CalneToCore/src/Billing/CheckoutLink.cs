namespace CalneTo.Core.Billing;

/// <summary>
/// A checkout the warden opened, answered by
/// <c>POST /api/web-billing/checkout</c>.
///
/// <para><c>Reused</c> marks a transaction still sitting unpaid server-side,
/// handed back instead of a new one.</para>
/// </summary>
public sealed record CheckoutLink(string Id, Uri Url, bool Reused = false);
