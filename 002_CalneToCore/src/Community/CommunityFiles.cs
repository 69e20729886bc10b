/*
 * Loads and saves JSON documents by name through caller-supplied read and write functions; Memory
 * backs those functions with a dictionary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Community;

// Reads and writes named JSON files through the given reader and writer.
public sealed class CommunityFiles(Func<string, string?> read, Action<string, string> write)
{
    public static CommunityFiles Memory()
    {
        var files = new Dictionary<string, string>();

        return new CommunityFiles(n => files.GetValueOrDefault(n), (n, t) => files[n] = t);
    }

    public JsonNode? Read(string name)
    {
        try
        {
            var text = read(name);

            // Missing or empty text reads as null, and so does malformed JSON; exceptions thrown
            // by the reader itself still propagate.
            return text is { Length: > 0 } ? JsonNode.Parse(text) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Write(string name, JsonNode value) => write(name, value.ToJsonString());
}
