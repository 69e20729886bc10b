/*
 * Keeps which challenge results each account has seen, as one JSON object of the form { account: {
 * id: { day, rank, seed, finished } } }. The text is read and written through the two delegates
 * given, so the store behind them is the caller's. Every read parses the whole text again. A
 * missing, empty, non-object or malformed text reads as an empty object, so notes start over
 * rather than fail.
 */
using CalneTo.Core.Kip;

namespace CalneTo.Core.Challenges;

// The seen notes, kept per account and challenge as JSON (day, rank, seed, finished), apart
// from where the text lives.
public sealed class ChallengeNotes(Func<string?> read, Action<string> write)
{
    // A store that keeps its text in memory only.
    public static ChallengeNotes Memory()
    {
        string? text = null;
        // The closure captures the local text, so each Memory store keeps its own copy for as long
        // as the store lives.
        return new ChallengeNotes(() => text, t => text = t);
    }

    private System.Text.Json.Nodes.JsonObject All()
    {
        try
        {
            var text = read();
            return text is { Length: > 0 } &&
                System.Text.Json.Nodes.JsonNode.Parse(text) is System.Text.Json.Nodes.JsonObject o
                ? o
                : [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    public SeenNote? Seen(string account, string id)
    {
        // A null account is filed under "guest". A note without a readable day counts as no note.
        if (All()[account ?? "guest"]?[id] is not System.Text.Json.Nodes.JsonObject n ||
            Wire.Int(n["day"]) is not { } day)
            return null;
        return new SeenNote(day, Wire.Int(n["rank"]),
            Wire.Bool(n["seed"], false), Wire.Bool(n["finished"], false));
    }

    /// <summary>
    /// Saw rewrites the whole text on each call, replacing only this account's entry for the id and
    /// keeping every other one.
    /// </summary>
    public void Saw(string account, string id, SeenNote note)
    {
        var all = All();
        var key = account ?? "guest";
        var a = all[key] as System.Text.Json.Nodes.JsonObject;
        if (a is null)
            all[key] = a = [];
        a[id] = new System.Text.Json.Nodes.JsonObject
        {
            ["day"] = (System.Text.Json.Nodes.JsonNode)note.Day,
            ["rank"] = (System.Text.Json.Nodes.JsonNode)note.Rank,
            ["seed"] = (System.Text.Json.Nodes.JsonNode)note.Seed,
            ["finished"] = (System.Text.Json.Nodes.JsonNode)note.Finished,
        };
        write(all.ToJsonString());
    }
}
