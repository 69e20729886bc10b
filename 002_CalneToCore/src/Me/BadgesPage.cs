/*
 * Builds the badge cards for the Me page and the summary that groups them. Each BadgeCell takes
 * its streak days from its kind and its rarity from its tier, and any tier other than Rare, Epic
 * or Legendary reads as Standard. Two cells are equal when their date and win lists hold the same
 * items in the same order, even if the lists are separate instances. BadgesPage gathers the earned
 * count, the total, the streak and challenge cells, and the next badge.
 */
using CalneTo.Core.Journey;
using CalneTo.Core.Moments;

namespace CalneTo.Core.Me;

/// <summary>One badge on the Me page, shown whether it's earned or still on offer.</summary>
/// <param name="Key">The badge's identity.</param>
/// <param name="Kind">What the badge is shown under — a run of days quit, or finishing a
/// challenge.</param>
/// <param name="Tier">Its standing.</param>
/// <param name="Title">What the badge is called.</param>
/// <param name="Earned">Whether the player has won it yet.</param>
/// <param name="Times">When it was earned.</param>
/// <param name="ToGo">How much is left to go before it is won, if known.</param>
/// <param name="Wins">The wins recorded against it.</param>
public sealed record BadgeCell(
string Key, BadgeKind Kind, BadgeTier Tier, string Title,
bool Earned, IReadOnlyList<DateTimeOffset> Times, int? ToGo, IReadOnlyList<string> Wins)
{
/// <summary>The days of a streak badge; nothing for any other kind.</summary>
public int? Days
{
get
{
// Any kind that is not a streak makes this null, so Days is null for challenge badges.
var kind = Kind as BadgeKind.Streak;
return kind != null ? kind.Days : (int?)null;
}
}

/// <summary>How the card reads, taken from the badge's tier.</summary>
public BadgeRarity Rarity => Tier switch
{
BadgeTier.Rare => BadgeRarity.Rare,
BadgeTier.Epic => BadgeRarity.Epic,
BadgeTier.Legendary => BadgeRarity.Legendary,
_ => BadgeRarity.Standard,
};

/// <summary>
/// Compares by value, including the contents of <see cref="Times"/> and
/// <see cref="Wins"/>, not which list instance holds them.
/// </summary>
public bool Equals(BadgeCell? other) =>
other is not null && Key == other.Key
&& Kind == other.Kind && Tier == other.Tier && Title == other.Title
&& Earned == other.Earned
&& ToGo == other.ToGo
&& Times.SequenceEqual(other.Times)
&& Wins.SequenceEqual(other.Wins);

/// <summary>
/// Hashes only fields that Equals also compares, so cells that are equal by list contents still get
/// the same hash.
/// </summary>
public override int GetHashCode() =>
System.HashCode.Combine(Key, Earned, ToGo);
}

/// <summary>What the Me page's badge section shows — how many have been earned out of
/// the total, the streak badges and the challenge badges, and the one to work towards
/// next, if any.</summary>
public sealed record BadgesPage(
int Earned, int? Total,
IReadOnlyList<BadgeCell> Streaks, IReadOnlyList<BadgeCell> Challenges, BadgeCell? Next);
