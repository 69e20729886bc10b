/*
 * Turns the server's leaderboard into what the Top streaks screen shows: shared places for tied
 * counts, the reader's own place, a day difference per row, a header line and spoken labels. Every
 * member is static and works only on its arguments, with wording taken from Lang, so each platform
 * only draws the results. Rows is the main entry: it calls Places for every row's place and Delta
 * for every row's difference, and Label later turns one of those rows into a sentence. YourPlace
 * feeds the place that Context turns into the header text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Challenges;

/// <summary>The Top streaks board, in the terms its test needs: who stands where,
/// how far your own streak is from each of them, and what you are told about it.
/// The platforms draw — <see cref="LeaderRow"/>s and a context line.</summary>
public static class TopStreaksLogic
{
    public const int Limit = 50;                                                   // ask the server for this many

    /// <summary>Place in a board where rows with an equal count share a place and
    /// the next place the number after the ties — two people on the same count both
    /// lead, and the one behind them holds third, not second.</summary>
    public static IReadOnlyList<int> Places(IReadOnlyList<StreakLeader> leaders) =>
        new List<int>(leaders.Select(l => 1 + leaders.Count(o => o.Days > l.Days)));  // count of better, plus one

    /// <summary>Where a streak of that many days stands in the board the platform is
    /// showing now. Null when there is no streak to place, the board has nobody in
    /// it, or the streak falls below the board's last row.</summary>
    public static int? YourPlace(int? days, IReadOnlyList<StreakLeader> leaders) =>
        days is > 0 && leaders.Count > 0 && days >= leaders[leaders.Count - 1].Days
            ? 1 + leaders.Count(l => l.Days > days.Value)                          // count of better, plus one
            : null;

    /// <summary>How far this place's streak is from yours, in days. Null without a
    /// streak of your own: a person with none has nothing to be ahead of or behind.</summary>
    public static string? Delta(int days, int? yours) => yours is > 0 && yours is { } mine
        ? days > mine ? Lang.F("{0} days ahead of you", days - mine)
        : days < mine ? Lang.F("{0} days behind you", mine - days)
        : Lang.T("Tied with you")
        : null;

    /// <summary>What the header says under "Top streaks" — checking while loading,
    /// then what your own streak and place come to.</summary>
    public static string Context(bool loading, int? days, int? place) =>
        loading ? Lang.T("Checking where you stand…")                              // still loading
        : days is not > 0 ? Lang.T("Start a streak to join the board")             // no streak of your own
        : place != 1 ? Lang.T("Keep going to climb the board")                     // a streak, not yet leading
        : Lang.T("You’re leading the board");                                      // a streak, and the lead

    /// <summary>"Days", counted — one word so every platform agrees on it.</summary>
    public static string Days(int n) => Lang.F("{0} days", n);

    /// <summary>The board as rows, each one carrying the place its days put it on,
    /// the difference from your own streak, whether it opens a profile, and whether
    /// it is you. Two people on the same count share a place. Your own row carries
    /// no delta; a row without a user id does not open.</summary>
    public static IReadOnlyList<LeaderRow> Rows(IReadOnlyList<StreakLeader> leaders,
        int? yourDays, string? you)
    {
        // Places are worked out once for the whole board and read by index, so rows keep the order
        // leaders came in.
        var pos = Places(leaders);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<LeaderRow>(leaders.Count);
        for (var i = 0; i < leaders.Count; i++)
        {
            var l = leaders[i];
            // Two rows with one key would make a keyed list overwrite state or
            // throw; a repeated key gets the row's index added to it.
            var key = l.Id.Length > 0 ? l.Id : l.UserId.Length > 0 ? $"user:{l.UserId}" : $"#{i}";
            if (!seen.Add(key)) { key += $"#{i}"; seen.Add(key); }
            // A user id of only spaces counts as none, so that row neither opens nor can be yours.
            var someone = l.UserId.Trim().Length > 0;
            var you_ = someone && you is { Length: > 0 } && l.UserId == you;
            string? delta = you_ ? null : Delta(l.Days, yourDays);
            // A blank name falls back to the translated word for someone; below, an empty photo
            // string becomes null, so platforms only test for null.
            var name = l.Name.Trim().Length > 0 ? l.Name.Trim() : Lang.T("Someone");
            rows.Add(new LeaderRow(key, l.UserId, name,
                l.Photo is { Length: > 0 } p ? p : null, pos[i], l.Days, delta, someone, you_));
        }
        return rows;
    }

    /// <summary>The whole of a row, said out — name, place, how long, and that it
    /// opens. The words never differ by platform.</summary>
    public static string Label(LeaderRow row)
    {
        string name = row.You ? Lang.F("{0} (you)", row.Name) : row.Name;
        // Example: your own row at place 2 reads as your name marked as you, then place 2, the
        // days, and that it opens your profile.
        var spoken = Lang.F("{0}, place {1}, {2}", name, row.Place, Days(row.Days));
        return row.Opens
            ? spoken + ", " + (row.You ? Lang.T("open your profile") : Lang.T("open profile"))
            : spoken;
    }

    /// <summary>The least time a refresh of the board is shown for.</summary>
    public static readonly TimeSpan RefreshAtLeast = TimeSpan.FromMilliseconds(600);
}

/// <summary>One place in it, ready to draw. Equality by value — so a redraw can tell
/// a board that changed from one it can keep, and a test can hold one by its result.
///
/// <see cref="Key"/> is the row's identity: its id, its user id, or the place it came
/// in at when it has neither. It is the key a platform lists rows by.
///
/// <see cref="Opens"/> is whether the row has a profile to open. And
/// <see cref="You"/> is whether that profile is yours.</summary>
public sealed record LeaderRow(
    string Key,
    string UserId,
    string Name,
    string? Photo,
    int Place,                                                                     // where their days put them on the board
    int Days,                                                                      // their streak, in whole days
    string? Delta,                                                                 // null for you, and with no streak of yours to measure from
    bool Opens,                                                                    // false only where there is no user id
    bool You);
