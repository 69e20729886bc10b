/*
 * Keeps try-on state as plain dictionaries from place to Pick. Choose toggles a pick, Tried lays
 * the hovered pick over the chosen ones, and Shown reads the result per place, falling back to the
 * worn piece and then to the grape colour. Opening and OpenOnDrop ask ShopLogic.Drop for the
 * current drop and open on that piece's tab; OpenOnDrop also returns a pick that tries the piece
 * on. Frame gives each place fixed drawing bounds, with one shared fallback.
 */
namespace CalneTo.Core.Kip;

/// <summary>
/// Try-on picks for the mirror: the tab to open on, choosing and hovering, what
/// each place shows, and the frame each place is drawn in.
/// </summary>
public static class ShopPicks
{
    /// <summary>The frame a place's piece is drawn in.</summary>
    public static (double X, double Y, double W, double H) Frame(string place) => place switch
    {
        "head" => (6, -34, 248, 248),
        "eyes" => (46, 104, 168, 168),
        "neck" => (18, 112, 224, 176),
        "back" => (-26, -30, 312, 312),
        "hold" => (-6, -24, 300, 300),
        "aura" => (-34, -64, 328, 328),
        "colour" => (-4, -6, 268, 268),
        _ => (-10, -40, 280, 290),                                    // trick, and anything shipped later
    };

    /// <summary>The frame the hero piece is drawn in.</summary>
    public static readonly (double X, double Y, double W, double H) Hero = (-24, -46, 308, 308);

    /// <summary>The tab to open on: the current drop's tab, or the head.</summary>
    public static string Opening(IReadOnlyList<KipItem> shelf, IReadOnlySet<string> owned, DateTimeOffset now)
        => ShopLogic.Drop(shelf, owned, now) is var d && d != null ? MirrorLogic.TabOf(d.Value.Item1) : "head";

    /// <summary>The current drop's tab together with a pick that tries it on; null
    /// when there is no drop.</summary>
    public static (string Place, Pick Pick)? OpenOnDrop(IReadOnlyList<KipItem> shelf, IReadOnlySet<string> owned, DateTimeOffset now)
        => ShopLogic.Drop(shelf, owned, now) is var d && d != null
            ? (MirrorLogic.TabOf(d.Value.Item1), Pick.Of(d.Value.Item1.Id))
            : null;

    // MARK: picks

    /// <summary>Sets the pick for a place; picking what is already worn, or the same
    /// pick twice, clears it instead.</summary>
    public static Dictionary<string, Pick> Choose(IReadOnlyDictionary<string, Pick> picks, Pick pick, string place, KipLook? look)
    {
        // Worn hides the default colour, so a look wearing grape reads as nothing worn in the
        // colour place.
        var wornNow = MirrorLogic.Worn(place, look);
        // A piece pick is already on when it is worn here, or when it is grape in the colour place
        // with nothing else worn. An empty pick is already on when the place is bare. For example,
        // with grape worn, picking grape for colour counts as on.
        var alreadyOn = pick.Piece is { } id ? wornNow.Contains(id) || (place == "colour" && id == "grape" && wornNow.Count == 0) : wornNow.Count == 0;
        // Copying leaves the caller's picks untouched.
        var chosen = new Dictionary<string, Pick>(picks);
        // In either case the place's pick is removed, so choosing the same thing again falls back
        // to the saved look.
        if (alreadyOn || (picks.TryGetValue(place, out var current) && current == pick)) chosen.Remove(place);
        else chosen[place] = pick;
        return chosen;
    }

    /// <summary>The picks with the hovered pick laid over them.</summary>
    public static Dictionary<string, Pick> Tried(IReadOnlyDictionary<string, Pick> picks, (string Place, Pick Pick)? hovered)
    {
        var tried = new Dictionary<string, Pick>(picks);
        // The hovered pick replaces that place's pick only in the copy, so ending the hover
        // restores the chosen picks.
        if (hovered is { } h) tried[h.Place] = h.Pick;
        return tried;
    }

    /// <summary>What a place shows: the tried piece (nothing for an empty pick),
    /// otherwise what is worn, otherwise the default colour in the colour place.</summary>
    public static KipItem? Shown(string place, IReadOnlyDictionary<string, Pick> tried, IReadOnlyList<KipItem> shelf, KipLook? look)
        => tried.TryGetValue(place, out var p)
            ? (p.Piece is { } id ? shelf.FirstOrDefault(i => i.Id == id) : null)
            : (MirrorLogic.Worn(place, look) is [var worn, ..]
                ? shelf.FirstOrDefault(i => i.Id == worn)
                : place == "colour" ? shelf.FirstOrDefault(i => i.Id == "grape")
                : null);
}
