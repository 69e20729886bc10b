/*
 * Maps each accessory, display, colour and trick id to the slot it occupies, and fixes the order
 * in which the slots become pickers. CanDraw and Place both read the same table, so an id is
 * drawable exactly when it has a place. An unknown id gives false and null rather than an
 * exception.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Kip;

/// <summary>
/// The Ember's accessories and displays, and where each one is worn.
/// </summary>
public static class EmberCatalogue
{
    /// <summary>
    /// Keys are matched with the default comparer, so lookups are case-sensitive. Every value here
    /// is one of the eight slots listed in Order, which means each id falls in exactly one picker.
    /// A new id needs an entry here before CanDraw or Place will report it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Places =
        new Dictionary<string, string>
        {
            ["bowtie"] = "head",         ["hibiscus"] = "head",     ["starclip"] = "head",
            ["cap"] = "head",            ["headphones"] = "head",   ["flowercrown"] = "head",
            ["bandana"] = "head",        ["crown"] = "head",        ["partyhat"] = "head",
            ["beanie"] = "head",
            ["glasses"] = "eyes",        ["shades"] = "eyes",       ["heartglasses"] = "eyes",
            ["starglasses"] = "eyes",    ["monocle"] = "eyes",      ["pixelshades"] = "eyes",
            ["scarf"] = "neck",          ["knitscarf"] = "neck",    ["marigold"] = "neck",
            ["medal"] = "neck",
            ["cape"] = "back",           ["trailpack"] = "back",
            ["balloon"] = "hold",        ["marshmallow"] = "hold",  ["cocoa"] = "hold",
            ["sprout"] = "hold",         ["lantern"] = "hold",      ["diya"] = "hold",
            ["sparkler"] = "hold",       ["umbrella"] = "hold",
            ["aura"] = "aura",           ["fireflies"] = "aura",    ["bubbles"] = "aura",
            ["notes"] = "aura",          ["petals"] = "aura",       ["snow"] = "aura",
            ["rangoli"] = "aura",        ["constellation"] = "aura",
            ["grape"] = "colour",        ["mint"] = "colour",       ["sky"] = "colour",
            ["sunset"] = "colour",       ["midnight"] = "colour",   ["lime"] = "colour",
            ["sakura"] = "colour",       ["aurora"] = "colour",     ["holi"] = "colour",
            ["golden"] = "colour",
            ["hop"] = "trick",           ["peekaboo"] = "trick",    ["twirl"] = "trick",
            ["stretch"] = "trick",       ["bounce"] = "trick",      ["heartpuff"] = "trick",
            ["juggle"] = "trick",
        };

    /// <summary>The order the pickers are built in; never a sorted order of the places.</summary>
    public static readonly IReadOnlyList<string> Order =
        ["head", "eyes", "neck", "back", "hold", "aura", "colour", "trick"];

    /// <summary>Whether the engine knows how to draw it at all.</summary>
    public static bool CanDraw(string id) => Places.ContainsKey(id);

    /// <summary>Where it is worn, or null for one this build does not know.</summary>
    public static string? Place(string id) => Places.TryGetValue(id, out string? place) ? place : null;
}
