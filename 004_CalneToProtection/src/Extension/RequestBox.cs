/*
 * Stores pending add-on requests as one JSON file per request in a folder per SID, and hands them
 * back by id. Keep writes a file whose name, a zero-padded UTC tick count plus a Guid, becomes the
 * request's id. Waiting reads the files back in name order and puts that id on each, Done deletes
 * by id, and Count reports what is on disk. Every disk step runs under one lock per instance, and
 * both the SID and each id are matched against a regex before either is joined into a path.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CalneTo.Core.Extension;

namespace CalneTo.Protection.Extension;

/// <summary>
/// The server's half of the hand off box: the requests waiting for one named person, kept until they are done.
///
/// <para>Each person gets a folder of their own under the box, named by their SID. A request is written as it is,
/// without an id; the id it is read back under is its file name.</para>
///
/// <para><b>Filenames are ids, and ids are validated before they touch the disk.</b> The id in a name is matched
/// against the box's own shape before it resolves to anything, and the person the path sits under is matched
/// against a SID's shape, so no separator can reach a path join.</para>
///
/// <para>Publish is write to a temporary name and then move: a reader never sees a half written file. A surplus
/// is dropped rather than buffered.</para>
/// </summary>
public sealed partial class RequestBox
{
    /// <summary>
    /// Root under which each SID gets its own subfolder; it is assigned only in the constructor.
    /// </summary>
    private string _folder;
    /// <summary>
    /// The cap Keep compares against the file count; twice this value also bounds how many ids Done
    /// looks at, so the default of 64 gives 128.
    /// </summary>
    private int _mostPerPerson;
    /// <summary>
    /// Serializes every read, write and delete on this instance, so Keep's count check and its
    /// write can't interleave with another call on the same box.
    /// </summary>
    private readonly System.Threading.Lock _gate;

    /// <param name="folder">The box itself.</param>
    /// <param name="mostPerPerson">
    /// What one person may hold unanswered at once; an ask past it is not kept rather than waited on.
    /// </param>
    public RequestBox(string folder, int mostPerPerson = 64)
    {
        _folder = folder;
        _mostPerPerson = mostPerPerson;
        _gate = new();
    }

    /// <summary>Hold a request, as it is, without an id.</summary>
    /// <param name="person">
    /// The SID of the person the request is for; anything but a well formed SID is not held.
    /// </param>
    /// <returns>
    /// The id the request is held under, or <see langword="null"/> when it isn't held: because it is a log note,
    /// because there was no well formed person, or because the disk or this person's own count said no.
    /// </returns>
    public string Keep(string person, HostRequest request, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);

        //  A log note is not held here
        if(request.Kind is HostRequestKind.Log)
            return null;

        // A person that isn't a well formed SID yields null here, and the request is dropped
        // rather than thrown on.
        var mine = PersonFolder(person);
        if(mine == null)
            return null;

        //  Ticks first, so the box reads back in the order things were asked, by sorting
        var stamp = $"{now.UtcTicks:D19}-{Guid.NewGuid():N}";

        using(_gate.EnterScope())
        {
            try
            {
                // A person's folder is created only when something is first kept for them; Files
                // treats a missing folder as empty.
                Directory.CreateDirectory(mine);

                //  The number is read here, under the lock, from what is on the disk.
                if(Files(mine).Count >= _mostPerPerson)
                    return null;

                //  One move at the end rather than a write in place: a line read half written is a line that
                //  can't be parsed.
                var name = Path.Combine(mine, stamp + ".json");
                // Example: ticks 638000000000000000 pad to 0638000000000000000, so the file name
                // is that, a dash, 32 lowercase hex digits and .json. The temporary name ends in
                // .json.tmp, which IdShape rejects, so Files never counts or returns it.
                var temp = name + ".tmp";
                // The id is stripped before saving because the file name is the only place it
                // lives; Waiting puts it back on.
                File.WriteAllText(temp, JsonSerializer.Serialize(request with { Id = null }, ExtensionJson.Default.HostRequest));
                File.Move(temp, name, overwrite: true);
                // Returns the stamp rather than the path, because the stamp is the id Done
                // expects.
                return stamp;
            }
            catch(Exception e) when(e is IOException or UnauthorizedAccessException)
            { }
        }

        // Reached only when an IO or access error was caught above, so the caller sees the same
        // null as for a full box.
        return null;
    }

    /// <summary>
    /// The requests still waiting for this person, oldest first, with the id on each.
    /// </summary>
    /// <remarks>
    /// A file that won't parse, or that holds a log note, is removed rather than left there.
    /// </remarks>
    public IReadOnlyList<HostRequest> Waiting(string person)
    {
        var mine = PersonFolder(person);
        if(mine == null)
            return [];

        var found = new List<HostRequest>();

        using(_gate.EnterScope())
        {
            // Files returns names in ordinal order, and with fixed-width zero-padded ticks that is
            // the order they were kept in.
            foreach(var file in Files(mine))
            {
                var id = Path.GetFileNameWithoutExtension(file);
                HostRequest parsed = null;

                try
                {
                    // A read failure leaves parsed null just as bad JSON does, so in either case
                    // the file is deleted below.
                    parsed = JsonSerializer.Deserialize(
                        File.ReadAllText(file),
                        ExtensionJson.Default.HostRequest);
                }
                catch(Exception e) when(e is IOException or UnauthorizedAccessException or JsonException)
                { }

                if(parsed == null || parsed.Kind is HostRequestKind.Log)
                {
                    // If the delete fails, the file stays and is tried again on the next call.
                    TryDelete(file);
                    continue;
                }

                // The id comes from the file name, not from the stored JSON, which Keep wrote
                // without one.
                found.Add(parsed with { Id = id });
            }
        }

        return found;
    }

    /// <summary>How many requests this person has on the disk right now.</summary>
    public int Count(string person)
    {
        var mine = PersonFolder(person);
        if(mine == null)
            return 0;

        // Only names IdShape accepts are counted, so temporary and stray files don't count against
        // the cap.
        using(_gate.EnterScope())
            return Files(mine).Count;
    }

    /// <summary>
    /// Throw away the requests with the given ids.
    /// </summary>
    /// <param name="person">The SID the files are kept under; anything that isn't one matches nothing rather than throwing.</param>
    /// <param name="ids">The ids of the requests that are done.</param>
    /// <returns>How many were removed.</returns>
    public int Done(string person, IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);

        var mine = PersonFolder(person);
        if(mine == null)
            return 0;

        var removed = 0;

        // Duplicates are dropped before the cap, so with the default of 64 the first 128 distinct
        // ids are checked and any beyond them are ignored.
        using(_gate.EnterScope())
        {
            // The folder can only hold what admission let in, but the id list comes from the caller rather than out of the
            // folder, so an unheard of count is cut before anything is read.
            foreach(var id in ids.Distinct(StringComparer.Ordinal).Take(_mostPerPerson * 2))
            {
                //  Before the path is built: a caller that goes wrong can't be what names a file it deletes
                if(!IdShape().IsMatch(id))
                    continue;

                var file = Path.Combine(mine, id + ".json");

                // Only files that existed and were actually deleted add to the count, so an
                // unknown or already finished id adds nothing.
                if(File.Exists(file) && TryDelete(file))
                    removed++;
            }
        }

        return removed;
    }

    /// <summary>A person's own folder under the box, or <see langword="null"/> if the name isn't a SID.</summary>
    /// <remarks>
    /// The name becomes part of a path, so its shape is checked at this first point.
    /// </remarks>
    private string PersonFolder(string person)
    {
        // A null or empty name stops here, before the regex runs.
        if(person is not { Length: > 0 and <= 184 })
            return null;

        if(!SidShape().IsMatch(person))
            return null;

        // SidShape lets through only S, digits and dashes, so the result is always a single folder
        // directly under the box.
        return Path.Combine(_folder, person);
    }

    /// <summary>The requests under one person's folder, by name, which by what the names are is oldest first.</summary>
    private static List<string> Files(string mine)
    {
        // This lets Waiting, Count and Keep's check read a person who was never written for as
        // having nothing.
        if(!Directory.Exists(mine))
            return [];

        return
        [
            ..Directory.EnumerateFiles(mine, "*.json")
                       .Where(p => IdShape().IsMatch(Path.GetFileNameWithoutExtension(p)))
                       .Order(StringComparer.Ordinal),
        ];
    }

    /// <summary>
    /// Reports failure instead of throwing, so one locked or protected file doesn't stop the loop
    /// in Waiting or Done.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch(Exception e) when(e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
    //  A SID in the form Windows writes them; spelled out rather than built from the Windows only security types,
    //  which would take a platform reference into this assembly.

    [GeneratedRegex(@"^S-1-[0-9]+(-[0-9]+)+$", RegexOptions.CultureInvariant)]
    private static partial Regex SidShape();

    //  What a file name this box wrote looks like: ticks, a dash, then the 32 hex digits of a Guid

    [GeneratedRegex(@"^[0-9]{19}-[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdShape();
}
