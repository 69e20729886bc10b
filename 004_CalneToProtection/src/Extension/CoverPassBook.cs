/*
 * Holds one CoverPass in memory, optionally mirrored to a file, and runs every read and change of
 * it under one lock. Load replaces the pass from disk, IsOpen and Again only query it, and Ask is
 * the only path that grants a pass and then persists it through Save. Save runs inside Ask's lock,
 * so a grant and the write that records it cannot interleave with another caller.
 */
namespace CalneTo.Protection.Extension;

using CalneTo.Core.Extension;

/// <summary>
/// Keeps one <see cref="CoverPass"/> on disk, behind a lock, and says atomically whether
/// a programme may skip the door and, if it takes that, records the grant.
/// </summary>
public sealed class CoverPassBook {
    private readonly Lock _gate = new();
    private readonly string? _path;
    /// <summary>
    /// Starts as an empty pass, so queries made before Load, or without any file, see no grants.
    /// </summary>
    private CoverPass     _pass;

    /// <param name="path">Where the Pass is kept; <c>null</c> keeps it in memory only.</param>
    public CoverPassBook(string? path) {
        _path = path;
        _pass = new CoverPass();
    }

    /// <summary>Reads the Pass from disk. <c>false</c> when it could not be read or understood – a missing file is fine.</summary>
    public bool Load() {
        if (_path is null) return true;

        string text;
        try {
            // A missing file counts as success and keeps the empty pass; only IO or access
            // failures return false.
            if (!File.Exists(_path)) return true;
            text = File.ReadAllText(_path);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }

        // Parsing happens outside the lock and only the swap is locked. Unreadable content still
        // replaces the current pass with an empty one, but Load then reports false.
        CoverPass? read = CoverPass.Deserialize(text);
        lock (_gate) _pass = read ?? new CoverPass();
        return read is not null;
    }

    /// <summary>May this person's programmes through, right now?</summary>
    public bool IsOpen(string? person, LockedBrowser browser, PassNow now) {
        if (person is null) return false;
        lock (_gate) return _pass.Closes(person, browser, now) is not null;
    }

    /// <summary>How much of the Pass is left – <c>null</c> for no person.</summary>
    public TimeSpan? Again(string? person, LockedBrowser browser, PassNow now) {
        if (person is null) return null;
        lock (_gate) return _pass.Again(person, browser, now);
    }

    /// <summary>
    /// Asks whether the door may be left open for this person: an open pass is reported
    /// as it stands, otherwise a shut door is granted a pass when there is room, and the
    /// grant is written down.
    /// </summary>
    /// <param name="person">The programme as CalneTo knows it.</param>
    /// <param name="browser">The browser it travels for.</param>
    /// <param name="shut">Whether the Door is currently shut.</param>
    /// <param name="now">The moment the question is asked.</param>
    /// <param name="saved">
    /// <c>false</c> when a change could not be written down – the answer still holds for
    /// this session.
    /// </param>
    public PassResult Ask(string? person, LockedBrowser browser, bool shut, PassNow now, out bool saved) {
        saved = true;
        // Null or unrecognised names are answered Refused with no times before the lock is taken,
        // and saved stays true because nothing changed.
        if (person is null || !CoverPass.IsPerson(person))
            return new PassResult(PassOutcome.Refused, null, null);

        lock (_gate) {
            TimeSpan? closes = _pass.Closes(person, browser, now);
            // An open pass is reported whatever shut says, and nothing is written.
            if (closes is { } hold) {
                // Already open: report when it closes.
                return new PassResult(PassOutcome.AlreadyOpen, hold, _pass.Again(person, browser, now));
            }

            if (!shut)
                return new PassResult(PassOutcome.Refused, null, _pass.Again(person, browser, now));

            // Grant returning false means Used, and the pass is left unsaved because it did not
            // change.
            if (!_pass.Grant(person, browser, now))
                return new PassResult(PassOutcome.Used, null, _pass.Again(person, browser, now));

            // Remembered for the whole session, and written for the next one.
            saved = Save();
            // Closes is read again after Grant, so the result carries the closing time of the new
            // pass.
            return new PassResult(PassOutcome.Granted, _pass.Closes(person, browser, now), _pass.Again(person, browser, now));
        }
    }

    /// <summary>Writes the Pass via a temp file and a move, so a crash can not tear it.</summary>
    private bool Save() {
        if (_path is null) return true;

        try {
            // A leftover temp file from a failed write is overwritten on the next save.
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, _pass.Serialize());
            File.Move(tmp, _path, overwrite: true);
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // The grant still holds for this session.
            return false;
        }
    }
}
