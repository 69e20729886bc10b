/*
 * Builds the wardrobe tray's whole state in one pass from a Kip snapshot. It gives the outfit
 * shown from the look, the outfits Ember may put on, and a savings goal taken from the coins. The
 * store overload only unpacks its members into the full overload, so both give the same result for
 * the same data. TrayWords supplies the tray's fixed texts through Lang, and its Line picks the
 * sentence under the outfits by whether that list is null, empty or filled.
 */
namespace CalneTo.Core.Today;

using CalneTo.Core.Journey;
using CalneTo.Core.Kip;
using CalneTo.Core.Languages;

/// <summary>
/// Everything the tray wardrobe shows, worked out as one value: what Ember is wearing, the outfits
/// he can put on, and the goal being saved for.
/// </summary>
/// <remarks>
/// Outfits are only pieces he can wear that are owned, free, or warrior pieces for a warrior, with the
/// piece he is wearing first and the rest in shelf order. They stay null until both the state and the
/// catalogue are known. The goal is there only when the coins carry a goal with a name.
/// </remarks>
public sealed record TodayCloset(EmberWear Wear, string? Wearing, IReadOnlyList<EmberOutfit>? Outfits, TodayGoal? Goal)
{
    /// <summary>Nothing worn, nothing known, no goal.</summary>
    public static readonly TodayCloset Empty = new(EmberWear.None, null, null, null);

    /// <summary>Read one snapshot of the wardrobe.</summary>
    public static TodayCloset Of(KipState? state, KipCatalogue? catalogue, IReadOnlyList<KipItem> shelf,
        IReadOnlySet<string> owned, KipLook look, KipCoins? coins)
    {
        // Only shelf and owned are checked; state, catalogue and coins may be null, and then the
        // outfits or the goal come out null instead of failing.
        ArgumentNullException.ThrowIfNull(shelf);
        ArgumentNullException.ThrowIfNull(owned);
        // A null state counts as not a warrior, so warrior pieces are never offered before the
        // state is known.
        bool warrior = state?.Warrior ?? false;
        // This one string is both the Wearing value and the key that sorts the worn piece to the
        // front.
        string worn = EmberWardrobe.Shown(look);

        IReadOnlyList<EmberOutfit>? outfits = null;
        if (state is not null && catalogue is not null)
        {
            List<EmberOutfit> list = [];
            // OrderBy is stable and ThenBy breaks ties by Sort: with worn "b" and shelf sorts a=1,
            // b=2, c=3, the order is b, a, c. Each kept item gets the EmberWear value that
            // EmberWardrobe.Wear holds for its id.
            list.AddRange(shelf.Where(i => EmberWardrobe.CanWear(i.Id)
                    && (owned.Contains(i.Id) || i.Kind == "free" || (i.Kind == "warrior" && warrior)))
                .OrderBy(i => i.Id == worn ? 0 : 1).ThenBy(i => i.Sort)
                .Select(i => new EmberOutfit(i.Id, (EmberWear)EmberWardrobe.Wear[i.Id], i.Name)));
            // The list is wrapped rather than handed out, so a caller holding the result cannot
            // cast it back and add or remove outfits.
            outfits = new System.Collections.ObjectModel.ReadOnlyCollection<EmberOutfit>(list);
        }

        TodayGoal? goal;
        // Both Goal and GoalName must be non-null; a goal without a name yields no goal. The
        // amount held is the coin balance, and the price is the goal's.
        if (coins is { Goal: { } g, GoalName: { } gn })
            goal = new TodayGoal(gn, coins.Balance, g.Price);
        else
            goal = null;

        // The worn value is read again through WearIndex, separately from the worn id string
        // above.
        return new TodayCloset((EmberWear)EmberWardrobe.WearIndex(look), worn, outfits, goal);
    }

    /// <summary>
    /// Reads the store's own members, so the catalogue and the account agree. The store must not be null.
    /// </summary>
    public static TodayCloset Of(KipStore? kip)
    {
        // Throws on null even though the parameter is declared nullable.
        ArgumentNullException.ThrowIfNull(kip);
        return Of(kip.State, kip.Catalogue, kip.Shelf, kip.Owned, kip.Look, kip.Coins);
    }
}

/// <summary>
/// The words of the wardrobe: the title, its buttons, and the line under the outfits.
/// </summary>
public static class TrayWords
{
    /// <summary>The tray heading.</summary>
    public static string Title => Lang.T("What should Ember wear?");

    /// <summary>The button that takes his outfit off.</summary>
    public static string Nothing => Lang.T("Nothing");

    /// <summary>What a failed change says.</summary>
    public static string Failed => Lang.T("Couldn't change it. Try again.");

    /// <summary>The way into the shop.</summary>
    public static string Shop => Lang.T("More in the shop");

    /// <summary>The button that closes the tray.</summary>
    public static string Close => Lang.T("Close");

    /// <summary>The name of Today's dress control.</summary>
    public static string Dress => Lang.T("Dress Ember");

    /// <summary>
    /// The one line under the outfits: not loaded yet, nothing to wear yet, or the pieces owned.
    /// </summary>
    public static string Line(System.Collections.Generic.IReadOnlyList<EmberOutfit>? outfits) =>
        outfits is null ? Lang.T("His wardrobe hasn't loaded yet. Try again in a moment.")
        : outfits.Count == 0 ? Lang.T("He has nothing else to wear yet. Pieces come from the shop.")
        : Lang.T("The pieces you own. More come from the shop.");
}
