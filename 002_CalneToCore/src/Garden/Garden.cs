/*
 * Immutable records that carry a garden reading: each plant's days and end, the facts taken at one
 * clock reading, and whether a read produced facts or failed offline. Equality on facts compares
 * plants by content, so repeated reads of an unchanged garden compare equal.
 */
namespace CalneTo.Core.Garden;

/// <param name="Days">Full days held.</param>
/// <param name="EndedAt">Present once the plant has ended.</param>
public sealed record GardenPlant(int Days, DateTimeOffset? EndedAt, DateTimeOffset? StartedAt = null);

/// <param name="Now">The clock reading the facts were taken at.</param>
/// <param name="Plants">The garden's plants.</param>
/// <param name="EmberDay">The scorched calendar day, or <c>0</c> when there is none.</param>
/// <param name="EmberWear">Wear captured with the ember.</param>
/// <param name="SavedAt">When the facts were saved, if known.</param>
public sealed record GardenFacts(
    DateTimeOffset Now,
    IReadOnlyList<GardenPlant> Plants,
    int EmberDay = 0,
    int EmberWear = 0,
    DateTimeOffset? SavedAt = null)
{
    /// <summary>Plants compare by content, so two reads of the same garden are equal.</summary>
    public bool Equals(GardenFacts? other) =>
        other is not null
        && Now == other.Now
        && EmberDay == other.EmberDay
        && EmberWear == other.EmberWear
        && SavedAt == other.SavedAt
        && Plants.SequenceEqual(other.Plants);

    /// <summary>
    /// Hashes only the plant count, not the plants. Equal facts still hash alike, because equal
    /// sequences have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Now, Plants.Count, EmberDay, EmberWear, SavedAt);
}

/// <param name="Got">The read, or null when there is none.</param>
/// <param name="Offline">Whether the failed read was for want of a network.</param>
public sealed record GardenRead(GardenFacts? Got, bool Offline = false)
{
    /// <summary>
    /// A successful read always reports Offline as false.
    /// </summary>
    public static GardenRead Of(GardenFacts facts) => new(facts);

    /// <summary>
    /// Carries no facts; the flag only tells whether the failure came from having no network.
    /// </summary>
    public static GardenRead Failed(bool offline) => new(null, offline);
}

/// <param name="Snapshot">The shared garden; null when there is none.</param>
/// <param name="YourDay">The wearer's full days, when known.</param>
public sealed record EveryoneFacts(DateTimeOffset Now, GardenSnapshot? Snapshot, int? YourDay);
