/*
 * Builds a LeavingAnswer from the form's choices. It maps each enum to its fixed wire code, trims
 * the note and sets out-of-range values to the ranges the report allows. LeavingModel calls Answer
 * for every report, so the codes here are the only strings that ever go out for these enums.
 */
namespace CalneTo.Core.Me;

/// <summary>
/// Turns a leaving answer into its wire form: the ask's code enums and
/// one free text at most.
/// </summary>
public static class LeavingLogic
{
    /// <summary>The one ask this form reports.</summary>
    public const string Door = "delete_account";

    /// <summary>
    /// Other, and any value not listed here, is reported as "other".
    /// </summary>
    public static string Code(this LeavingReason reason) => reason switch
    {
        LeavingReason.Urge => "urge",
        LeavingReason.BlocksTooMuch => "blocks_too_much",
        LeavingReason.Slow => "slow",
        LeavingReason.NotWorking => "not_working",
        LeavingReason.Privacy => "privacy",
        LeavingReason.Price => "price",
        LeavingReason.NotNeeded => "not_needed",
        _ => "other"
    };

    /// <summary>
    /// Wrote has no arm of its own and goes out as "messaged_admin" through the default arm, like
    /// any unlisted value.
    /// </summary>
    public static string Code(this LeavingOutcome outcome) => outcome switch
    {
        LeavingOutcome.Stayed => "stayed",
        LeavingOutcome.SteppedAside => "stepped_aside",
        _ => "messaged_admin"
    };

    /// <summary>
    /// Write goes out as "reply" through the default arm.
    /// </summary>
    public static string Code(this LeavingVia via) => via switch
    {
        LeavingVia.Stop => "stop",
        LeavingVia.Back => "back",
        _ => "reply"
    };

    /// <summary>The reason's matching exit, or null to offer all three.</summary>
    public static LeavingKey? Key(LeavingReason? reason) => reason switch
    {
        LeavingReason.Urge or LeavingReason.Privacy => LeavingKey.Stay,
        LeavingReason.Slow or LeavingReason.NotWorking or LeavingReason.Price => LeavingKey.Write,
        _ => null
    };

    /// <summary>The trimmed note, empty written as absent.</summary>
    public static string? Note(string text)
    {
        // A note made only of spaces trims to length 0 and is reported as no note at all.
        string trimmed = text.Trim();
        // A returned note never has leading or trailing whitespace.
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// The whole answer: the ask's GUID lowercased and hyphenated, the door
    /// word, the codes (the way out only for a stay), the note, the streak
    /// day never below zero, the premium flag, the answer's instant, and the
    /// app's build, locale and device.
    /// </summary>
    public static LeavingAnswer Answer(
        Guid ask,
        LeavingOutcome outcome,
        LeavingVia? via,
        LeavingReason? reason,
        string? note,
        int? day,
        bool premium,
        DateTimeOffset now,
        int build,
        string locale,
        string device) => new(
        ask.ToString("D").ToLowerInvariant(),
        Door,
        outcome.Code(),
        outcome == LeavingOutcome.Stayed ? via?.Code() : null,
        reason?.Code(),
        Note(note),
        day is { } count ? Math.Max(0, count) : null,
        premium,
        now.ToUnixTimeMilliseconds(),
        build,
        locale,
        device);
}
