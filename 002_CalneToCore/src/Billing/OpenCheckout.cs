using System;

namespace CalneTo.Core.Billing;

/// <summary>A checkout this device has opened: the plan named, the account it is
/// for, and when it was opened.</summary>
public sealed record OpenCheckout(Period Plan, string Account, DateTimeOffset OpenedAt);
