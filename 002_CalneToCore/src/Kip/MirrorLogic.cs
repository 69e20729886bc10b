/*
 * Decides how the cosmetic shelf is laid out and what touching a piece does. Tabs groups pieces
 * with TabOf and orders each tab by Rank, price and sort order. CaptionOf and Dim derive a piece's
 * label from the same Facts, and Action runs a similar chain of checks to turn a pick into a
 * MirrorAction or nothing. Worn and Trying turn the saved look plus try-on picks into what is
 * displayed. Every method reads a shelf list and a Facts snapshot and returns new values without
 * changing its inputs.
 */
namespace CalneTo.Core.Kip;

/// <summary>What touching a place of the mirror does.</summary>
public sealed record MirrorAction(
    MirrorActionKind Kind,
    int Day = 0,               // Opens, Gate
    int Price = 0,             // Opens, Buy
    int ToGo = 0,              // Save
    bool Saving = false,       // Save — this piece is what you are saving for
    IReadOnlyList<string>? Slots = null) // TakeOff
{
    /// <summary>
    /// Kinds that carry no data share one instance each; the custom Equals still compares by value,
    /// so a freshly built Wear equals this one.
    /// </summary>
    public static readonly MirrorAction Wear = new(MirrorActionKind.Wear);
    /// <summary>
    /// Used for an unowned Warrior piece, which cannot be bought with coins here.
    /// </summary>
    public static readonly MirrorAction WarriorPiece = new(MirrorActionKind.Warrior);
    public static readonly MirrorAction Closed = new(MirrorActionKind.Closed);

    /// <summary>
    /// The slots are carried only for TakeOff; Action passes the single place that was touched.
    /// </summary>
    public static MirrorAction TakeOff(params string[] slots) => new(MirrorActionKind.TakeOff, Slots: slots);
    /// <summary>
    /// Carries both the opening day and the price for a piece that is not open yet.
    /// </summary>
    public static MirrorAction OpensAt(int day, int price) => new(MirrorActionKind.Opens, Day: day, Price: price);
    /// <summary>
    /// Carries only the day, taken from TrailDay or else OpensAt.
    /// </summary>
    public static MirrorAction GateAt(int day) => new(MirrorActionKind.Gate, Day: day);
    /// <summary>
    /// toGo is the shortfall, which Action computes as price minus balance; saving marks this piece
    /// as the coin goal.
    /// </summary>
    public static MirrorAction SaveFor(int toGo, bool saving) => new(MirrorActionKind.Save, ToGo: toGo, Saving: saving);
    public static MirrorAction BuyFor(int price) => new(MirrorActionKind.Buy, Price: price);

    /// <summary>Slots compare by content; a missing list equals an empty one.</summary>
    public bool Equals(MirrorAction? other) =>
        other is not null && Kind == other.Kind && Day == other.Day && Price == other.Price
        && ToGo == other.ToGo && Saving == other.Saving
        && (Slots ?? Array.Empty<string>()).SequenceEqual(other.Slots ?? Array.Empty<string>());

    /// <summary>
    /// Slots is left out of the hash so that a null list and an empty one, which Equals treats as
    /// equal, also hash the same.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Day, Price, ToGo, Saving);
}

/// <summary>
/// The shop's rules for the mirror: which tab a piece belongs on, how a tab is
/// ordered, what a piece's caption says and what touching it does.
/// </summary>
public static class MirrorLogic
{
    // MARK: shelves and tabs

    /// <summary>The tab a piece belongs on: its slot when the catalogue orders that
    /// slot, otherwise the catalogue's place for its id, falling back to the slot.</summary>
    public static string TabOf(KipItem item) =>
        EmberCatalogue.Order.Contains(item.Slot)
            ? item.Slot
            : EmberCatalogue.Place(item.Id) ?? item.Slot;

    /// <summary>The tabs in catalogue order, leaving out places nothing on the shelf
    /// lands on; within a tab pieces go by rank, then price, then sort order.</summary>
    public static IReadOnlyList<Tab> Tabs(IReadOnlyList<KipItem> shelf, Facts f)
    {
        // Pieces are bucketed by TabOf; a bucket whose key is not in EmberCatalogue.Order is never
        // read below, so its pieces get no tab.
        var byPlace = shelf.GroupBy(TabOf).ToDictionary(g => g.Key, g => g.ToList());
        var tabs = new List<Tab>();
        // Walking EmberCatalogue.Order rather than the groups fixes the tab order to the catalogue
        // and skips places with no pieces.
        tabs.AddRange(EmberCatalogue.Order
            .Where(place => byPlace.TryGetValue(place, out var has) && has.Count > 0)
            .Select(place =>
            {
                var items = new List<KipItem>();
                // Rank comes first, then price with a missing price counted as 0, then Sort; two
                // open pieces priced 50 and 30 both rank 2, so the 30 piece comes first.
                items.AddRange(byPlace[place]
                    .OrderBy(i => Rank(i, f))
                    .ThenBy(i => i.Price ?? 0)
                    .ThenBy(i => i.Sort));
                return new Tab(place, items.AsReadOnly());
            }));
        return tabs.AsReadOnly();
    }

    /// <summary>Worn first, then owned, then what is open to buy, then what opens
    /// later, then trail, badge and milestone pieces, and Warrior pieces last.</summary>
    public static int Rank(KipItem item, Facts f) =>
        IsWorn(item, f.Look) ? 0
        : IsMine(item, f) ? 1
        : item.Kind == "warrior" ? 5
        : item.Kind is "trail" or "badge" or "milestone" ? 4
        : (item.OpensAt ?? 0) <= f.Best ? 2
        : 3;

