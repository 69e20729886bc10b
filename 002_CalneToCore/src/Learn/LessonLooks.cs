/*
 * Turns the raw catalogue and the saved progress rows into the read-only views the screens
 * consume. Library orders every lesson by course sort order, then lesson sort order and slug, and
 * decorates each lesson with its lock. It converts the progress rows and asks LessonLogic for
 * per-course totals; Course then slices that result by key. Lesson reshapes one opened lesson into
 * reader facts: it parses each step's markdown and finds the lesson's one-based place in its
 * course and the lesson after it. Ctas later collects which tappable keys in that parsed text the
 * screen may act on.
 */
using static CalneTo.Core.Learn.LearnText;

namespace CalneTo.Core.Learn;

/// <summary>
/// The lesson screens' *looks* — the library's courses and rows, and for a lesson its
/// parts, quiz and the keys its taps may open.
/// </summary>
public static class LessonLooks
{
    /// <summary>The lesson catalogue decorated with this account's access — the library screen's one input.</summary>
    public static LibraryFacts Library(LearnCatalog c, IReadOnlyDictionary<string, LearnProgressRow> progress, bool warrior, int? day, bool v2 = false)
    {
        // Each course's lessons follow one another in course order, so every list built from this
        // keeps courses grouped.
        var lessons = Ordered(c).Select(m => Row(m, c.Entitled, warrior)).ToList();
        // Progress rows are converted once into LessonProgress and keyed by slug with ordinal
        // comparison, to match the lookups in LessonLogic.
        var p = progress.ToDictionary(r => r.Key, r => LessonProgressOf(r.Value), StringComparer.Ordinal);
        // Courses whose totals count no lessons are left out, so an empty course never appears in
        // the library.
        return new LibraryFacts(
            ValueList.ToValueList(c.Courses.OrderBy(course => course.SortOrder)
                .Select(course => LessonLogic.CourseRow(course.Key, course.Title, course.Subtitle, course.IconKey, course.Tone, lessons, p, warrior))
                .Where(row => row.Lessons > 0)),
            ValueList.ToValueList(lessons), p, c.Playlists, warrior, day, v2, false);
    }

    /// <summary>One course and its lessons in course order, or <c>null</c> for an unknown key.</summary>
    public static CourseFacts? Course(LibraryFacts f, string key)
    {
        // Only courses kept by Library are searched, so a course with no lessons also yields null.
        var row = f.Courses.FirstOrDefault(c => c.Key == key);
        return row is null ? null : new CourseFacts(row,
            ValueList.ToValueList(f.Lessons.Where(l => l.Course == key)), f.Progress, f.Warrior);
    }

    /// <summary>One opened lesson — the same rows and steps the editor reads, in reader shape.</summary>
    public static LessonFacts Lesson(LearnLesson l, LearnCatalog? c, bool warrior, Func<string, bool> canOpen)
    {
        var split = l.Steps();
        // Each step becomes a part whose body is parsed into markdown blocks. The sources, when
        // present, are parsed the same way; otherwise they stay empty.
        var parts = ValueList.ToValueList(split.Steps.Select(s => new LessonPart(s.Title, ValueList.ToValueList(LearnMarkdown.Parse(s.Body)))));
        var sources = split.Sources is { } md ? ValueList.ToValueList(LearnMarkdown.Parse(md)) : ValueList<LearnMarkdown.Block>.Empty;
        var meta = c?.Lesson(l.Slug);
        var course = c?.Courses.FirstOrDefault(x => x.Key == l.Course);
        // index is the lesson's one-based position in its course as the catalogue lists it. It
        // stays null without a catalogue or when the slug is not found.
        int? index = null;
        if (c is { } cat)
        {
            var lessons = cat.LessonsOf(l.Course);
            for (var i = 0; i < lessons.Count; i++) if (lessons[i].Slug == l.Slug) { index = i + 1; break; }
        }
        var nextMeta = c?.Next(l.Slug);
        // The next lesson is decorated exactly like library rows, so its lock follows entitlement
        // and the warrior flag. c is non-null here because nextMeta could only come from it.
        var next = nextMeta is null ? null : Row(nextMeta, c!.Entitled, warrior);
        // A blank course title and a blank course key both become null. The try-this key is kept
        // only if canOpen accepts it.
        return new LessonFacts(
            l.Slug,
            course is { } crs && !LearnText.IsBlank(crs.Title) ? crs.Title : null,
            index,
            l.Title, l.Subtitle, l.Summary, l.Minutes,
            parts,
            // A locked preview shows the lesson's real length, not the handful of parts
            // that are on screen — the invitation and the dots both count that length.
            l.Locked ? Math.Max(meta?.StepCount ?? l.StepCount, parts.Count) : parts.Count,
            ValueList.ToValueList(parts.Select(p => p.Title)),
            sources,
            ValueList.ToValueList(l.Quiz.Select(q => new LessonQuestion(q.Question, q.Choices, q.Answer, q.Why))),
            l.Takeaways,
            l.TryThis is { } t ? new LessonTryThis(t.Text, t.CtaKey is { } k && canOpen(k) ? k : null) : null,
            l.Locked, warrior, next,
            LearnText.IsBlank(l.Course) ? null : l.Course);
    }

    /// <summary>
    /// Which keys the screen's intent taps may act on — keys in the lesson's own visible
    /// text that <paramref name="canOpen"/> accepts. A key in invisible text neither
    /// underlines nor acts on a tap.
    /// </summary>
    public static IReadOnlySet<string> Ctas(LessonFacts f, Func<string, bool> canOpen)
    {
        // Keys are gathered from call-to-action blocks in every part and in the sources, then from
        // the try-this key. Each key is kept only when canOpen accepts it, and the set drops
        // repeats.
        var shown = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in f.Parts.SelectMany(p => p.Blocks).Concat(f.Sources))
            if (b is LearnMarkdown.Cta cta && canOpen(cta.Key)) shown.Add(cta.Key);
        var tryKey = f.TryThis?.Cta;
        if (tryKey is not null && canOpen(tryKey)) shown.Add(tryKey);
        return shown;
    }

    // ---- Parts ----------------------------------------------------------------------

    public static LessonProgress LessonProgressOf(LearnProgressRow row) =>
        new(row.LastStep, row.StepCount, row.Completed, row.UpdatedAt);

    // ---- Internal -------------------------------------------------------------------

    private static IEnumerable<LearnLessonMeta> Ordered(LearnCatalog c) =>
        c.Courses.OrderBy(course => course.SortOrder).SelectMany(course =>
            c.LessonsOf(course.Key).OrderBy(l => l.SortOrder).ThenBy(l => l.Slug, StringComparer.Ordinal));

    /// <summary>
    /// A premium lesson is locked unless the account is entitled or the reader is a warrior;
    /// non-premium lessons are never locked.
    /// </summary>
    private static LessonRow Row(LearnLessonMeta m, bool entitled, bool warrior) => new(
        m.Slug, m.Course, m.Title, m.Subtitle, m.Summary, m.Minutes, m.StepCount, 0,
        m.Premium, m.Premium && !(entitled || warrior), m.DayFrom, m.DayTo);
}
