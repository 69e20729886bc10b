/*
 * Builds the requests the app sends to the learning-course endpoints and parses the progress rows
 * the server returns. LearnProgressWire reads progress JSON through the LearnJson helpers.
 * LearnProgressUpdate turns one finished step into a request body. LearnApi puts the method, path,
 * optional body and If-None-Match value into LearnRequest values. Any path that embeds a lesson
 * slug is built only after IsSafeSlug accepts the slug; otherwise null is returned instead of a
 * request.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CalneTo.Core.Learn;

/// <summary>
/// A learning-course progress row as the server returns it. Every field except the slug is optional, since the server's rows can be sparse.
/// </summary>
public sealed record LearnProgressWire(
    string Slug,
    string? StartedAt = null,
    int? LastStep = null,
    int? StepCount = null,
    string? CompletedAt = null,
    int? QuizCorrect = null,
    int? QuizTotal = null,
    string? UpdatedAt = null)
{
    internal static LearnProgressWire? Read(JsonObject? o)
    {
        // A missing object gives no row rather than a row with empty fields.
        if (o == null) return null;
        return new LearnProgressWire(
            Slug: LearnJson.String(o, "slug"),
            StartedAt: LearnJson.String(o, "started_at"),
            LastStep: LearnJson.Int(o, "last_step"),
            StepCount: LearnJson.Int(o, "step_count"),
            CompletedAt: LearnJson.String(o, "completed_at"),
            QuizCorrect: LearnJson.Int(o, "quiz_correct"),
            QuizTotal: LearnJson.Int(o, "quiz_total"),
            UpdatedAt: LearnJson.String(o, "updated_at"));
    }

    /// <summary>
    /// A reply without a "progress" array is treated as an empty array, so the caller gets an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<LearnProgressWire> List(JsonNode? json)
        => LearnJson.Try<IReadOnlyList<LearnProgressWire>>(() => (LearnJson.Array(LearnJson.Object(json), "progress") ?? new JsonArray())
            .Select(n => Read(LearnJson.OptionalObject(n))!).ToList());

    public static LearnProgressWire? Reply(JsonNode? json, out bool ok)
    {
        // Box separates a reply that parsed with no progress row (a Box holding null) from a parse
        // where Try returned nothing, which is what sets ok to false.
        var reply = LearnJson.Try(() => new Box(Read(LearnJson.OptionalObject(LearnJson.Object(json), "progress"))));
        ok = reply != null;
        return reply?.Row;
    }

    private sealed record Box(LearnProgressWire? Row);
}

/// <summary>
/// What one step of a course sends to the server when progress is saved.
/// </summary>
public sealed record LearnProgressUpdate(int LastStep, int StepCount, bool Completed, int QuizCorrect, int QuizTotal)
{
    public JsonObject ToJson() => new()
    {
        ["last_step"] = LastStep,
        ["step_count"] = StepCount,
        ["completed"] = Completed,
        ["quiz_correct"] = QuizCorrect,
        ["quiz_total"] = QuizTotal,
    };
}

/// <summary>
/// Every request the app makes against the learning course - the wire API, as plain descriptions of a request.
/// </summary>
public static class LearnApi
{
    public const string AppSource = "noporn";

    /// <summary>Which stage this reader renders. Bumps when the reader learns something no shipped one knows.</summary>
    public const int ReaderVersion = 202;

    /// <summary>The slug grammar the server accepts — lowercase letters, digits, <c>_</c>/<c>-</c>, starting on a letter or digit. Interpolated into request paths, so the guard matters.</summary>
    public static bool IsSafeSlug(string slug)
    {
        // Empty slugs and slugs longer than 128 characters are rejected before any character is
        // checked.
        if (slug.Length is < 1 or > 128) return false;
        // The first character must be a letter or digit, so "-intro" fails while "intro-1" and
        // "2_basics" pass.
        if (!char.IsAsciiLetterLower(slug[0]) && !char.IsAsciiDigit(slug[0])) return false;
        foreach (var c in slug)
            if (!(char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '_')) return false;
        return true;
    }

    /// <summary>
    /// Only lang is escaped; the catalogue alone also sends ReaderVersion as app_version.
    /// </summary>
    public static LearnRequest Catalog(string lang, string? ifNoneMatch) => new(
        "GET", $"learn/v2/catalog?app_source={AppSource}&lang={Uri.EscapeDataString(lang)}&app_version={ReaderVersion}", null, IfNoneMatch: ifNoneMatch);

    public static LearnRequest? Lesson(string slug, string lang, string? ifNoneMatch)
    {
        // A rejected slug gives null instead of a request, so callers must handle a missing
        // request.
        if (!IsSafeSlug(slug)) return null;
        return new LearnRequest(
            "GET", $"learn/v2/lessons/{slug}?app_source={AppSource}&lang={Uri.EscapeDataString(lang)}", null, IfNoneMatch: ifNoneMatch);
    }

    public static LearnRequest Progress() => new("GET", $"learn/v2/progress?app_source={AppSource}", null, null);

    public static LearnRequest? SaveProgress(string slug, LearnProgressUpdate update)
    {
        // The update's JSON text becomes the PUT body, and no If-None-Match value is sent.
        if (!IsSafeSlug(slug)) return null;
        return new LearnRequest(
            "PUT", $"learn/v2/progress/{slug}?app_source={AppSource}", update.ToJson().ToJsonString(), null);
    }
}

/// <summary>One catalogue category.</summary>
public sealed record LearnCategory(string Key, string Title, string Subtitle, int SortOrder);
