/*
 * Reads and writes the kept state as JSON at one path. Failures come back as null or false instead
 * of exceptions. Writing goes to a side file first, then moves it over the real one.
 */
namespace CalneTo.Core.Sos;

/// <summary>
/// The file that keeps it, at the path it was given.
/// </summary>
public sealed class SosFileStore : ISosStore
{
    private string? _path;

    public SosFileStore(string path) => _path = path;

    public SosKept? Read()
    {
        if (_path == null) return null;
        // A missing file is a first run, so it gives an empty record. Null is kept for a file that
        // cannot be read or parsed.
        if (!System.IO.File.Exists(_path)) return new SosKept();
        try { return SosKept.FromJson(System.IO.File.ReadAllText(_path)); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public bool Write(SosKept kept)
    {
        if (_path == null) return false;
        try
        {
            // The folder is created first so the first write can succeed.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            System.IO.File.WriteAllText(tmp, kept.ToJson());
            // The kept file is replaced whole by the move rather than rewritten in place.
            System.IO.File.Move(tmp, _path, overwrite: true);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}

/// <summary>A store in memory: the tests'.</summary>
public sealed class SosMemoryStore(SosKept? start = null) : ISosStore
{
    /// <summary>
    /// Holds the record in a field, so every Write is seen by the next Read.
    /// </summary>
    private SosKept _kept = start ?? new SosKept();
    public SosKept Read() => _kept;
    public bool Write(SosKept kept) { _kept = kept; return true; }
}
