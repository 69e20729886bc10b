/*
 * Holds the version put off with Later, and the version and build last celebrated. They are loaded
 * once through the read delegate at construction, then written back as one JSON object through the
 * write delegate after each change. Waiting hides a put-off version once the installed one is no
 * longer older than it.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Updates;

/// <summary>
/// Two things Ember remembers on its own: the version somebody waved off
/// with Later and the version Ember has already celebrated.
/// Read and written through whatever storage the app has, so this needs
/// no file of its own.
/// </summary>
public sealed class UpdateMemory
{
    private readonly Func<string?> _read;
    private readonly Action<string> _write;
    private string? _waiting, _celebrated;
    private int _celebratedBuild;

    public UpdateMemory(Func<string?> read, Action<string> write)
    {
        _read = read;
        _write = write;
        // Loaded only here, so read is called once and later changes in the storage are not seen.
        Load();
    }

    /// <summary>Nowhere to keep it: everything forgotten at exit.</summary>
    public static UpdateMemory InMemory()
    {
        // Captured by both lambdas and starting at null, so a new in-memory instance remembers
        // nothing.
        string? text = null;
        return new(() => text, t => text = t);
    }

    /// <summary>What Later asked for, while it’s still newer than
    /// installed.</summary>
    public string? Waiting(string current) =>
        _waiting is { } latest && AppVersionOrder.IsNewer(latest, current) ? latest : null;

    /// <summary>Remembers one Later.</summary>
    public void KeepWaiting(string version)
    {
        // Skips the write when the same version is put off again.
        if (_waiting == version)
            return;
        _waiting = version;
        Save();
    }

    /// <summary>The version Ember has already celebrated; <c>null</c> on
    /// the first launch after installing.</summary>
    public string? Celebrated => _celebrated;

    /// <summary>The build that celebration stands for; zero when it was
    /// never written down.</summary>
    public int CelebratedBuild => _celebratedBuild;

    /// <summary>Remembers that Ember celebrated this installation.</summary>
    public void Celebrate(string version, int build)
    {
        _celebrated = version;
        _celebratedBuild = build;
        Save();
    }

    private void Load()
    {
        try
        {
            var text = _read();
            // Empty, missing or non-object text leaves every field at its default. Only
            // JsonException is caught, so a read delegate that throws fails the constructor.
            if (text is null || text.Length == 0 || JsonNode.Parse(text) is not JsonObject doc)
                return;
            _waiting = Text(doc["waiting"]);
            _celebrated = Text(doc["celebrated"]);
            // A missing value, a non-number, or a number that doesn't read as an int falls back to
            // zero.
            _celebratedBuild = doc["celebratedBuild"] is JsonValue build
                && build.GetValueKind() == JsonValueKind.Number
                && build.TryGetValue<int>(out int n) ? n : 0;
        }
        catch (JsonException) { }
    }

    private void Save()
    {
        var doc = new JsonObject();
        // Absent fields are omitted rather than written as null; the build is always written, zero
        // included.
        if (_waiting is not null)
            doc["waiting"] = _waiting;
        if (_celebrated is not null)
            doc["celebrated"] = _celebrated;
        doc["celebratedBuild"] = _celebratedBuild;
        _write(doc.ToJsonString());
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>() : null;
}
