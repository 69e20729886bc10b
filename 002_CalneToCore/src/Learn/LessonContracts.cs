/*
 * Positional records carry one lesson page's data: questions and the exercise card nest inside
 * LessonFacts, which also holds the following lesson, while LessonPage marks the reader's position
 * as a kind plus an index. Records compare member by member, so positions built from equal parts
 * are equal.
 */
namespace CalneTo.Core.Learn;

/// <summary>A single comprehension question with its reveal.</summary>
public sealed record LessonQuestion(string Question, ValueList<string> Choices, int Answer, string Why);

/// <summary>The warrior card: an exercise text with its call to action.</summary>
public sealed record LessonTryThis(string Text, string Cta);

/// <summary>
/// The assembled facts of one lesson page. <see cref="Next"/> is the following lesson;
/// <see cref="Locked"/> and <see cref="Warrior"/> are the page's gate and card flags.
/// </summary>
public sealed record LessonFacts(
    string Slug,
    string CourseTitle,
    int? Number,
    string Title,
    string Subtitle,
    string Summary,
    int Minutes,
    ValueList<LessonPart> Parts,
    int PartCount,
    ValueList<string> Outline,
    ValueList<LearnMarkdown.Block> Sources,
    ValueList<LessonQuestion> Questions,
    ValueList<string> Takeaways,
    LessonTryThis TryThis,
    bool Locked,
    bool Warrior,
    LessonRow? Next,
    string? CourseKey = null);

/// <summary>
/// Where the reader is on a lesson page: started, in a part, at the warrior gate, on a
/// comprehension check, or done.
/// </summary>
public readonly record struct LessonPage(LessonPage.Kinds Kind, int Index = 0)
{
    /// <summary>
    /// Start is the first member, so default(LessonPage) has Kind Start and Index 0 and equals
    /// Start.
    /// </summary>
    public enum Kinds { Start, Part, Gate, Check, Done }

    /// <summary>
    /// These shared pages keep Index at 0, so new LessonPage(Kinds.Gate) compares equal to Gate.
    /// </summary>
    public static readonly LessonPage Start = new(Kinds.Start);
    public static readonly LessonPage Gate = new(Kinds.Gate);
    public static readonly LessonPage Done = new(Kinds.Done);

    /// <summary>The page for part <paramref name="index"/>.</summary>
    public static LessonPage Part(int index) => new(Kinds.Part, index);

    /// <summary>The page for check <paramref name="index"/>.</summary>
    public static LessonPage Check(int index) => new(Kinds.Check, index);

    /// <summary>
    /// The index appears only for Part and Check: Part(2) gives "Part(2)", while Gate gives "Gate".
    /// </summary>
    public override string ToString() =>
        Kind is Kinds.Part or Kinds.Check ? $"{Kind}({Index})" : Kind.ToString();
}
