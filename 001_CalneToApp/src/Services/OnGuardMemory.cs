/*
 * Keeps the instant this PC first went on guard as round-trip text in on-guard.txt. Note is
 * write-once and returns the stored value once one exists. Reached reads it back, giving null when
 * it is missing or unreadable. Noted fires after the first successful write. PcStreak seeds from
 * this instant and gates Follow on it.
 */
namespace CalneTo.App.Services;

using System;
using System.Globalization;
using System.IO;

/// The instant this PC first went on guard — kept locally, and what the streak keeper is seeded from when it has nothing else.
public static class OnGuardMemory {
    private static string File => Path.Combine(AppInfo.DataFolder, "on-guard.txt");

    /// Raised when the instant is first written — the one moment “does this profile have a clock” flips from no to yes with nothing else changing.
    public static event Action? Noted;

    public static DateTimeOffset? Reached() {
        try {
            // A missing file, unparseable text or a read error all look like "never noted".
            // RoundtripKind keeps the offset written by the "o" format.
            return System.IO.File.Exists(File) && DateTimeOffset.TryParse(System.IO.File.ReadAllText(File).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset got) ? got : null;
        } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    public static DateTimeOffset Note() {
        // Repeated calls keep the first instant rather than moving it forward.
        if (Reached() is DateTimeOffset already) return already;
        DateTimeOffset now = DateTimeOffset.Now;
        try {
            Directory.CreateDirectory(AppInfo.DataFolder);
            System.IO.File.WriteAllText(File, now.ToString("o", CultureInfo.InvariantCulture));
            // The event fires only after the write succeeds. If the write fails, no event fires
            // and the next Note tries again with a later time.
            Noted?.Invoke();
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // Now is returned even when it could not be stored.
        return now;
    }
}
