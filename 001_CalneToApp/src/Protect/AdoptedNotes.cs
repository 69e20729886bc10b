/*
 * Holds at most one pending adoption note in static state: Post replaces any earlier note and
 * raises Posted, and Take hands it over and clears it, so it is shown once.
 */
using CalneTo.Core.Extension;

namespace CalneTo.App.Protect;

/// <summary>
/// The note left behind when sites and words were adopted under a browser's protection. The window
/// reads and clears it, so it's shown even if the window was closed when it was posted.
/// </summary>
internal static class AdoptedNotes
{
    public sealed record Note(LockedBrowser Browser, int Sites, int Words);

    public static Note Pending { get; private set; }

    /// <summary>
    /// Posts a note unless there were no sites and no words to tell about.
    /// </summary>
    public static void Post(LockedBrowser browser, int sites, int words)
    {
        // With nothing to report, an earlier pending note stays.
        if (sites == 0 && words == 0)
            return;
        Pending = new Note(browser, sites, words);
        Posted?.Invoke();
    }

    public static event Action Posted;

    public static Note Take()
    {
        // Reading and clearing together make a second Take return null.
        var note = Pending;
        Pending = null;
        return note;
    }
}