    // MARK: dressing the table

    /// <summary>Whether the look wears this piece; without a look only the free
    /// colour counts as worn.</summary>
    public static bool IsWorn(KipItem item, KipLook? look)
        => look is not null ? look[item.Slot] == item.Id : item.Kind == "free" && item.Slot == "colour";

    /// <summary>Owned, free, or a Warrior piece once the Warrior piece is earned.</summary>
    public static bool IsMine(KipItem item, Facts f)
        => f.Owned.Contains(item.Id)
            || item.Kind == "free"
            || (item.Kind == "warrior" && f.Warrior);

    /// <summary>What the look wears in a place, or nothing when that is the default colour.</summary>
    public static IReadOnlyList<string> Worn(string place, KipLook? look)
        => look?[place] is { } placed && placed != "grape"
            ? new[] { placed }
            : Array.Empty<string>();

    /// <summary>The look with the picks laid over it: a pick of a known piece goes on
    /// that piece's slot, an empty pick clears its place.</summary>
    public static KipLook Trying(IReadOnlyDictionary<string, Pick> picks, KipLook? look, IReadOnlyList<KipItem> shelf)
    {
        // With no saved look, trying starts from the default: grape as the colour and every other
        // place empty.
        var trying = look ?? new KipLook("grape", null, null, null, null, null);
        // Picks are applied in the dictionary's enumeration order, so when two picks land on the
        // same slot the one enumerated later wins.
        foreach (var (place, pick) in picks)
        {
            if (pick.Piece is { } id)
            {
                // A piece goes on its own slot, which can differ from the place the pick is keyed
                // under; an id not on the shelf is skipped and leaves the look unchanged.
                if (shelf.FirstOrDefault(i => i.Id == id) is { } piece)
                    trying = trying.With(piece.Slot, id);
            }
            else
                trying = trying.With(place, null);
        }
        return trying;
    }

    // MARK: captions

    /// <summary>What the button under a piece says.</summary>
    public static Caption CaptionOf(KipItem item, Facts f)
        => IsWorn(item, f.Look) ? new Caption(CaptionKind.On, 0)
            : item.Kind == "free" ? new Caption(CaptionKind.Free, 0)
            : IsMine(item, f) ? new Caption(CaptionKind.Yours, 0)
            : item.Kind == "warrior" ? new Caption(CaptionKind.Warrior, 0)
            : item.Kind is "trail" or "badge" or "milestone"
                ? new Caption(CaptionKind.Gate, item.TrailDay ?? item.OpensAt ?? 0)
            : item.OpensAt is { } opens && opens > f.Best
                ? new Caption(CaptionKind.Opens, opens)
            : new Caption(CaptionKind.Price, item.Price ?? 0);

    /// <summary>Whether the piece is shown faded because it cannot be bought now.</summary>
    public static bool Dim(KipItem item, Facts f)
        => CaptionOf(item, f).Kind is CaptionKind.Gate or CaptionKind.Opens or CaptionKind.Out;

    // MARK: what a touch does

    /// <summary>What touching a place does, or <b>null</b> when it does nothing.</summary>
    public static MirrorAction? Action(Pick? pick, string place, IReadOnlyList<KipItem> shelf, Facts f)
    {
        // No pick means the place was never touched, so the touch does nothing.
        if (pick is not Pick p) return null;
        // An empty pick offers TakeOff only when something other than the default colour is worn
        // there. A piece pick gives null when the id is unknown or already worn. Owned pieces are
        // worn, gated kinds report their day, and an unpriced piece does nothing. A piece opening
        // after Best reports its day and price before coins are checked. A closed shop gives
        // Closed. With price 120 and balance 80 the result is SaveFor(40, …), and a balance equal
        // to the price buys.
        return p.Piece is not { } id
            ? (Worn(place, f.Look).Count > 0 ? MirrorAction.TakeOff(place) : null)
            : (shelf.FirstOrDefault(i => i.Id == id) is not { } item || IsWorn(item, f.Look)
                ? null
                : IsMine(item, f) ? MirrorAction.Wear
                : item.Kind == "warrior" ? MirrorAction.WarriorPiece
                : item.Kind is "trail" or "badge" or "milestone"
                    ? MirrorAction.GateAt(item.TrailDay ?? item.OpensAt ?? 0)
                : item.Price is not { } price
                    ? null
                : (item.OpensAt is { } opens && opens > f.Best)
                    ? MirrorAction.OpensAt(opens, price)
                : f.Coins is not { } coins
                    ? null
                : !coins.ShopOpen
                    ? MirrorAction.Closed
                : coins.Balance < price
                    ? MirrorAction.SaveFor(price - coins.Balance, coins.Goal?.Item == item.Id)
                : MirrorAction.BuyFor(price));
    }

    /// <summary>One tab of the shelf and its pieces in order.</summary>
    public sealed record Tab(string Place, IReadOnlyList<KipItem> Items)
    {
        /// <summary>Every place but the colour and the trick can be left empty.</summary>
        public bool TakesNone => Place is not ("colour" or "trick");
    }

    /// <summary>What the rules need to know about you.</summary>
    public sealed record Facts(KipLook? Look, IReadOnlySet<string> Owned, bool Warrior, int Best, KipCoins? Coins, DateTimeOffset Now);
}
