/*
 * Groups finished challenge cards into runs by the local month they ended in, and builds the
 * counts line shown above a results list. Groups keeps the input order and only ever extends the
 * last group. A month that comes back after a different month therefore starts a new group.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Challenges;

/// <summary>A stretch of finished challenges, by the month their end fell in, in order.</summary>
public sealed record ResultsGroup(int Year, int Month, string Title, IReadOnlyList<ChallengeCard> Cards);

/// <summary>
/// Finished challenges in the order they are given, grouped by month, and the counts line of a results list.
/// </summary>
public static class ChallengeResults
{
    public static IReadOnlyList<ResultsGroup> Groups(IReadOnlyList<ChallengeCard> cards, TimeZoneInfo zone)
    {
        var groups = new List<ResultsGroup>();
        foreach (var card in cards)
        {
            // Group by when each card ended.
            var at = ChallengesLogic.FinishedAt(card) - 1; // a window is half open, its last second
            var d = ChallengeDays.LocalDate(at, zone);
            // The record is rebuilt with the card appended, because Cards is read-only.
            if (groups.Count > 0 && groups[^1].Year == d.Year && groups[^1].Month == d.Month)
                groups[^1] = groups[^1] with { Cards = [.. groups[^1].Cards, card] };
            else
                groups.Add(new(d.Year, d.Month, ChallengeFormat.MonthName(at, zone), [card]));
        }

        return groups;
    }

    /// <summary>
    /// The counts line of a results list: how many challenges, and how many of them were held every day,
    /// divider-joined.
    /// </summary>
    public static string Line(ResultsModel r)
    {
        var line = ChallengeFormat.Challenges(r.Cards.Count);
        // With no challenge held every day, only the count is shown.
        return r.Held <= 0 ? line : line + " · " + Lang.F("{0} held every day", ChallengeFormat.Number(r.Held));
    }
}
