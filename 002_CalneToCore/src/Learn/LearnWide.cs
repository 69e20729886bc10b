/*
 * Turns course and lesson facts into text rows and page steps for a wide outline. Outline gives
 * each lesson its standing, and Parts lists a lesson's pages. Back and Forward both walk the page
 * order that LessonLogic.Pages builds and use Find to locate the current page, so their steps
 * follow that order. Spoken and OutlineLine pick the strings to read aloud and to show.
 */
namespace CalneTo.Core.Learn;

/// <summary>
/// One row of the outline.
/// </summary>
public sealed record OutlineLesson(int Number, string Slug, string Title, OutlineLesson.States State, bool Warrior)
{
    public enum States
    {
        Done,
        Open,
        Upcoming,
    }
}

/// <summary>
/// One page in a lesson's list of parts.
/// </summary>
public sealed record OutlinePart(string Title, LessonPage Page, bool Current);

/// <summary>
/// Logic shared by every surface with a wide lesson outline.
/// Text only; each surface draws its own.
/// </summary>
public static class LearnWide
{
    /// <summary>
    /// The course's lessons in order, each with its standing.
    /// </summary>
    public static IReadOnlyList<OutlineLesson> Outline(CourseFacts course, string? open)
    {
        var rows = new List<OutlineLesson>();
        // Number is the 1-based position, and the open slug wins over completion: with lessons a,
        // b and c, open "b" and only a completed, the states are Done, Open, Upcoming. Warrior is
        // set only for a premium lesson in a course whose Warrior flag is off.
        rows.AddRange(course.Lessons.Select((lesson, i) => new OutlineLesson(
            i + 1,
            lesson.Slug,
            lesson.Title,
            lesson.Slug == open
                ? OutlineLesson.States.Open
                : course.Progress.GetValueOrDefault(lesson.Slug)?.Completed == true ? OutlineLesson.States.Done
                : OutlineLesson.States.Upcoming,
            lesson.Premium && !course.Warrior)));
        return rows.AsReadOnly();
    }

    /// <summary>
    /// Every part the lesson fills, then the check when there is one.
    /// </summary>
    public static IReadOnlyList<OutlinePart> Parts(LessonFacts facts, LessonPage page, string opening, Func<int, string> check)
    {
        // Each part gets one row, titled from Outline at the same index, or from opening when
        // Outline is shorter or that entry is null.
        var parts = Enumerable.Range(0, facts.Parts.Count)
            .Select(i => new OutlinePart(
                i < facts.Outline.Count ? facts.Outline[i] ?? opening : opening,
                LessonPage.Part(i),
                page == LessonPage.Part(i)))
            .ToList();
        // The check row appears only for an unlocked lesson that has questions. Its title comes
        // from the question count, it opens Check(0), and it is marked current on any check page.
        if (!facts.Locked && facts.Questions.Count > 0)
            parts.Add(new OutlinePart(
                check(facts.Questions.Count),
                LessonPage.Check(0),
                page.Kind == LessonPage.Kinds.Check));
        return parts;
    }

    /// <summary>
    /// The page before this one; null when there isn't one.
    /// </summary>
    public static LessonPage? Back(LessonFacts facts, LessonPage page)
    {
        var pages = LessonLogic.Pages(facts);
        var at = Find(pages, page);
        // A page missing from the list gives -1, so it has no back step, just like the first page.
        return at > 0 ? pages[at - 1] : null;
    }

    /// <summary>
    /// The page after this one; null at the end or where you can't go.
    /// </summary>
    public static LessonPage? Forward(LessonFacts facts, LessonPage page,
        IReadOnlyDictionary<int, int> picks)
    {
        if (page.Kind is LessonPage.Kinds.Gate or LessonPage.Kinds.Done)
            return null;
        // A check page moves forward only once a pick is stored under its index.
        if (page.Kind == LessonPage.Kinds.Check && !picks.ContainsKey(page.Index))
            return null;

        var pages = LessonLogic.Pages(facts);
        var at = Find(pages, page);
        return at >= 0 && at + 1 < pages.Count ? pages[at + 1] : null;
    }

    /// <summary>
    /// The words read aloud while on a page.
    /// </summary>
    public static string Spoken(LessonFacts facts, LessonPage page) => page.Kind switch
    {
        LessonPage.Kinds.Part when page.Index >= 0 && page.Index < facts.Parts.Count
            => facts.Parts[page.Index].Title ?? facts.Title,
        LessonPage.Kinds.Check => LearnWords.ToCheck,
        _ => facts.Title,
    };

    /// <summary>
    /// A card or library line: lessons, duration, standing.
    /// </summary>
    public static string OutlineLine(CourseRow course) => LearnWords.OutlineLine(
        LearnWords.Lessons(course.Lessons),
        course.Minutes > 0 ? LearnWords.Minutes(course.Minutes) : null,
        LearnWords.CourseDone(course.Done, course.Lessons));

    static int Find(IReadOnlyList<LessonPage> pages, LessonPage page)
    {
        for (var i = 0; i < pages.Count; i++)
            if (pages[i] == page) return i;
        return -1;
    }
}
