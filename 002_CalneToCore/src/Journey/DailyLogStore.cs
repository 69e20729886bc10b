/*
 * Reads and writes the daily log as one JSON file, or keeps it in a field when no path is given.
 * Read never throws on file or access errors and falls back to an empty log. Write stages the JSON
 * in a sibling file, moves it over the target, and reports any failure as false. With no path,
 * Read returns exactly the object last passed to Write.
 */
namespace CalneTo.Core.Journey;

/// <summary>
/// Files the grey log away safely. The whole of it sits in one file, <c>daily-log.json</c>,
/// next to the settings, where the app already keeps its state.
///
/// Quitting must never cost a day, so the file is never written in place: the new copy goes to a sibling
/// file and then replaces the old one in a single rename, which is atomic on one drive. Killed mid-save,
/// the file is either the old, complete log or the new one; never a half-written one. Read the same way:
/// whatever fails to parse is set aside as <c>daily-log.json.unreadable-…</c> and the day starts afresh,
/// rather than the whole log silently going back to zero.
///
/// Without a path the log is held in memory for the rest of the run. <see cref="Write"/> says whether
/// the file took it.
///
/// A joiner never opens this file. The host's copy is the only one there is.</summary>
public sealed class DailyLogStore
{
    /// <summary>
    /// Used only when Path is null. It starts empty, so a Read before any Write gets an empty log.
    /// The same instance is handed back rather than a copy, so a caller's changes to it show in
    /// later reads.
    /// </summary>
    private DailyLog _memory = new();

    public DailyLogStore(string? path) => Path = path;

    /// <summary>The file on disk, for the UI to say where the log lives. <c>null</c> when the log is
    /// kept in memory only.</summary>
    public string? Path { get; }

    /// <summary>The day's log as it stands. A missing file is an empty log, not an error.</summary>
    public DailyLog Read()
    {
        if (Path is null) return _memory;
        try
        {
            if (!File.Exists(Path)) return new DailyLog();
            var raw = File.ReadAllText(Path);
            // TryFromJson alone decides what counts as readable; the raw text is set aside only
            // after it fails.
            if (DailyLog.TryFromJson(raw, out var log)) return log;
            // Keep what is there: somebody may be able to read their own log off it.
            if (!string.IsNullOrWhiteSpace(raw))
                File.Copy(Path, $"{Path}.unreadable-{DateTime.UtcNow:yyyyMMddHHmmss}", overwrite: true);
            return new DailyLog();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new DailyLog();
        }
    }

    /// <summary>Files the log away. <c>false</c> when the file could not be written; the caller keeps
    /// the log in memory for the rest of the run.</summary>
    public bool Write(DailyLog log)
    {
        if (Path is null) { _memory = log; return true; }
        try
        {
            // Creates the folder on the first save and does nothing when it already exists.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // The staged file sits beside the target so the move stays on one drive. A leftover
            // .new from a killed save is simply overwritten the next time.
            var staged = Path + ".new";
            File.WriteAllText(staged, log.ToJson());
            // Only this move touches the target. If writing the staged copy fails, the old log
            // stays as it was and Write returns false.
            File.Move(staged, Path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
