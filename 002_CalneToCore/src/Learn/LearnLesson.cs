/*
 * Defines immutable records for a lesson, its quiz questions and its try-this prompt. ReadableText
 * prefers the full body over the free preview, so a resolved lesson and a preview-only lesson both
 * yield text, and Steps splits whichever text was chosen.
 */
using System.Text.Json;

namespace CalneTo.Core.Learn;

/// <summary>
/// A lesson: its metadata, the full body (when resolved) or the free
/// preview, takeaways, quiz and a try-this prompt.
/// </summary>
public sealed record LearnLesson(
    string Slug, string Rev, string Lang, bool Premium, bool Locked,
    string Title, string Subtitle, int Minutes, string Course, string Summary,
    string Body, string Preview,
    ValueList<string> Takeaways,
    ValueList<LearnQuestion> Quiz, LearnTryThis TryThis, string Cta,
    int StepCount)
{
    /// <summary>
    /// The full <c>Body</c> when present, else the <c>Preview</c>, else an
    /// empty string.
    /// </summary>
    public string ReadableText => Body ?? Preview ?? "";

    /// <summary>The step split of <c>ReadableText</c>, via LearnSteps.</summary>
    public LearnStepSplit Steps() => LearnSteps.Split(ReadableText);
}

/// <summary>
/// One quiz question with its choices, an integer Answer and a Why explanation.
/// </summary>
public sealed record LearnQuestion(string Question, ValueList<string> Choices, int Answer, string Why);

/// <summary>
/// Try-this prompt text paired with a CtaKey string.
/// </summary>
public sealed record LearnTryThis(string Text, string CtaKey);
