/*
 * Holds one survey answer and writes it as the JSON object that is reported. The four leading
 * fields and the four trailing ones are always written. The reason, the way out, the note, the
 * streak day and the premium flag appear only when they have a value.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Me;

/// <summary>
/// One answer to the leaving ask, as the operator reads it: the opaque ask
/// id plus an enumerated outcome, reason and at most one free text.
/// Every field the ask doesn't ask is null.
/// </summary>
public sealed record LeavingAnswer(
    string ClientId,
    string Door,
    string Outcome,
    string? StayedVia,
    string? Reason,
    string? Note,
    int? StreakDay,
    bool? Premium,
    long AnsweredAtMs,
    int AppVersion,
    string Locale,
    string Device)
{
    /// <summary>The wire shape: fields that are null are omitted.</summary>
    public JsonObject ToJson()
    {
        // These keys are always present, even when their strings are empty.
        var body = new JsonObject
        {
            ["client_id"] = ClientId,
            ["door"] = Door,
            ["outcome"] = Outcome
        };
        // A null is omitted rather than written as JSON null, so a missing key means the question
        // was not asked.
        if (StayedVia is not null) body["stayed_via"] = StayedVia;
        if (Reason is not null) body["reason"] = Reason;
        if (Note is not null) body["note"] = Note;
        if (StreakDay is { } day) body["streak_day"] = day;
        if (Premium is { } premium) body["premium"] = premium;
        // The timestamp and the app details are written on every answer.
        body["answered_at_ms"] = AnsweredAtMs;
        body["app_version"] = AppVersion;
        body["locale"] = Locale;
        body["device"] = Device;
        return body;
    }
}
