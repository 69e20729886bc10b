/*
 * Reads and writes the pet's look, the shop catalogue and the point rules as JSON objects, with
 * every field optional. A look stores its colour under the key "skin", while With and the indexer
 * call that slot "colour". Catalogue and item parsing return null when a required key is missing,
 * and a catalogue keeps only the rows that parse. Rule parsing never returns null: each missing
 * number takes its constructor default.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Kip;

/// <summary>
/// One kip's look: a colour plus five optional pieces. An unset slot is null, and an
/// unset slot renders as nothing.
/// </summary>
public sealed record KipLook(string Skin = "grape", string? Head = null, string? Eyes = null, string? Neck = null,
    string? Back = null, string? Aura = null)
{
    /// <summary>
    /// Each property takes the constructor argument of the same name, so positional construction,
    /// Parse and the with-copies in With all set it. Setting "colour" to null in With puts back
    /// "grape", and an unknown slot name returns the look unchanged.
    /// </summary>
    public string Skin { get; init; } = Skin;
    public string? Head { get; init; } = Head;
    public string? Eyes { get; init; } = Eyes;
    public string? Neck { get; init; } = Neck;
    public string? Back { get; init; } = Back;
    public string? Aura { get; init; } = Aura;

    /// <summary>A look with one slot changed and every other kept.</summary>
    public KipLook With(string slot, string? id) => slot switch
    {
        "head"   => this with { Head = id },
        "eyes"   => this with { Eyes = id },
        "neck"   => this with { Neck = id },
        "back"   => this with { Back = id },
        "aura"   => this with { Aura = id },
        "colour" => this with { Skin = id ?? "grape" },
        _        => this,
    };

    /// <summary>The slot's current value, or null when it is unset or the name is wrong.</summary>
    public string? this[string slot] => slot switch
    {
        "head" => Head, "eyes" => Eyes, "neck" => Neck,
        "back" => Back, "aura" => Aura, "colour" => Skin,
        _ => null,
    };

    /// <summary>The pieces that exist, skipping the gaps.</summary>
    public IReadOnlyList<string> Pieces =>
        new[] { Skin, Head, Eyes, Neck, Back, Aura }.OfType<string>().ToList();

    /// <summary>
    /// Unset slots are written as JSON nulls, not left out, so every key is always present. Parse
    /// reads them back as unset, which makes a write followed by a read give an equal look.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["skin"] = Skin, ["head"] = Head, ["eyes"] = Eyes,
        ["neck"] = Neck, ["back"] = Back, ["aura"] = Aura,
    };

    /// <summary>
    /// Returns null rather than throwing when there is no look to read. A missing or empty
    /// colour falls back to the default one.
    /// </summary>
    public static KipLook? Parse(JsonNode? json) => json is not JsonObject o ? null : new KipLook(
        Skin:  Wire.Str(o["skin"]) is { Length: > 0 } s ? s : "grape",
        Head:  Wire.Str(o["head"]),
        Eyes:  Wire.Str(o["eyes"]),
        Neck:  Wire.Str(o["neck"]),
        Back:  Wire.Str(o["back"]),
        Aura:  Wire.Str(o["aura"]));
}

/// <summary>One row of the catalogue.</summary>
public sealed record KipItem(
    string Id, string Slot, string Kind, string Name,
    string? Tier = null, int? Price = null, int? OpensAt = null, int? TrailDay = null,
    string? DropFrom = null, string? DropUntil = null, string? DropName = null,
    bool Retired = false, int Sort = 0)
{
    /// <summary>Any piece that is not a drop: it stays on the shelf without a launch window.</summary>
    public bool Scripted => Kind != "drop";

    public static KipItem? Parse(JsonNode? json)
    {
        // An object without an id is rejected, since every other field can fall back but the id
        // cannot.
        if (json is not JsonObject o || Wire.Str(o["id"]) is not { } id) return null;
        // For example, {"id":"cap"} gives Name "cap", Slot and Kind "", Retired false and Sort 0.
        return new KipItem(
            Id: id,
            Slot: Wire.Str(o["slot"]) ?? "", Kind: Wire.Str(o["kind"]) ?? "",
            Name: Wire.Str(o["name"]) ?? id,
            Tier: Wire.Str(o["tier"]),
            Price: Wire.Int(o["price"]), OpensAt: Wire.Int(o["opens_at"]), TrailDay: Wire.Int(o["trail_day"]),
            DropFrom: Wire.Str(o["drop_from"]), DropUntil: Wire.Str(o["drop_until"]), DropName: Wire.Str(o["drop_name"]),
            Retired: Wire.Bool(o["retired"], false),
            Sort: Wire.Int(o["sort"]) ?? 0);
    }
}

/// <summary>
/// The catalogue, with its version.
/// </summary>
public sealed record KipCatalogue(string Version, IReadOnlyList<KipItem> Items)
{
    public static KipCatalogue? Parse(JsonNode? json)
    {
        // A missing items array or a missing version both make the whole catalogue null.
        if (json is not JsonObject o || o["items"] is not JsonArray items || Wire.Str(o["version"]) is not { } v)
            return null;                                      // no version, no catalogue

        var parsed = new List<KipItem>();
        // Rows whose Parse returns null are dropped and the rest keep their order. For example,
        // three rows where one lacks an id give two items.
        parsed.AddRange(items.Select(KipItem.Parse).OfType<KipItem>());
        // The list is wrapped read-only, so callers cannot add to or remove from Items.
        return new KipCatalogue(v, parsed.AsReadOnly());
    }
}

/// <summary>
/// The rule numbers, each with its default.
/// </summary>
public sealed record KipRules(int Pledge = 10, int CheckIn = 10, int Read = 5, int Golden = 5,
    int WeekNeeds = 5, int WeekBonus = 25, int CheckInOpensMin = 1080)
{
    public static KipRules Parse(JsonNode? json)
    {
        // This one default instance is returned for non-object input and also supplies each
        // fallback below, so the defaults are written only in the constructor.
        var d = new KipRules();
        if (json is not JsonObject o) return d;
        // Each key falls back on its own. For example, {"pledge":20} gives Pledge 20, and every
        // other rule keeps its default.
        return new KipRules(
            Pledge: Wire.Int(o["pledge"])             ?? d.Pledge,
            CheckIn: Wire.Int(o["checkin"])            ?? d.CheckIn,
            Read: Wire.Int(o["read"])                 ?? d.Read,
            Golden: Wire.Int(o["golden"])              ?? d.Golden,
            WeekNeeds: Wire.Int(o["week_needs"])        ?? d.WeekNeeds,
            WeekBonus: Wire.Int(o["week_bonus"])        ?? d.WeekBonus,
            CheckInOpensMin: Wire.Int(o["checkin_opens_min"]) ?? d.CheckInOpensMin);
    }
}
