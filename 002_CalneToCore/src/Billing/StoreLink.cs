namespace CalneTo.Core.Billing;

/// <summary>A store the patient can be sold in while web sales are paused.</summary>
public sealed record StoreLink(PhoneStore Store, Uri Url);
