/*
 * One page of the user's streak history as the server answers GET streaks/user?page=&limit=:
 * the rows under "data" (each read as a server streak), and the paging block's has_more flag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalneTo.Core.Streak;

namespace CalneTo.Core.Garden;

/// <summary>One page of streak rows, and whether the server has more after it.</summary>
public sealed record StreakRowsPage(IReadOnlyList<StreakRow> Rows, bool HasMore)
{
    /// <summary>The page in the answer body; null when the body is not an object with a
    /// "data" array. Rows that don't read as a streak are skipped.</summary>
    public static StreakRowsPage? Parse(string body)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(body); }
        catch (JsonException) { return null; }
        if (node is not JsonObject o || o["data"] is not JsonArray data) return null;
        var rows = data.Select(ServerStreak.From).OfType<ServerStreak>()
            .Select(s => new StreakRow(s.Id, s.StartMs, s.BeatMs, s.EndMs, s.Active)).ToList();
        return new StreakRowsPage(rows, Kip.Wire.Bool(o["pagination"]?["has_more"]));
    }
}
