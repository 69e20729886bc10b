/*
 * Holds two relative endpoint paths, builds the JSON body for validating an emergency code, and
 * turns the reply into an EmergencyCodeAnswer. A reply with a JSON body is judged by Judged; a
 * bare HTTP status is judged by FromStatus. Every outcome that is not a success comes out as
 * NotRight, Wait, SessionEnded or Server.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Protect;

/// <summary>
///     The website endpoints for emergency codes.
/// </summary>
public static class EmergencyCodeApi
{
    public const string MinePath = "emergency-code/mine";
    public const string ValidatePath = "emergency-code/validate";

    /// <summary>
    ///     The validate request body. op_id is ours, generated once per click: if the
    ///     answer never arrives we retry, and the server must not count that as a second
    ///     mistake.
    /// </summary>
    public static JsonObject Body(string code, Guid opId)
    {
        // The "D" format is the 36-character hyphenated form; the same opId must be passed again
        // on a retry for the server to see one attempt.
        return new JsonObject
        {
            ["code"] = code,
            ["op_id"] = opId.ToString("D").ToLowerInvariant()
        };
    }

    /// <summary>Read the website's answer: success, error and retry_after_seconds.</summary>
    public static EmergencyCodeAnswer Judged(JsonNode? json, DateTimeOffset now)
    {
        // Each field is read on its own, and a missing field, a field of the wrong JSON type or a
        // null json falls back to false or null. A body with no "success": true is never Opened.
        bool success = json?["success"] is JsonValue v && v.TryGetValue<bool>(out var s) && s;
        string? error = json?["error"] is JsonValue e && e.TryGetValue<string>(out var t) ? t : null;
        int? retry = json?["retry_after_seconds"] is JsonValue r && r.TryGetValue<int>(out var n) ? n : null;
        return EmergencyCodeAnswer.From(success, error, retry, now);
    }
}

/// <summary>
///     What the server did with one key and how long it is to wait.
/// </summary>
public readonly record struct EmergencyCodeAnswer(
    EmergencyCodeAnswerKind Kind,
    DateTimeOffset? Until = null)
{
    public static EmergencyCodeAnswer Opened => new(EmergencyCodeAnswerKind.Opened);
    public static EmergencyCodeAnswer NotRight => new(EmergencyCodeAnswerKind.NotRight);
    public static EmergencyCodeAnswer SessionEnded => new(EmergencyCodeAnswerKind.SessionEnded);
    public static EmergencyCodeAnswer NoAnswer => new(EmergencyCodeAnswerKind.NoAnswer);
    public static EmergencyCodeAnswer Server => new(EmergencyCodeAnswerKind.Server);

    public static EmergencyCodeAnswer From(bool success, string? error, int? retryAfterSeconds, DateTimeOffset now)
    {
        if (success) return Opened;
        // Example: retry_after_seconds 30 at 12:00:00 gives Wait until 12:00:30. A missing value
        // waits 60 seconds, and 0 or a negative value is raised to 1 second. Any other error, or
        // none, is NotRight.
        if (error == "too_many_attempts")
            return new EmergencyCodeAnswer(EmergencyCodeAnswerKind.Wait, now.AddSeconds(Math.Max(retryAfterSeconds ?? 60, 1)));
        return NotRight;
    }

    /// <summary>
    /// Only 400 and 401 are told apart; every other status, including 5xx and any 2xx, is Server.
    /// NoAnswer is never produced here.
    /// </summary>
    public static EmergencyCodeAnswer FromStatus(int status)
    {
        return status switch
        {
            400 => NotRight,
            401 => SessionEnded,
            _ => Server
        };
    }
}
