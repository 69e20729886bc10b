/*
 * Implements ILearnDisk over a local folder. Slash-separated paths are mapped under Root, and I/O
 * and access errors become null, false or an empty list instead of exceptions. Writes go through
 * WriteAtomic, which fills a sibling .tmp file and then moves it over the target.
 */
namespace CalneTo.Core.Learn;

public sealed record LearnDiskFile(string Name, long Bytes, long ModifiedMs);

/// <summary>A local folder: plain files, atomic writes.</summary>
public sealed class LearnFolderDisk(string root) : ILearnDisk
{
    public string Root { get; } = root;
    /// <summary>
    /// Callers use / and it is turned into the platform separator before joining with Root.
    /// </summary>
    string Full(string path) => Path.Combine(Root, path.Replace('/', Path.DirectorySeparatorChar));

    public byte[]? Read(string path)
    {
        try { return File.ReadAllBytes(Full(path)); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    public bool Write(string path, byte[] data) => WriteAtomic(Full(path), data);
    public bool Exists(string path) => File.Exists(Full(path)) || Directory.Exists(Full(path));

    public void Remove(string path)
    {
        var full = Full(path);
        try
        {
            // A folder is deleted with all its contents, which is how the caches clear a whole
            // folder in one call.
            if (Directory.Exists(full)) Directory.Delete(full, true);
            else File.Delete(full);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public IReadOnlyList<LearnDiskFile> List(string folder)
    {
        try
        {
            var dir = new DirectoryInfo(Full(folder));
            if (!dir.Exists) return [];
            // Only files directly in the folder are listed, with the last write time in UTC
            // converted to Unix milliseconds.
            return [.. dir.EnumerateFiles().Select(
                f => new LearnDiskFile(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds()))];
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    /// <summary>Reads a disk file's text; null when it can't be read.</summary>
    public static string? ReadText(string path)
    {
        try { return File.ReadAllText(path); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Atomic write: a crash leaves the old file, never a torn one.</summary>
    public static bool WriteAtomic(string path, byte[] data)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            // Missing parent folders are created first so that the first write into a new folder
            // succeeds.
            if (dir is not null && dir.Length > 0) Directory.CreateDirectory(dir);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            // The move replaces any existing target, and a failure before it may leave the .tmp
            // file behind.
            File.Move(tmp, path, true);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
