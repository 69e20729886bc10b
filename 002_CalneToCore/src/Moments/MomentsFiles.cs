/*
 * Stores JSON documents as text through three injected delegates that read, write and remove a
 * file by name. Memory builds an instance over a private dictionary for hosts without disk.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Moments;

/// <summary>
/// Platform-injected file access for the documents the host keeps on disk.
/// </summary>
public sealed class MomentsFiles
{
    private readonly Func<string, string?> read;
    private readonly Action<string, string> write;
    private readonly Action<string> remove;

    public MomentsFiles(Func<string, string?> read, Action<string, string> write, Action<string> remove)
    {
        this.read = read;
        this.write = write;
        this.remove = remove;
    }

    public static MomentsFiles Memory()
    {
        // Each Memory call captures its own dictionary, so contents are never shared between
        // instances, and reading an unknown name gives null.
        var files = new Dictionary<string, string>();
        return new MomentsFiles(
            n => files.GetValueOrDefault(n),
            (n, t) => files[n] = t,
            n => files.Remove(n));
    }

    /// <summary>
    /// An empty or unparseable file reads as nothing rather than a crash.
    /// </summary>
    public JsonNode? Read(string name)
    {
        try
        {
            var text = read(name);
            // Null or empty text returns null without parsing; only JsonException is caught, so
            // errors thrown by the read delegate still propagate.
            return text is { Length: > 0 } ? JsonNode.Parse(text) : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public void Write(string name, JsonNode json) => write(name, json.ToJsonString());

    public void Remove(string name) => remove(name);
}
