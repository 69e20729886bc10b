/*
 * Supplies every text on the evening check-in card through Lang, along with the five mood faces.
 * Moods and MoodFaces are parallel lists, so one index picks the same mood from both.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey;

/// <summary>
/// What the evening card says: whether the day was clean, and then the mood, the urge count and the
/// note, which may be taken or left.
/// </summary>
public static class CheckInWords
{
    /// <summary>
    /// The eyebrow. Day n is the number the streak card uses, which is not the calendar date.
    /// </summary>
    public static string Eyebrow(int? day) =>
        day is { } d ? Lang.F("Evening check-in · Day {0}", d) : Lang.T("Evening check-in");

    /// <summary>The one question the whole card asks.</summary>
    public static string Title => Lang.T("Was today clean?");

    public static string Clean => Lang.T("Yes, clean");

    public static string Slipped => Lang.T("I slipped");
    public static string NoWrong => Lang.T("There’s no wrong answer here.");

    public static string HowWent => Lang.T("How did today go?");
    public static string Optional => Lang.T("Optional");

    /// <summary>
    /// Five faces in the app's own drawings, left to right, one for each of <see cref="Moods"/>.
    /// </summary>
    public static readonly IReadOnlyList<EmberMood> MoodFaces = [
        EmberMood.Sad, EmberMood.Worried, EmberMood.Calm, EmberMood.Happy, EmberMood.Joy];

    /// <summary>
    /// Built anew on each read so the labels follow the current language, while MoodFaces is fixed
    /// once. Both must stay at five entries in the same order.
    /// </summary>
    public static IReadOnlyList<string> Moods => [
        Lang.T("Rough"), Lang.T("Shaky"), Lang.T("Okay"), Lang.T("Good"), Lang.T("Great")];

    /// <summary>
    /// UrgesLine picks its wording in order: a slipped day gets its own line whatever the count,
    /// then 0 and 1 each have one, and 2 and up share one. UrgesShown writes counts under 5 in the
    /// current culture and any count from 5 up as 5+, so 7 shows as 5+.
    /// </summary>
    public static string Urges => Lang.T("Urges you beat today");

    /// <summary>The line under the urge count.</summary>
    public static string UrgesLine(int n, bool slipped) =>
        slipped ? Lang.T("They still count on a day you slipped.")
      : n switch
        {
            0 => Lang.T("A calm day counts too."),
            1 => Lang.T("One beaten. That counts."),
            _ => Lang.T("Every one you beat counts."),
        };

    public static string Fewer => Lang.T("One fewer");
    public static string More => Lang.T("One more");

    /// <remarks>5 and up shows as "5+".</remarks>
    public static string UrgesShown(int n) =>
        n < 5 ? n.ToString(System.Globalization.CultureInfo.CurrentCulture)
              : $"{5}+";

    public static string SlipTitle => Lang.T("Okay. Let’s light a new spark.");
    public static string SlipLine =>
        Lang.T("Today becomes Day 0. Your best, and everything you’ve earned, stay.");

    public static string NotePrompt => Lang.T("What helped today?");
    public static string OnlyYou => Lang.T("Only you see this.");

    public static string Cancel => Lang.T("Cancel");
    /// <summary>
    /// CheckInDraft.SaveTitle picks between Save, SaveChanges and Continue.
    /// </summary>
    public static string Save => Lang.T("Save");

    /// <summary>The one that changes an answer that was already saved. <see cref="Save"/> is the first
    /// time.</summary>
    public static string SaveChanges => Lang.T("Save changes");

    /// <summary>
    /// What the save button says on a new slip's card.
    /// </summary>
    public static string Continue => Lang.T("Continue");

    public static string SaveFailed => Lang.T("Couldn’t save that. Try again.");
}
