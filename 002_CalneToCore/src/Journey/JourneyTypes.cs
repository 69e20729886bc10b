/*
 * Holds the records for a day's payout and the rate card that prices each journey day; CoinRules
 * turns a 1-based day into gate, badge and chest coins, and V1 is the fixed default card.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Journey;

/// <summary>A day's payout.</summary>
public sealed record Strip(Next Next, Slot Pledge, Slot CheckIn, Slot Read,
    int EarnedToday, int NextCoins, int OpensAt);

public sealed record ChapterRow(Chapter Chapter, ChapterState State, int OpensIn);

/// <summary>
/// The V1 journey's rate card, with every rate in one place. Sums are integers
/// everywhere: this is coins, not money. Thresholds are minutes since midnight,
/// gates are 1-based JOURNEY days.
/// </summary>
public sealed record CoinRules(int Pledge, int CheckIn, int Read, int Golden,
    int CheckInOpensMin, int LateMin, int ChestEvery,
    IReadOnlyList<(int Day, int Coins)> ChestBands,
    IReadOnlyDictionary<int, int> Gates, IReadOnlyDictionary<int, int> Badges,
    bool GatesRepeat, bool BadgesRepeat)
{
    /// <summary>
    /// Days not listed in the dictionary earn no coins here; Badge follows the same rule.
    /// </summary>
    public int Gate(int d) => Gates.TryGetValue(d, out var c) ? c : 0;
    public int Badge(int d) => Badges.TryGetValue(d, out var c) ? c : 0;

    /// <summary>
    /// The chest reward on every ChestEvery-th day; 0 elsewhere. Milestone days
    /// belong to the gates and badges; the reward steps up with the bands.
    /// </summary>
    public int Chest(int d)
    {
        // Returns 0 for non-positive days, a non-positive interval (which also avoids modulo by
        // zero), off-interval days and any gate or badge day; with V1, day 10 (badge) and day 30
        // (gate) both return 0.
        if (d <= 0 || ChestEvery <= 0 || d % ChestEvery != 0 || Gates.ContainsKey(d) || Badges.ContainsKey(d))
            return 0;
        // Takes the last band whose start day is reached, so bands must be in ascending order;
        // with V1, day 35 matches (30, 30) and pays 30.
        return ChestBands.LastOrDefault(b => d >= b.Day).Coins;
    }

    public static readonly CoinRules V1 = new(
        Pledge: 10, CheckIn: 10, Read: 5, Golden: 5,
        CheckInOpensMin: 18 * 60, LateMin: 22 * 60 + 60, ChestEvery: 5,
        ChestBands: [(1, 20), (30, 30), (100, 40)],
        Gates: new Dictionary<int, int> { [7] = 30, [14] = 40, [30] = 60, [60] = 80, [90] = 100, [180] = 150, [365] = 200 },
        Badges: new Dictionary<int, int> { [10] = 40, [25] = 50, [50] = 60, [100] = 100, [200] = 150, [300] = 150, [365] = 200 },
        GatesRepeat: true, BadgesRepeat: false);
}
