/*
 * Turns recorded library and course facts into the rows the Learn shelf, contents, course rail and
 * lesson footer draw, so every view reads a course or lesson the same way. The shelf path starts
 * from today's read and the resume point, which feed the up-next card. Contents and legend rebuild
 * each course's beads from the shared lesson list and progress map. The course and lesson page
 * methods read stones that line up index for index with the course's lessons. Every method only
 * reads its facts and returns new rows.
 */
namespace CalneTo.Core.Learn;
/// <summary>
/// What the Learn shelf reads off the courses and lessons a visit recorded — the rows the
/// shelf, the contents, the lesson page and the course page all speak from, so each has one
/// reading of a course and a lesson.
/// </summary>
public static class LearnShelf
{
    /// <summary>The read the rota lays today on, or <c>null</c> when it lays nothing today on.</summary>
    public static LessonRow Today(LibraryFacts f) => LessonLogic.TodaysRead(f.Lessons, f.Progress, f.Day, f.Warrior);

    /// <summary>Where to carry on, or <c>null</c> when there is nothing to resume.</summary>
    public static LessonRow Resume(LibraryFacts f) => LessonLogic.Resume(f.Lessons, f.Progress, Today(f));

    /// <summary>
    /// The up-next card under the welcome, or <c>null</c> when there is nothing to carry on
    /// or turn to next.
    /// </summary>
    public static UpNextCard UpNext(LibraryFacts f)
    {
        // Today is worked out here and again inside Resume, which is handed today's read.
        var today = Today(f);
        var resume = Resume(f);
        // Today's read wins the card, and the resume point is used only when the rota lays nothing
        // today.
        var lesson = today ?? resume;
        if (lesson is null) return null;
        // A second resume line is offered only beside today's read, since without one the card's
        // lesson already is the resume point.
        var also = today is null ? null : resume;
        // With no progress entry the comparison is on a null, which is false, so an untouched
        // lesson gets the start action.
        var started = f.Progress.GetValueOrDefault(lesson.Slug)?.LastStep > 0;
        // The summary falls back to the subtitle, and when both are blank the card's description
        // is null.
        var word = LearnText.IsBlank(lesson.Summary) ? lesson.Subtitle : lesson.Summary;
        // A known day number gives the day-specific heading, and no day gives the plain one.
        var label = today is null ? LearnWords.ContinueHead
            : f.Day is { } day ? LearnWords.TodayOnDay(day)
            : LearnWords.Today;
        return new UpNextCard(
            Lead: lesson,
            Inside: also is null ? null : ResumeOf(f, also),
            Eyebrow: label,
            Line: LearnText.IsBlank(word) ? null : word,
            Meta: Meta(lesson),
            Action: started ? LearnWords.KeepReading : LearnWords.StartLesson);
    }

    private static ResumeLine ResumeOf(LibraryFacts f, LessonRow lesson)
    {
        // Parts is floored at 1 so the fraction below never divides by zero.
        var parts = Math.Max(lesson.Parts, 1);
        var last = f.Progress.GetValueOrDefault(lesson.Slug)?.LastStep ?? 0;
        // The shown part is the one after the last step, clamped into 1..parts; with 3 parts and
        // last step 1 it reads part 2 of 3 at a fraction of 1/3, and with no progress it reads
        // part 1 at 0.
        var part = LearnWords.PartOf(Math.Min(Math.Max(last + 1, 1), parts), parts);
        return new ResumeLine(lesson, LearnWords.ContinueHead, part, LearnWords.KeepReading,
            (double)last / parts, LearnWords.ResumeDescription(lesson.Title, part));
    }

    /// <summary>A lesson's length and how many parts it has — "8 min · 3 parts",
    /// or <c>null</c> when it drew neither.</summary>
    public static string Meta(LessonRow lesson) =>
        Join(lesson.Minutes > 0 ? LearnWords.Minutes(lesson.Minutes) : null,
             lesson.Parts > 1 ? LearnWords.Parts(lesson.Parts) : null);

