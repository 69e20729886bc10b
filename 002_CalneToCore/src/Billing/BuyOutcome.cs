/*
 * Holds the result of a buy attempt: its kind, where an existing plan is managed, and the phone
 * stores offered when web sales are paused. The shared instances cover the kinds that carry no
 * extra data.
 */
namespace CalneTo.Core.Billing;

public sealed record BuyOutcome(
    BuyKind Kind,
    ManagedAt Managed = ManagedAt.Nothing,
    IReadOnlyList<StoreLink>? Stores = null)
{
    public static readonly BuyOutcome Opened = new(BuyKind.CheckoutOpened);
    public static readonly BuyOutcome Ignored = new(BuyKind.Ignored);
    public static readonly BuyOutcome SignInFirst = new(BuyKind.SignInFirst);
    public static readonly BuyOutcome Offline = new(BuyKind.Offline);
    public static readonly BuyOutcome Failed = new(BuyKind.Failed);
}
