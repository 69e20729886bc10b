/*
 * Keeps lesson progress rows as one JSON array behind an injected read and write pair. Read parses
 * the whole text into a map keyed by slug, and Write turns the whole map back into text, so a
 * caller reads the map, changes it and writes all of it back. AtFile ties both delegates to one
 * path through LearnFolderDisk. Row and ToJson use the same key names, so a store that Write
 * produced reads back as the same rows.
 */
namespace CalneTo.Core.Learn;

using System.Text;
using System.Text.Json.Nodes;

// Local lesson progress rows, read and written whole. All JSON in it is the account's wire format verbatim,
// including the `dirty` flag.
public sealed class LearnProgressStore
{
    /// <summary>
    /// Yields the stored text, or null when nothing is stored.
    /// </summary>
    private readonly Func<string?> read;
    /// <summary>
    /// Takes the full serialized array and returns false when it refuses the write.
    /// </summary>
    private readonly Func<string, bool> write;

    // The read and the write are injected, so tests can drive the store without touching the disk.
    public LearnProgressStore(Func<string?> read, Func<string, bool> write)
    {
        this.read = read;
        this.write = write;
    }

    // A store backed by one file. A missing path reads as empty and refuses every write.
    public static LearnProgressStore AtFile(string? path)
        => new(() => path is null ? null : LearnFolderDisk.ReadText(path),
               text => path is not null && LearnFolderDisk.WriteAtomic(path, Encoding.UTF8.GetBytes(text)));

    // A missing, unreadable or corrupt store reads as empty. When a slug occurs twice, the row with the later
    // updatedAt wins.
    public IReadOnlyDictionary<string, LearnProgressRow> Read()
    {
        string? text;
        try { text = read(); } catch (IOException) { return new Dictionary<string, LearnProgressRow>(); }
        // Null and empty text both end here, before any parsing.
        if (string.IsNullOrEmpty(text)) return new Dictionary<string, LearnProgressRow>();

        // A top level that is not an array throws LearnWireException inside LearnJson.Try. When
        // Try yields null, the loop below sees no rows.
        var rows = LearnJson.Try(() => (LearnJson.Parse(Encoding.UTF8.GetBytes(text)) as JsonArray
                ?? throw new LearnWireException()).Select(n => Row(LearnJson.Object(n))).ToList());
        // The ordinal comparer keeps slugs that differ only in case as separate lessons.
        var slugs = new Dictionary<string, LearnProgressRow>(StringComparer.Ordinal);
        foreach (var row in rows ?? [])
            if (!slugs.TryGetValue(row.Slug, out var current) || row.UpdatedAt > current.UpdatedAt) slugs[row.Slug] = row;
        return slugs;
    }

    // Whole-store rewrite with ordinal-sorted slugs and a fixed JSON key order. False when the write was refused.
    public bool Write(IReadOnlyDictionary<string, LearnProgressRow> rows)
    {
        // Sorting by slug makes the same map always serialize to the same text, whatever order the
        // dictionary enumerates in.
        var array = new JsonArray(rows.Values.OrderBy(r => r.Slug, StringComparer.Ordinal).Select(r => (JsonNode?)ToJson(r)).ToArray());
        // Only these two exception types turn into false. Anything else thrown by the write
        // delegate reaches the caller.
        try { return write(array.ToJsonString()); } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// completedAt is the only key read as optional.
    /// </summary>
    private static LearnProgressRow Row(JsonObject o) => new(
        Slug: LearnJson.RequiredString(o, "slug"),
        LastStep: LearnJson.RequiredInt(o, "lastStep"),
        StepCount: LearnJson.RequiredInt(o, "stepCount"),
        StartedAt: LearnJson.RequiredLong(o, "startedAt"),
        CompletedAt: LearnJson.Long(o, "completedAt"),
        QuizCorrect: LearnJson.RequiredInt(o, "quizCorrect"),
        QuizTotal: LearnJson.RequiredInt(o, "quizTotal"),
        UpdatedAt: LearnJson.RequiredLong(o, "updatedAt"),
        Dirty: LearnJson.RequiredBool(o, "dirty"));

    // completedAt is omitted (not null) when unset.
    private static JsonObject ToJson(LearnProgressRow r)
    {
        var o = new JsonObject { ["slug"] = r.Slug, ["lastStep"] = r.LastStep,
            ["stepCount"] = r.StepCount, ["startedAt"] = r.StartedAt };
        // When completedAt is set, it lands between startedAt and quizCorrect, which keeps the key
        // order fixed.
        if (r.CompletedAt is { } completed) o["completedAt"] = completed;
        o["quizCorrect"] = r.QuizCorrect;
        o["quizTotal"] = r.QuizTotal;
        o["updatedAt"] = r.UpdatedAt;
        o["dirty"] = r.Dirty;
        return o;
    }
}
