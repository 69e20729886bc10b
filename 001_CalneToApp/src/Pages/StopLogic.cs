/*
 * Works out what a journey stop's sheet says from the journey's facts: whether the day is a badge
 * or a chest, how far today is from it, whether this walk or an earlier one reached it, and the
 * coins it pays under the rules in force. A day that is neither gives nothing.
 */
using CalneTo.Core.Journey;

namespace CalneTo.App.Pages;

/// <summary>The stop sheet's model, from the same rules the trail draws its stops by.</summary>
public static class StopLogic
{
    /// <summary>The stop on <paramref name="day"/>, or null when that day is neither a badge nor
    /// a chest.</summary>
    public static StopModel? Stop(int day, JourneyFacts facts)
    {
        var rules = facts.RulesInForce;
        var pay = facts.TrailPay ?? new TrailPay();
        // A badge day that also pays a chest reads as its badge, as the trail draws it.
        StopKind? kind = rules.Badges.ContainsKey(day) ? StopKind.Badge
            : rules.Chest(day) > 0 ? StopKind.Chest
            : null;
        if (kind is not { } k) return null;
        var today = facts.StreakDay ?? 0;
        var reached = today >= day;
        var amount = k == StopKind.Badge ? rules.Badge(day) : rules.Chest(day);
        // Coins are told only while coins are played and the stop pays some. A stop that will not
        // pay again was collected: on this walk once reached, otherwise on an earlier one.
        StopCoins? coins = null;
        if (facts.Coins is not null && amount > 0)
        {
            var willPay = k == StopKind.Badge ? pay.BadgeWillPay(day, rules) : pay.ChestWillPay(day);
            coins = new StopCoins(amount, !willPay && reached, !willPay && !reached);
        }
        return new StopModel(k, day, Chapters.Of(day), today, reached, reached || facts.Best >= day,
            Math.Max(day - today, 0), day > 0 ? Math.Clamp((double)today / day, 0, 1) : 1, coins);
    }
}
