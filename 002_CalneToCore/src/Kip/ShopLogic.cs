/*
 * Picks the limited-time item to advertise from a shelf that is already sorted.
 */
namespace CalneTo.Core.Kip;

/// <summary>
/// The shop's drop prompt.
/// </summary>
public static class ShopLogic
{
    /// <summary>
    /// The first drop on the shelf that is live now and not owned, with the
    /// whole days it has left, or null when there is none.
    /// </summary>
    public static (KipItem Item, int DaysLeft)? Drop(IReadOnlyList<KipItem> shelf, IReadOnlySet<string> owned, DateTimeOffset now)
    {
        // The shelf is walked in its given order, so the first unowned drop that is live wins, and
        // Soon and Ended drops are passed over.
        foreach (var i in shelf.Where(i => i.Kind == "drop" && !owned.Contains(i.Id)))
        {
            if (KipLogic.Drop(i, now) is { Kind: DropPhaseKind.On } p)
            {
                return (i, p.DaysLeft);
            }
        }

        return null;
    }
}
