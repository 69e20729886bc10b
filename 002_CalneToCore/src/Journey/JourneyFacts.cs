namespace CalneTo.Core.Journey;

/// <summary>
/// Everything the home screen can know about, gathered at one instant so a single
/// run of the engine reads a single truth.
///
/// The gem has its paths; a need moving through the motherboard has its journey —
/// and its journey earns what one alone never could. <see cref="StreakDay"/> is the
/// consecutive days (<c>DayStreak</c>) and moves both ways; <see cref="Best"/> is
/// the longest run ever (<c>BestDayStreak</c>) and only gets taken away by the
/// user's own hand.
/// </summary>
/// <param name="CheckedIn">
/// All four of today's promises made: the work, the reading, the Pledge, and the
/// self-report.
/// </param>
/// <param name="GoldenDays">
/// The days the user rounded out with a golden flex; null when the rule objects.
/// </param>
/// <param name="Coins">
/// The balance, in coins; null when the coin layer is switched off. The flex
/// costing more than the balance is not an error. In practice the reward rule
/// objects <i>first</i>, on the same null — <see cref="CoinRules"/>' <c>FlexReward</c>
/// is exactly "Coins is not null" — so the purchase condition reads it
/// defensively, to hold the condition true on its own.
/// </param>
/// <param name="Dailies">
/// The daily self-report is switched on — it decides whether a missed report
/// reads on the screen; a missed report always sets the flex aside.
/// </param>
/// <param name="Rules">
/// The coin layer's rule set — what the balance can buy. Null reads as
/// <see cref="CoinRules.V1"/>, which nothing a balance can buy comes from;
/// the First Step takes <see cref="CoinRules.V1First"/>, where they do — the
/// balance itself, where days of it can be <i>lost</i>, runs on
/// <see cref="TrailPay"/> (below).
/// </param>
/// <param name="TrailPay">
/// What the trail's wins have already said, once — the record nothing streak-read
/// can say. Null reads as <c>0</c>: a fresh one. The app owns the copy: it
/// deserialises on the way in, re-points a reverted streak on the way in, and
/// persists <i>once the run settles</i> — after the post — never the engine, which
/// stays read-modify-return.
/// </param>
public sealed record JourneyFacts(
    DateTimeOffset Now,
    int? StreakDay,
    int Best,
    bool Pledged = false,
    bool CheckedIn = false,
    bool ReadToday = false,
    IReadOnlySet<int>? GoldenDays = null,
    int? Coins = null,
    bool Dailies = true,
    CoinRules? Rules = null,
    TrailPay? TrailPay = null)
{
    /// <summary>The rule set in force: <see cref="Rules"/>, or <see cref="CoinRules.V1"/> when null.</summary>
    public CoinRules RulesInForce => Rules ?? CoinRules.V1;
}
