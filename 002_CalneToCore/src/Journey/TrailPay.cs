/*
 * Answers whether settling the streak to a given day would pay a gate, badge or chest reward that
 * has not already been paid. Gates and badges branch on the CoinRules repeat flags. When a kind
 * repeats, the day must be above StreakFloor and missing from that kind's paid set. Otherwise the
 * day must be above PayOnceAbove and missing from that kind's Ever set. Chests always use
 * StreakFloor and ChestsPaid. The methods only read the record and never add to its sets.
 */
namespace CalneTo.Core.Journey;

/// <summary>
/// Which trail wins already spoke — a set, so a reversal of the signal can bring
/// a prize it dealt earlier back to life, and one uninstall can keep only the
/// earlier claim of each.
///
/// The floor the user could already have seen now; records, the levels they set,
/// once; <see cref="ChestsPaid"/> the wins that reward the <i>day</i> rather than
/// the streak — the gate that opens at the 30th, the badge that names the 30th —
/// which the records can rise past and never take back;
/// <see cref="GatesPaid"/>/<see cref="BadgesPaid"/> each named level once —
/// crossing it is the prize; the <c>…Ever</c> sets once only — reaching the level
/// is the prize, for good.
/// </summary>
public sealed record TrailPay(int StreakFloor = 0, int PayOnceAbove = 0,
    IReadOnlySet<int>? ChestsPaid = null, IReadOnlySet<int>? GatesPaid = null,
    IReadOnlySet<int>? BadgesPaid = null, IReadOnlySet<int>? GatesPaidEver = null,
    IReadOnlySet<int>? BadgesPaidEver = null)
{
    /// <summary>
    /// A null set reads as empty, because null compared to true is false. So a default record pays
    /// every day above zero: GateWillPay(1, r) with GatesRepeat checks 1 &gt; 0 and In(null, 1) is
    /// false, giving true.
    /// </summary>
    private static bool In(IReadOnlySet<int>? s, int d) => s?.Contains(d) == true;

    /// <summary>
    /// Whether settling to streak length <paramref name="d"/> pays a level that
    /// crossed it. A level that reads itself from the streak pays on reaching
    /// either way; a level that trails it reads the high mark — so, unlocked,
    /// days still to earn belong to nobody yet. And a level that cannot be
    /// <i>lost</i> — GRADUATE and the badges — pays each level <i>once</i>, the
    /// whole ladder, with the days still to come laid out before the user too:
    /// <c>Stay</c> and <c>PayOnceAbove</c> are the cap's terms, and the user's
    /// choice to earn it beyond the cap is not a wall — it pays the next name.
    /// </summary>
    public bool GateWillPay(int d, CoinRules r) => r.GatesRepeat
        ? d > StreakFloor && !In(GatesPaid, d)
        : d > PayOnceAbove && !In(GatesPaidEver, d);

    /// <summary>The same claim-table rule for the badges.</summary>
    public bool BadgeWillPay(int d, CoinRules r) => r.BadgesRepeat
        ? d > StreakFloor && !In(BadgesPaid, d)
        : d > PayOnceAbove && !In(BadgesPaidEver, d);

    /// <summary>
    /// Whether settling to <paramref name="d"/> pays a chest on day <paramref name="d"/>.
    /// These rewards are never timed off the plan's high mark: each belongs to
    /// the day the user reaches with it — paid once, when it does, and day by day
    /// when they catch up. They never pay backwards; the day number carried onto
    /// something — a badge's ribbon, a poster — is not theirs to take.
    /// </summary>
    public bool ChestWillPay(int d) => d > StreakFloor && !In(ChestsPaid, d);
}
