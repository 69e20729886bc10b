/*
 * Turns the current run, best run, guard count and a savings goal into at most four small facts,
 * in that order. Each fact is added only when its number is worth showing. Day counts and labels
 * go through Lang, and the goal's numbers are formatted in the given culture or the current one.
 */
namespace CalneTo.Core.Today;

using System.Globalization;
using CalneTo.Core.Languages;

/// <summary>One small fact under the status line: its glyph, its value, its label, and an optional progress.</summary>
public sealed record TodayFact(FactGlyph Glyph, string Value, string Label, double? Progress = null);

/// <summary>
/// The band of small facts under the status line: how long this run has lasted, the longest one,
/// how many of Ember's powers are on, and how close the goal is.
/// </summary>
/// <remarks>
/// Zeroes are left out rather than shown, and a switched-off guard drops the current run and the powers
/// while the best run stays.
/// </remarks>
public static class TodayFacts
{
    /// <summary>
    /// Today's facts, in reading order, at most four.
    /// </summary>
    public static IReadOnlyList<TodayFact> Of(bool off, int? streakDays, int? bestDays, int guardOn,
        TodayGoal? goal, CultureInfo? culture = null)
    {
        CultureInfo numbers = culture ?? CultureInfo.CurrentCulture;
        List<TodayFact> all = [];

        // The current run needs the guard on and at least one day; a null or zero streak leaves it
        // out.
        if (!off && streakDays is { } now && now >= 1)
            all.Add(new TodayFact(FactGlyph.Flame, Days(now), Lang.T("Clean")));

        if (bestDays is { } best && best >= 1)
            all.Add(new TodayFact(FactGlyph.Trophy, Days(best), Lang.T("Best run")));

        // guardOn is shown as "n of 5" with no upper check on n.
        if (!off && guardOn >= 1)
            all.Add(new TodayFact(FactGlyph.Shield, Lang.F("{0} of 5", guardOn), Lang.T("Powers on")));

        // Requiring Price above zero keeps the division below from dividing by zero.
        if (goal is { Price: > 0 } placing)
        {
            // Capping at the price keeps overshoot out of the text: Have 1200 and Price 1000 show
            // "1,000/1,000" in en-US, with progress 1.
            int have = Math.Min(placing.Have, placing.Price);
            string number = have.ToString("N0", numbers) + "/" + placing.Price.ToString("N0", numbers);

            all.Add(new TodayFact(FactGlyph.Bag, number, Lang.F("Saving for {0}", placing.Name),
                Math.Clamp((double)have / placing.Price, 0, 1)));
        }

        // Only four candidates can ever be added, so Take(4) keeps them all; the result is a fresh
        // copy.
        return [.. all.Take(4)];
    }

    /// <summary>
    /// Only 1 takes the singular wording; 0 and negatives read as "{0} days".
    /// </summary>
    internal static string Days(int n) => n == 1 ? Lang.T("1 day") : Lang.F("{0} days", n);
}
