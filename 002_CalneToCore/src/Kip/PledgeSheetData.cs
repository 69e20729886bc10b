/*
 * Builds the coins sheet's model from the coin state, the saved week and the clock, so the sheet
 * gets finished strings and flags and does no logic of its own. Of assembles three parts: an
 * optional saving card, four fixed coin rows, and the week strip from WeekOf. WeekOf turns the
 * stored start key into seven dates with Date and matches each day against the stored pledge keys
 * through Key. Date and Key use the same yyyy-MM-dd form, so the keys round-trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core;
using CalneTo.Core.Journey;
using CalneTo.Core.Today;

namespace CalneTo.Core.Kip;

/// <summary>
/// One day of the pledge week, with its letter and its mark. <see cref="Today"/> is set
/// for the current day.
/// </summary>
public sealed record PledgeDay(int Index, string Letter, PledgeMark Mark, bool Today);

/// <summary>One way of earning a coin, with what it amounts to.</summary>
public sealed record CoinRow(string Id, string Title, string Line, string Pays, bool Done);

/// <summary>The saving card: for what, how far along, the honest pace.</summary>
public sealed record SavingCard(
    KipItem Item,
    string Title,
    string Count,
    double Progress,
    string? Pace);

/// <summary>
/// What the coins sheet prints, with every word already in hand.
/// </summary>
public sealed record CoinsSheetModel(
    string Balance,
    SavingCard? Saving,
    (string Title, string Count, IReadOnlyList<PledgeDay> Days)? Week,
    IReadOnlyList<CoinRow> Rows)
{
    /// <summary>The model the coins sheet prints.</summary>
    /// <param name="pledgedAt">When the pledge was earned; null while it is still open.</param>
    public static CoinsSheetModel Of(
        KipCoins coins, KipState? state, KipCatalogue? catalogue, DateTime now, string? pledgedAt)
    {
        SavingCard? saving = null;
        // The card appears only when a goal is set and the catalogue, if there is one, holds an
        // item with that id; otherwise the saving slot stays null.
        if (coins.Goal is { } goal
            && catalogue?.Items.FirstOrDefault(i => i.Id == goal.Item) is { } item)
        {
            // Without a weekly pace there is no estimate; the coins still to go never drop below
            // zero once the balance passes the price.
            int? pace = coins.PacePerWeek;
            string? estimate = pace is { } p
                ? KipWords.EstimateCapital(Math.Max(goal.Price - coins.Balance, 0), p)
                : null;

            // Progress is the balance over the price, clamped to 0..1: 30 of 120 gives 0.25. A
            // price of 0 divides by 1, so it gives no division by zero.
            saving = new SavingCard(
                item,
                KipWords.SavingFor(item.Name),
                KipWords.Count(coins.Balance, goal.Price),
                Math.Clamp((double)coins.Balance / Math.Max(goal.Price, 1), 0, 1),
                estimate is null || pace is null ? null : KipWords.Pace(estimate, pace.Value));
        }

        // The rows always come in this order. The golden row counts as done only when the pledge,
        // check-in and reading are all done.
        KipRules rules = coins.Rules;
        IReadOnlyList<CoinRow> rows =
        [
            new CoinRow("pledge", KipWords.Pledge,
                pledgedAt is { } at ? KipWords.EarnedAt(at) : KipWords.PledgeOpen,
                KipWords.Plus(rules.Pledge), coins.Pledged),
            new CoinRow("checkin", KipWords.CheckIn, CheckInLine(rules.CheckInOpensMin, now),
                KipWords.Plus(rules.CheckIn), coins.CheckedIn),
            new CoinRow("read", KipWords.Read, KipWords.ReadMinutes,
                KipWords.Plus(rules.Read), coins.Read),
            new CoinRow("golden", KipWords.Golden, KipWords.GoldenSub,
                KipWords.Plus(rules.Golden), coins.Pledged && coins.CheckedIn && coins.Read),
        ];

        // With no state the week part is null, so WeekOf returns null and there is no week strip.
        return new CoinsSheetModel(
            KipWords.Balance(coins.Balance),
            saving,
            WeekOf(coins, state?.Week, now.Date),
            rows);
    }

    /// <summary>The check-in row's reason.</summary>
    public static string CheckInLine(int opensMin, DateTime now) =>
        now.Hour * 60 + now.Minute >= opensMin
            ? KipWords.CheckInOpen
            : KipWords.CheckInLater(JourneyWords.Clock(opensMin));

    /// <summary>
    /// The seven days and today's words, or null when there is no week to speak of.
    /// </summary>
    public static (string Title, string Count, IReadOnlyList<PledgeDay> Days)? WeekOf(
        KipCoins coins, KipState.WeekPart? week, DateTime today)
    {
        // There is no week when nothing is saved or its start key does not parse as a date.
        if (week is null || Date(week.Start) is not { } start)
            return null;

        var pledged = week.Pledged.ToHashSet(StringComparer.Ordinal);

        // Seven consecutive dates from the stored start, whatever weekday that start falls on.
        var days = Enumerable.Range(0, 7).Select(i =>
        {
            DateTime date = start.AddDays(i);
            bool isToday = date == today.Date;

            // Today counts as pledged as soon as the coins say so, even before the stored list
            // holds its key. Earlier days without a key are missed, and today and later days
            // without one stay blank.
            PledgeMark mark =
                pledged.Contains(Key(date)) || (isToday && coins.Pledged) ? PledgeMark.Pledged
                : date < today.Date ? PledgeMark.Missed
                : PledgeMark.Ahead;

            // DayOfWeek casts to 0 for Sunday through 6 for Saturday.
            string letter = isToday
                ? KipWords.TodayLabel
                : CalneTo.Core.Today.TodayWeek.Letter((int)date.DayOfWeek);

            return new PledgeDay(i, letter, mark, isToday);
        }).ToList();

        KipRules rules = coins.Rules;
        // The kept count includes today's live pledge, because it counts marks rather than stored
        // keys.
        int kept = days.Count(d => d.Mark == PledgeMark.Pledged);

        string title = KipWords.Week;
        // After the bonus is paid, the count line shows the done text instead of progress toward
        // the target.
        string count = week.BonusPaid
            ? KipWords.WeekDone(rules.WeekBonus)
            : KipWords.WeekCount(kept, rules.WeekNeeds, rules.WeekBonus);

        return (title, count, days);
    }

    /// <summary>
    /// What <c>yyyy-MM-dd</c> in the device's own calendar stands for.
    /// </summary>
    public static DateTime? Date(string key)
    {
        // Anything that does not split into exactly three integer parts gives null instead of
        // throwing.
        var parts = key.Split('-');
        return parts.Length == 3
            && int.TryParse(parts[0], out int y)
            && int.TryParse(parts[1], out int m)
            && int.TryParse(parts[2], out int d)
                ? TryDate(y, m, d)
                : null;
    }

    /// <summary>
    /// The DateTime constructor rejects a month of 13 or a day 31 in a 30-day month; those give
    /// null here.
    /// </summary>
    static DateTime? TryDate(int y, int m, int d)
    {
        try { return new DateTime(y, m, d); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>The seven-day key of <paramref name="date"/> in the device's own calendar.</summary>
    public static string Key(DateTime date) =>
        date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
