/*
 * Builds the three price cards from fixed dollar amounts. Each price is formatted in dollars using
 * the number format it is given, or the current culture's when none is given. Only the yearly card
 * also carries its monthly equivalent and its saving against twelve monthly payments.
 */
using System.Globalization;

namespace CalneTo.Core.Billing;

/// <summary>The cards, priced the way the site prices them.</summary>
public static class WebPrices
{
    /// <summary>Per month.</summary>
    public const decimal Monthly = 4.99m;

    /// <summary>Per year; the saving badge reads off this figure.</summary>
    public const decimal Yearly = 10.99m;

    public const decimal Lifetime = 22.99m;

    /// <summary>
    /// Cards come out yearly first, matching Periods.All; the monthly and lifetime cards leave
    /// PerMonth and SavePercent null.
    /// </summary>
    public static IReadOnlyList<PlanOffer> Offers(NumberFormatInfo? format = null) =>
    [
        new PlanOffer(Period.Yearly, Yearly, Usd(Yearly, format),
            PerMonth: Usd(PerMonth(Yearly), format),
            SavePercent: SavePercent(Yearly, Monthly)),
        new PlanOffer(Period.Monthly, Monthly, Usd(Monthly, format)),
        new PlanOffer(Period.Lifetime, Lifetime, Usd(Lifetime, format)),
    ];

    /// <summary>
    /// Two decimals, a dollar sign always, and otherwise the number
    /// format given or the current culture's.
    /// </summary>
    public static string Usd(decimal value, NumberFormatInfo? format = null)
    {
        // Clone gives a writable copy, so the symbol change never touches the format passed in or
        // the culture's own format.
        var money = (NumberFormatInfo)(format ?? CultureInfo.CurrentCulture.NumberFormat).Clone();
        money.CurrencySymbol = "$";
        return value.ToString("C2", money);
    }

    /// <summary>
    /// The slice the yearly price saves against paying monthly all
    /// year, rounded down; <c>null</c> when there is nothing to save.
    /// </summary>
    public static int? SavePercent(decimal yearly, decimal monthly)
    {
        // With the shown prices, 4.99 × 12 = 59.88.
        var apart = monthly * 12m;
        // A non-positive monthly price, or a yearly price at or above twelve months of monthly
        // payments, gets no badge.
        if (apart <= 0 || yearly >= apart)
            return null;

        // Traced: (59.88 − 10.99) / 59.88 × 100 ≈ 81.65, floored to 81.
        var percent = (int)Math.Floor((apart - yearly) / apart * 100);
        // A saving under one percent floors to 0 and is reported as null, just like no saving.
        return percent > 0 ? percent : null;
    }

    /// <summary>
    /// 10.99 / 12 ≈ 0.9158, which rounds to 0.92; an exact half cent rounds up.
    /// </summary>
    public static decimal PerMonth(decimal yearly) =>
        Math.Round(yearly / 12m, 2, MidpointRounding.AwayFromZero);
}