    /// <summary>One course's lessons as the shelf axis of beads, in the course's own order.</summary>
    public static IReadOnlyList<LessonBead> Beads(LibraryFacts f, CourseRow course) =>
        LessonLogic.Beads(new List<LessonRow>(f.Lessons.Where(l => l.Course == course.Key)), f.Progress);

    /// <summary>Every course's contents section, numbered by where the course came back.</summary>
    public static IReadOnlyList<ContentsRow> Contents(LibraryFacts f) =>
        new List<ContentsRow>(f.Courses.Select((course, i) =>
        {
            // Beads keep the order of the library's lesson list, filtered to this course's key.
            var beads = Beads(f, course);
            // Minutes join the lesson count only when positive, and this text also stands in for a
            // blank subtitle.
            var meta = course.Minutes > 0
                ? LearnWords.Pair(LearnWords.Lessons(course.Lessons), LearnWords.Minutes(course.Minutes))
                : LearnWords.Lessons(course.Lessons);
            // The number is the course's 1-based place in the course list, so reordering the
            // courses renumbers them.
            return new ContentsRow(
                Course: course,
                Number: LearnWords.CourseNumber(i + 1),
                Line: LearnText.IsBlank(course.Subtitle) ? meta : course.Subtitle,
                Beads: beads,
                BeadsDescription: LearnWords.CourseDone(course.Done, course.Lessons),
                Started: beads.Any(b => b is LessonBead.Read or LessonBead.Started),
                Description: LearnWords.CourseDescription(course.Title, meta,
                    LearnWords.NOfM(course.Done, course.Lessons)));
        }));

    /// <summary>
    /// Every bead state the shelf has drawn, each once in catalogue order — the card's legend.
    /// Nothing when fewer than two states show.
    /// </summary>
    public static IReadOnlyList<(LessonBead State, string Text)> Legend(LibraryFacts f)
    {
        // Gathers every bead state across all courses into one set.
        var seen = f.Courses.SelectMany(c => Beads(f, c)).ToHashSet();
        // The fixed list sets the legend order, and any bead state missing from it never appears
        // in the legend.
        var found = new List<LessonBead> { LessonBead.Read, LessonBead.Started, LessonBead.NotYet, LessonBead.Warrior }
            .Where(seen.Contains).Select(b => (State: b, Text: LearnWords.Bead(b))).ToList();
        return found.Count > 1 ? found : new List<(LessonBead, string)>();
    }

    /// <summary>
    /// How many lessons the warrior line holds back — what the shelf offers "Sign in" toward —
    /// which the shelf skips outright for a warrior it has confirmed, where nobody is being offered
    /// anything that is already theirs.
    /// </summary>
    public static int WarriorOffer(LibraryFacts f) =>
        f.Warrior ? 0 : f.Courses.Sum(c => c.WarriorLocked);

    // MARK: - The one course

    /// <summary>The course's left-rail footnote.</summary>
    public static string CourseMeta(CourseFacts f) => LearnWide.OutlineLine(f.Course);

    /// <summary>The course's next lesson to take, or <c>null</c> when it reads every lesson through.</summary>
    public static LessonRow CourseNext(CourseFacts f) => LessonLogic.NextInCourse(f.Lessons, f.Progress);

    /// <summary>
    /// How many warrior lessons the line holds back, which the page skips outright for a
    /// warrior it has confirmed.
    /// </summary>
    public static int CourseWarriorOffer(CourseFacts f) =>
        f.Warrior ? 0 : f.Lessons.Count(l => l.Premium);

