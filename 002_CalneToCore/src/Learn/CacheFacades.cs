/*
 * Keeps catalogs and lessons as files on the shared LearnV2Files disk, where a missing disk, an
 * unreadable file or a failed write counts as a miss or a false result, never an error. Catalogs
 * sit one per language under catalog/. Lessons sit under lessons/ beside an index.json holding
 * each file's ETag, last-open time and size. LearnLessonCache rebuilds that index from the folder
 * listing on every read and rewrites all of it after each change. A file that fails to parse is
 * removed when read, and LearnOwnerFile keeps the account in owner.json.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Learn;

/// <summary>One cached catalog per language.</summary>
public sealed class LearnCatalogCache
{
    LearnV2Files files;
    public LearnCatalogCache(LearnV2Files files) => this.files = files;

    /// <summary>
    /// The file is named by Safe, so two languages that Safe maps to the same text share one file.
    /// </summary>
    static string Path(string lang) => "catalog/" + LearnV2Files.Safe(lang) + ".json";

    public LearnCatalog? Load(string lang)
    {
        var disk = files.Disk;
        if (disk is null) return null;
        if (disk.Read(Path(lang)) is not { } bytes) return null;
        // A file that fails to parse is deleted so later loads do not retry it, while an empty
        // catalog stays on disk but is reported as a miss.
        if (LearnV2Parse.Catalog(bytes) is not { } catalog) { disk.Remove(Path(lang)); return null; }
        return catalog.IsEmpty ? null : catalog;
    }

    /// <summary>
    /// The raw bytes are stored unparsed, so a bad body is only caught, and removed, by a later
    /// Load.
    /// </summary>
    public bool Save(byte[] raw, string lang) => files.Disk?.Write(Path(lang), raw) ?? false;

    public bool Delete(string lang)
    {
        var disk = files.Disk;
        // Exists is checked first because Remove reports nothing, so false means there was nothing
        // to delete.
        if (disk is null || !disk.Exists(Path(lang))) return false;
        disk.Remove(Path(lang));
        return true;
    }

    public void Clear() => files.Disk?.Remove("catalog");
}

/// <summary>A lesson has one valid key, ETag, and access time. Bytes are derived from disk.</summary>
public sealed class LearnLessonCache
{
    /// <param name="Bytes">Derived from the disk listing when reading.</param>
    public sealed record Entry(string? ETag, long OpenedAt, long Bytes);

    LearnV2Files files;
    public LearnLessonCache(LearnV2Files files) => this.files = files;

    const string Folder = "lessons";
    const string IndexName = "index.json";

    /// <summary>
    /// The double underscores between the Safe slug, the Safe language and the tier are what Delete
    /// matches on.
    /// </summary>
    public static string Name(string slug, string lang, bool warrior) =>
        $"{LearnV2Files.Safe(slug)}__{LearnV2Files.Safe(lang)}__{LearnV2Rules.Tier(warrior)}.json";

    /// <remarks>An own-tier miss falls through to the other tier: a warrior opens what a guest saved.</remarks>
    public LearnLesson? Get(string slug, string lang, bool warrior, long now, bool touch = true)
    {
        // The caller's tier is tried first, then the other, and each hit is checked by Servable
        // against the caller's warrior flag, not against the tier it was saved under.
        foreach (var tier in new[] { warrior, !warrior })
        {
            var name = Name(slug, lang, tier);
            if (ReadLesson(name) is { } lesson && LearnV2Rules.Servable(lesson, warrior))
            {
                // Only OpenedAt changes, which is the time eviction in Save sees, and passing
                // touch as false leaves that order alone.
                if (touch)
                {
                    var index = ReadIndex();
                    if (index.TryGetValue(name, out var entry)) { index[name] = entry with { OpenedAt = now }; WriteIndex(index); }
                }
                return lesson;
            }
        }
        return null;
    }

    /// <summary>Reads the own tier only: warrior never serves a guest entry.</summary>
    public (LearnLesson Lesson, string? ETag)? Own(string slug, string lang, bool warrior)
    {
        var name = Name(slug, lang, warrior);
        if (ReadLesson(name) is not { } lesson || !LearnV2Rules.Servable(lesson, warrior)) return null;
        return (lesson, ReadIndex().GetValueOrDefault(name)?.ETag);
    }

    /// <summary>Saving one tier removes the other, so the pair is held only once.</summary>
    public bool Save(byte[] raw, string slug, string lang, bool warrior, string? etag, long now)
    {
        var disk = files.Disk;
        if (disk is null) return false;
        var name = Name(slug, lang, warrior);
        // The body is written before the index is read, so a failed write returns false and leaves
        // the index unchanged.
        if (!disk.Write(Folder + "/" + name, raw)) return false;
        // Because the listing already holds the new file, the assignment below replaces whatever
        // entry it got with the fresh ETag, the current time and the body size.
        var index = ReadIndex();
        var other = Name(slug, lang, !warrior);
        // Dropping the other tier's file and entry keeps at most one tier per slug and language.
        disk.Remove(Folder + "/" + other);
        index.Remove(other);
        index[name] = new Entry(etag, now, raw.Length);
        var cached = index.Select(p => new LearnCachedFile(p.Key, p.Value.Bytes, p.Value.OpenedAt)).ToList();
        // The just-saved name goes in its own list, and every name Evict returns loses its file
        // and its entry before the index is written once.
        foreach (var evicted in LearnLessonLru.Evict(cached, new HashSet<string> { name }, 40, 4194304L))
        {
            disk.Remove(Folder + "/" + evicted);
            index.Remove(evicted);
        }
        WriteIndex(index);
        return true;
    }

    /// <remarks>A 304 proves an unchanged body; the original ETag must survive the revalidation.</remarks>
    public void KeepETag(string? etag, string slug, string lang, bool warrior)
    {
        // Only an entry that already exists is updated, and its OpenedAt is left as it was.
        if (etag is null) return;
        var name = Name(slug, lang, warrior);
        var index = ReadIndex();
        if (!index.TryGetValue(name, out var entry)) return;
        index[name] = entry with { ETag = etag };
        WriteIndex(index);
    }

    /// <summary>Removes every tier and rendering of one slug.</summary>
    public void Delete(string slug)
    {
        var disk = files.Disk;
        if (disk is null) return;
        var prefix = LearnV2Files.Safe(slug) + "__";
        var index = ReadIndex();
        // The matching keys are copied first because the loop removes entries from the same
        // dictionary.
        foreach (var name in index.Keys.Where(n => n.StartsWith(prefix, StringComparison.Ordinal)).ToList())
        {
            disk.Remove(Folder + "/" + name);
            index.Remove(name);
        }
        WriteIndex(index);
    }

    public void Clear() => files.Disk?.Remove(Folder);

    LearnLesson? ReadLesson(string name)
    {
        var disk = files.Disk;
        // The parse failure removes the file but not its index entry, which the next ReadIndex
        // drops because the file is no longer listed.
        if (disk?.Read(Folder + "/" + name) is not { } bytes) return null;
        if (LearnV2Parse.Lesson(bytes) is { } lesson) return lesson;
        disk.Remove(Folder + "/" + name);
        return null;
    }

    /// <summary>Only listed files are held. A lost index is rebuilt from the
    /// listing, so a file on disk is never stranded.</summary>
    public Dictionary<string, Entry> ReadIndex()
    {
        var files = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var disk = this.files.Disk;
        if (disk is null) return files;

        var recorded = new Dictionary<string, Entry>(StringComparer.Ordinal);
        if (disk.Read(Folder + "/" + IndexName) is { } raw &&
            LearnJson.Parse(raw) is JsonObject root)
        {
            // When Try yields null, no recorded entry is used and every listed file is treated as
            // unrecorded.
            foreach (var entry in LearnJson.Try(() => root
                         .Select(p => (Name: p.Key, Entry: new Entry(
                             LearnJson.String(LearnJson.Object(p.Value), "etag"),
                             LearnJson.RequiredLong(LearnJson.Object(p.Value), "openedAt"),
                             LearnJson.RequiredLong(LearnJson.Object(p.Value), "bytes")))).ToList())
                     ?? [])
                recorded[entry.Name] = entry.Entry;
        }

        // A recorded name with no file is dropped, and Bytes always comes from the listing. A file
        // with no record gets a null ETag and its modified time as OpenedAt.
        foreach (var file in disk.List(Folder))
        {
            // Leftovers such as a name ending in .json.tmp, and the index itself, are not lessons.
            if (!file.Name.EndsWith(".json", StringComparison.Ordinal) || file.Name == IndexName) continue;
            files[file.Name] = recorded.TryGetValue(file.Name, out var e)
                ? e with { Bytes = file.Bytes }
                : new Entry(ETag: null, OpenedAt: file.ModifiedMs, Bytes: file.Bytes);
        }
        return files;
    }

    void WriteIndex(Dictionary<string, Entry> index)
    {
        var json = new JsonObject();
        // Ordinal key order makes the same index always produce the same bytes.
        foreach (var (name, entry) in index.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var value = new JsonObject();
            if (entry.ETag is not null) value["etag"] = entry.ETag;   // a missing value omits the field
            value["openedAt"] = entry.OpenedAt;
            value["bytes"] = entry.Bytes;
            json[name] = value;
        }
        files.Disk?.Write(Folder + "/" + IndexName, Encoding.UTF8.GetBytes(json.ToJsonString()));
    }
}

/// <summary>The learner's own account as saved on disk.</summary>
public sealed class LearnOwnerFile
{
    LearnV2Files files;
    public LearnOwnerFile(LearnV2Files files) => this.files = files;

    public LearnAccount? Read()
    {
        // A missing file, bad JSON, a root that is not an object, or a null from Try all give
        // null.
        if (files.Disk?.Read("owner.json") is not { } raw ||
            LearnJson.Parse(raw) is not JsonObject o) return null;
        return LearnJson.Try(() => new LearnAccount(
            LearnJson.RequiredString(o, "id"),
            LearnJson.RequiredBool(o, "guest")));
    }

    /// <summary>
    /// Writes the two fields Read requires, and the write result is discarded.
    /// </summary>
    public void Write(LearnAccount account) => files.Disk?.Write(
        "owner.json",
        Encoding.UTF8.GetBytes(new JsonObject { ["id"] = account.Id, ["guest"] = account.Guest }.ToJsonString()));
}
