/*
 * Maps each plan period to the word the site uses for it and back again, and fixes the order in
 * which the price cards appear.
 */
namespace CalneTo.Core.Billing;

/// <summary>The wire words the site speaks for a plan.</summary>
public static class Periods
{
    /// <summary>
    /// Every period other than Monthly and Lifetime goes out as "yearly".
    /// </summary>
    public static string Wire(this Period period) => period switch
    {
        Period.Monthly => "monthly",
        Period.Lifetime => "lifetime",
        _ => "yearly",
    };

    /// <summary>
    /// Input is trimmed and lowercased first, so " Annual " reads as Yearly; null or any unknown
    /// word gives null.
    /// </summary>
    public static Period? FromWire(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "monthly" => Period.Monthly,
        "yearly" or "annual" => Period.Yearly,
        "lifetime" => Period.Lifetime,
        _ => null,
    };

    /// <summary>The order the cards show.</summary>
    public static readonly Period[] All = [Period.Yearly, Period.Monthly, Period.Lifetime];
}
