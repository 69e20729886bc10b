/*
 * Picks the title and detail for the news bubble about a streak change made on another device. The
 * device words come from DeviceWords.InSentence and the time from DeviceWords.WhenText. ToTell
 * holds the bubble back unless Today is showing with no sheet up and no reset asked for or
 * playing.
 */
namespace CalneTo.Core.Today;

using CalneTo.Core.Languages;
using CalneTo.Core.Streak;

/// <summary>
/// The words of the news bubble about streak changes made elsewhere, and the test for when to tell it.
/// </summary>
public static class TodayNewsWords
{
    /// <summary>The accessible name of the news card.</summary>
    public static string EmberName => Lang.T("Ember, telling you what changed");

    /// <summary>
    /// The title and the detail for one kind of news. <paramref name="device"/> is
    /// <see cref="DeviceWords.InSentence"/>'s words; <paramref name="at"/> is the time of the change, or null.
    /// </summary>
    public static (string Title, string Detail) Say(StreakNewsKind kind, string? device, string? at, bool guarding)
    {
        // Both bodies are built up front for the Reset and Off arms; when a time is known they get
        // an "At {time}." sentence in front, e.g. "At 9:14 AM. It's one streak…".
        string started = Lang.T("It’s one streak on all your devices, so a new spark has started here too. Nothing you earned is lost.");
        string stopped = Lang.T("That ended your streak on every device. A new spark has started here, because I’m still guarding this PC.");

        // Changed uses neither device nor time, and Already puts the time inside its own sentence.
        // The discard arm covers every other kind, and there guarding chooses whether the line
        // says this PC is still guarded.
        return kind switch
        {
            StreakNewsKind.Reset => (Lang.F("Your streak was reset on {0}", device), at is null ? started : Lang.F("At {0}.", at) + " " + started),
            StreakNewsKind.Off => (Lang.F("Ember was turned off on {0}", device), at is null ? stopped : Lang.F("At {0}.", at) + " " + stopped),
            StreakNewsKind.Changed => (Lang.T("Your streak changed on another device"), Lang.T("It’s one streak on all your devices, and this PC now shows the same one.")),
            StreakNewsKind.Already => (Lang.F("Already reset on {0}", device), at is null ? Lang.T("It was reset there first, so this counted as the same slip. One slip, one reset.")
                : Lang.F("It was reset there at {0}, so this counted as the same slip. One slip, one reset.", at)),
            _ => (Lang.T("Signed out from another device"), guarding
                ? Lang.T("You signed this PC out from another of your devices. I’m still guarding it. Your streak stays in your account: sign in again any time.")
                : Lang.T("You signed this PC out from another of your devices. Your streak stays in your account: sign in again any time.")),
        };
    }

    /// <summary>
    /// The test for telling someone now: only while Today is showing, and only where no sheet or reset
    /// is in the way.
    /// </summary>
    public static bool ToTell(bool todayShown, bool sheetUp, bool resetAsked, bool resetPlaying) =>
        todayShown && !(sheetUp || resetAsked || resetPlaying);
}