    /// <summary>The rail contents: one numbered line per lesson, each with its own stone.</summary>
    public static IReadOnlyList<PathItem> Path(CourseFacts f)
    {
        // Stones are read by the same index as the lessons below, so both must come from the same
        // list in the same order.
        var stones = LessonLogic.Stones(f.Lessons, f.Progress);
        return new List<PathItem>(f.Lessons.Select((lesson, i) =>
        {
            // Unlike Meta, this always states the parts count, even for a single-part lesson.
            var parts = LearnWords.Parts(lesson.Parts);
            var meta = lesson.Minutes > 0
                ? LearnWords.Pair(LearnWords.Minutes(lesson.Minutes), parts)
                : parts;
            // Premium lessons count as locked only for someone not confirmed as a warrior.
            var locked = lesson.Premium && !f.Warrior;
            var sr = locked ? LearnWords.Pair(meta, LearnWords.Warrior) : meta;
            // OfType drops a null lesson state, so the text then carries only the meta with no
            // trailing comma.
            var aria = string.Join(", ", new[]
            {
                meta,
                LearnWords.LessonState(stones[i] == LessonStone.Read, stones[i] == LessonStone.Next, locked),
            }.OfType<string>());
            // The description uses the state-bearing text, while the meta slot gets the
            // warrior-tagged text.
            return new PathItem(lesson, i + 1, stones[i], sr,
                LearnWords.OutlineLesson(i + 1, lesson.Title, aria));
        }));
    }

    /// <summary>
    /// The given lesson's coming-up card. The warrior tag draws for a lesson the line holds
    /// back from anyone who is not a confirmed warrior.
    /// </summary>
    public static PathNextCard NextCard(CourseFacts f, LessonRow lesson)
    {
        var word = LearnText.IsBlank(lesson.Summary) ? lesson.Subtitle : lesson.Summary;
        return new PathNextCard(
            Eyebrow: lesson.Minutes > 0 ? LearnWords.Pair(LearnWords.UpNext, LearnWords.Minutes(lesson.Minutes)) : LearnWords.UpNext,
            Title: lesson.Title,
            Line: LearnText.IsBlank(word) ? null : word,
            Note: lesson.Premium && !f.Warrior ? LearnWords.Warrior : null);
    }

    // MARK: - The read lesson's place in its course

    /// <summary>
    /// The lesson page's trail, or <c>null</c> when the course has only one lesson. The next
    /// lesson is marked only when it belongs to this course.
    /// </summary>
    public static CourseTrail Trail(LessonFacts facts, CourseFacts course)
    {
        // A course with no lessons or one lesson has no trail.
        if (course.Lessons.Count <= 1) return null;
        var following = facts.Next;
        // Next is passed on to the stones only when its slug is one of this course's lessons, so a
        // next lesson from another course marks nothing.
        string homed = following is not null && course.Lessons.Any(l => l.Slug == following.Slug)
            ? following.Slug
            : null;
        var stones = LessonLogic.Stones(course.Lessons, course.Progress, next: homed);
        // The lesson is found by slug, and a slug not in the course gives -1, which becomes a null
        // highlight.
        var position = new List<LessonRow>(course.Lessons).FindIndex(l => l.Slug == facts.Slug);
        return new CourseTrail(
            Stones: stones,
            Highlight: position < 0 ? (int?)null : position,
            NextLabel: LearnWords.UpNext,
            Description: LearnWords.Pair(course.Course.Title, LearnWords.CourseDone(course.Course.Done, course.Course.Lessons)));
    }

    /// <summary>Two short lines joined by " · ", or one of them alone — never a dangling separator.</summary>
    private static string Join(string a, string b) =>
        a is not null && b is not null ? LearnWords.Pair(a, b) : a ?? b;
}

/// <summary>One contents section's reading: the course, its number, and its one beads bar.</summary>
public sealed record ContentsRow(
    CourseRow Course,
    string Number,
    string Line,
    IReadOnlyList<LessonBead> Beads,
    string BeadsDescription,
    bool Started,
    string Description);

/// <summary>One numbered lesson line: the lesson, its number, its stone, its meta and its description.</summary>
public sealed record PathItem(LessonRow Lesson, int Number, LessonStone Stone, string Meta, string Description);

/// <summary>The coming-up card for a lesson in the course rail.</summary>
public sealed record PathNextCard(string Eyebrow, string Title, string Line, string Note);

/// <summary>
/// The row of stones in the lesson page's footer: the course's stones, where the lesson
/// read sits in it, the next label and the description.
/// </summary>
public sealed record CourseTrail(IReadOnlyList<LessonStone> Stones, int? Highlight, string NextLabel, string Description);
