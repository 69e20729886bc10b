/*
 * Decides which wearable piece the mascot shows, and builds new looks when items are put on or
 * taken off. Shown checks the head, eyes and neck slots in that order and returns the first id
 * found in Wear. WearIndex maps that id to its Wear number. Wearing and TakingOff each return the
 * look produced by chaining With once per slot they change.
 */
namespace CalneTo.Core.Kip;

/// <summary>Ember's wardrobe — what shows on her face.</summary>
/// <remarks>
/// What shows on her face is the first face piece she is wearing in her head,
/// eyes or neck slot (shades, bow tie, party hat, scarf), or nothing. Pure
/// function over [KipLook] so every screen renders from one rule.
/// </remarks>
public static class EmberWardrobe
{
    /// <summary>id → z-position of every piece she can wear (head/eyes/neck).</summary>
    public static readonly IReadOnlyDictionary<string, int> Wear = new Dictionary<string, int>
    {
        ["shades"] = 1,
        ["bowtie"] = 2,
        ["partyhat"] = 3,
        ["scarf"] = 4,
    };

    /// <summary>The five slots that are cleared when no item is handed to <see cref="Wearing"/>.</summary>
    public static readonly IReadOnlyList<string> PieceSlots =
        new[] { "head", "eyes", "neck", "back", "aura" };

    /// <summary>Whether <paramref name="id"/> is a wearable face piece.</summary>
    public static bool CanWear(string id) => Wear.ContainsKey(id);

    /// <summary>Whether <paramref name="id"/> has a picture to draw at all.</summary>
    public static bool CanDraw(string id) => EmberCatalogue.CanDraw(id);

    /// <summary>The id that shows on her face right now, or null for nothing.</summary>
    public static string? Shown(KipLook? look) =>
        new[] { look?.Head, look?.Eyes, look?.Neck }
            .OfType<string>().FirstOrDefault(CanWear);

    /// <summary>Where the shown piece sits in her stack, 0 when she wears none.</summary>
    public static int WearIndex(KipLook? look)
    {
        // Example: Head holds an id missing from Wear, Eyes holds "shades" and Neck holds "scarf":
        // Shown skips the head, returns "shades", and this returns 1.
        var id = Shown(look);
        return id is null ? 0 : Wear[id];
    }

    /// <summary>
    /// Wear [item] in its slot, or take every piece off when it is null.
    /// </summary>
    public static KipLook Wearing(KipItem? item, KipLook look)
    {
        if (item is null)
        {
            // A null item clears all of PieceSlots, which includes back and aura, although Shown
            // never reads those two slots.
            var cleared = look;
            foreach (var s in PieceSlots)
            {
                cleared = cleared.With(s, null);
            }

            return cleared;
        }

        // A non-null item changes only its own slot, and nothing here checks it against Wear.
        return look.With(item.Slot, item.Id);
    }

    /// <summary>Take off whatever is worn in each of <paramref name="slots"/>.</summary>
    public static KipLook TakingOff(IEnumerable<string> slots, KipLook look)
    {
        // Empty slots return the look unchanged.
        var bare = look;
        foreach (var s in slots)
        {
            bare = bare.With(s, null);
        }

        return bare;
    }
}
