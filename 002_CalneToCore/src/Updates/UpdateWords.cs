/*
 * Supplies each line of the update cards through Lang: T for fixed text, and F where a version
 * fills the {0} slot. The groups cover the offer card, the required card, the thank-you after an
 * update, the waiting reminder and the About paragraph.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Updates;

/// <summary>Ember’s words for update time — the mascot card that offers
/// a new version, its wave-goodbye and its version-becomes-required card,
/// the thank-you after a switch.</summary>
public static class UpdateWords
{
    public static string Title => Lang.T("Something new just landed");

    /// <summary>
    /// The version goes into the slot as given, so "2.2" appears right after "Version".
    /// </summary>
    public static string Line(string version) =>
        Lang.F("Version {0} is ready on calneto.app. Open the file you download, and it updates CalneTo in place.", version);

    public static string Stays => Lang.T("Your streak and settings stay");
    public static string Update => Lang.T("Update now");
    public static string Later => Lang.T("Later");
    public static string Bye => Lang.T("See you soon!");
    /// <summary>
    /// Cheering, Kind and Unboxing describe the mascot's pose on each card.
    /// </summary>
    public static string Cheering => Lang.T("Ember, cheering");
    public static string RequiredTitle => Lang.T("Ember needs this update");

    public static string RequiredLine => Lang.T("This version isn’t supported any more. Update to keep going.");
    public static string Kind => Lang.T("Ember, looking kind");
    public static string Sos => Lang.T("Open Urge SOS");
    public static string Kept => Lang.T("Ember’s keeping it for you in Settings › About.");

    public static string UpdatedTitle(string version) => Lang.F("You’re on {0}!", version);
    public static string UpdatedLine => Lang.T("Thanks for updating. Ember unpacked it for you.");
    public static string UpdatedStays => Lang.T("Everything’s where you left it");
    public static string Go => Lang.T("Let’s go");
    public static string Unboxing => Lang.T("Ember, hopping out of an open parcel");
    /// <summary>
    /// Paired with WaitingLine and WaitingButton for a version held back after Later.
    /// </summary>
    public static string Waiting(string version) =>
        Lang.F("Version {0} is waiting", version);

    public static string WaitingLine => Lang.T("Ember kept it for you");
    public static string WaitingButton => Lang.T("Update");

    /// <summary>A paragraph for the About page.</summary>
    public static string AboutLine =>
        Lang.T("CalneTo looks for new versions itself and tells you when one is ready. The newest CalneTo is always on calneto.app.");
}
