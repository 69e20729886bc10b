/*
 * Pure decisions for a lesson reader and the library around it, computed from catalogue rows and a
 * progress map keyed by slug. The library methods pick today's lesson and a lesson to resume,
 * total each course, and mark each lesson on the chain. The reader methods lay out a lesson's page
 * sequence (cover, parts, quiz questions, then finish or the locked invitation). They map any page
 * onto chain fill, highlighted position, saved step and minutes left. TurnTo joins these for a
 * forward press: it rebuilds the page list with Pages, compares the two pages' positions, and
 * reports either the step to save or, on reaching Done, the first-pick quiz tally.
 */
using CalneTo.Core;

namespace CalneTo.Core.Learn;

/// <summary>
/// The lesson's decisions — which part you are on, how far you have gone, what comes next.
/// </summary>
public static class LessonLogic
{
    /// <summary>
    /// Today's Read — the first lesson you haven't done yet. Your day's step first: the
    /// lesson for the day you are on, if you haven't done it. Otherwise the first lesson
    /// you haven't done.
    /// </summary>
    public static LessonRow TodaysRead(IReadOnlyList<LessonRow> lessons, IReadOnlyDictionary<string, LessonProgress> progress, int? day, bool warrior)
    {
        // A lesson is a candidate when it is not premium or the reader is a warrior, and its
        // progress entry is missing or not completed; a slug with no entry counts as unread.
        // Catalogue order is kept, so FirstOrDefault below takes the earliest one.
        var unread = lessons
            .Where(l => (warrior || !l.Premium) && !(progress.GetValueOrDefault(l.Slug)?.Completed ?? false))
            .ToList();
        if (day is { } d)
        {
            // The day's lesson is one whose inclusive DayFrom..DayTo window holds the day; rows
            // missing either bound or with from above to never match. E.g. on day 5, a lesson
            // spanning 3..7 wins even if an earlier lesson is still unread.
            var today = unread.FirstOrDefault(l => l.DayFrom is { } from && l.DayTo is { } to && from <= to && d >= from && d <= to);
            if (today is not null) return today;
        }
        // With no day, or with the day's lesson done or absent, the first unread lesson in
        // catalogue order is the answer.
        return unread.FirstOrDefault();
    }

    /// <summary>
    /// Resume — the reader you stopped in, most recent first. Not today's Read and not a
    /// finished lesson, because those are somewhere else on the screen already.
    /// </summary>
    public static LessonRow? Resume(IReadOnlyList<LessonRow> lessons, IReadOnlyDictionary<string, LessonProgress> progress, LessonRow? today)
    {
        // TryAdd keeps the first row for a repeated slug, so the lookups below resolve to the
        // earliest one.
        var bySlug = new Dictionary<string, LessonRow>(StringComparer.Ordinal);
        foreach (var l in lessons) bySlug.TryAdd(l.Slug, l);
        // Only lessons actually begun (LastStep above 0), unfinished, not today's pick and present
        // in the list qualify. The newest UpdatedAt wins, and the ordinal slug breaks ties so the
        // same data always gives the same choice.
        var key = progress
            .Where(p => !p.Value.Completed && p.Value.LastStep > 0 && p.Key != today?.Slug)
            .Where(p => bySlug.ContainsKey(p.Key))
            .OrderByDescending(p => p.Value.UpdatedAt)
            .ThenBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key)
            .FirstOrDefault();
        // The indexer cannot miss here, because the key already passed the ContainsKey filter
        // above.
        return key is null ? null : bySlug[key];
    }

    /// <summary>
    /// Totals for one course: lesson count, summed minutes and completed lessons. The locked count
    /// is zero for a warrior; otherwise every premium lesson in the course is counted, whatever the
    /// account's entitlement.
    /// </summary>
    public static CourseRow CourseRow(string key, string title, string subtitle, string iconKey, string tone, IReadOnlyList<LessonRow> lessons, IReadOnlyDictionary<string, LessonProgress> progress, bool warrior)
    {
        var ls = lessons.Where(l => l.Course == key).ToList();
        return new CourseRow(
            key, title, subtitle, iconKey, tone,
            ls.Count, ls.Sum(l => l.Minutes),
            ls.Count(l => progress.GetValueOrDefault(l.Slug)?.Completed ?? false),
            warrior ? 0 : ls.Count(l => l.Premium));
    }

    /// <summary>
    /// Where the course goes from here — the first lesson not finished. Course order is the
    /// lessons' own. A Warrior lesson counts the same as any other — "up next" is not earned
    /// by unlocking.
    /// </summary>
    public static LessonRow? NextInCourse(IReadOnlyList<LessonRow> lessons, IReadOnlyDictionary<string, LessonProgress> progress) =>
        lessons.FirstOrDefault(l => !(progress.GetValueOrDefault(l.Slug)?.Completed ?? false));

    /// <summary>
    /// The course chain — one gem per lesson, in course order.
    /// </summary>
    public static IReadOnlyList<LessonBead> Beads(IReadOnlyList<LessonRow> lessons, IReadOnlyDictionary<string, LessonProgress> progress)
    {
        var list = new List<LessonBead>();
        list.AddRange(lessons.Select(lesson =>
        {
            var p = progress.GetValueOrDefault(lesson.Slug);
            // Completion outranks everything, then any saved step marks the lesson Started. So a
            // locked lesson the reader has already begun shows Started, not Warrior.
            return p?.Completed == true
                ? LessonBead.Read
                : (p?.LastStep ?? 0) > 0
                    ? LessonBead.Started
                    : lesson.Locked
                        ? LessonBead.Warrior
                        : LessonBead.NotYet;
        }));
        return list.ToValueList();
    }

    /// <summary>
    /// The chain on the lesson's own screen — the lesson's title on each gem. The Learn
    /// screen's chain is the same minus the title.
    /// </summary>
    public static IReadOnlyList<LessonStone> Stones(IReadOnlyList<LessonRow> lessons, IReadOnlyDictionary<string, LessonProgress> progress) =>
        Stones(lessons, progress, NextInCourse(lessons, progress)?.Slug);

    /// <summary>The course's next-lesson, which the screen has already computed.</summary>
    public static IReadOnlyList<LessonStone> Stones(IReadOnlyList<LessonRow> lessons, IReadOnlyDictionary<string, LessonProgress> progress, string? next)
    {
        var list = new List<LessonStone>();
        // Unlike Beads, partial progress is not shown here: completion, then a match with the next
        // slug, then the lock decide the stone, in that order.
        list.AddRange(lessons.Select(lesson => (progress.GetValueOrDefault(lesson.Slug)?.Completed ?? false)
                ? LessonStone.Read
                : lesson.Slug == next ? LessonStone.Next : lesson.Locked ? LessonStone.Warrior : LessonStone.Upcoming));
        return list.ToValueList();
    }

    /// <summary>
    /// The minutes left on the way — part by part as pages fall away, <c>null</c> once the
    /// finish line shows or when the count is 0 on a lesson added before it was written.
    /// </summary>
    public static int? MinutesLeft(LessonFacts facts, LessonPage page)
    {
        // Zero or negative minutes means there is no estimate at all.
        if (facts.Minutes <= 0) return null;
        // The length is the larger of the declared PartCount and the parts on screen, floored at 1
        // so the division below never divides by zero.
        var total = Math.Max(Math.Max(facts.PartCount, facts.Parts.Count), 1);
        // On a part page the minutes scale with the parts not yet passed, the current one
        // included, rounded up and never below 1. E.g. 10 minutes over 4 parts: index 0 gives 10,
        // index 1 gives ceil(7.5) = 8, and index 3 gives ceil(2.5) = 3. Quiz, invitation and
        // finish pages return null.
        return page.Kind switch
        {
            LessonPage.Kinds.Start => facts.Minutes,
            LessonPage.Kinds.Part => Math.Max((int)Math.Ceiling(facts.Minutes * (double)Math.Max(total - page.Index, 0) / total), 1),
            _ => null,
        };
    }

    /// <summary>
    /// The reader's pages in order — cover, one per part, quiz, done — and for a locked
    /// preview the invitation in place of the quiz and done.
    /// </summary>
    public static IReadOnlyList<LessonPage> Pages(LessonFacts facts)
    {
        // The cover always comes first, followed by one Part page per visible part index.
        var pages = new List<LessonPage> { LessonPage.Start };
        pages.AddRange(Enumerable.Range(0, facts.Parts.Count).Select(LessonPage.Part));
        // A locked lesson stops at the invitation, so it has no quiz pages and no finish.
        if (facts.Locked) { pages.Add(LessonPage.Gate); return pages; }
        // One Check page per question, then Done; a lesson without questions goes straight from
        // its last part to Done.
        pages.AddRange(Enumerable.Range(0, facts.Questions.Count).Select(LessonPage.Check));
        pages.Add(LessonPage.Done);
        return pages;
    }

    /// <summary>How many positions the chain has — one per part, plus the quiz when it has one.</summary>
    public static int Segments(LessonFacts facts) =>
        Math.Max(facts.PartCount, facts.Parts.Count) + (facts.Questions.Count > 0 ? 1 : 0);

    /// <summary>The first part you can't make — the chain ends there for a preview.</summary>
    public static int? LockedFrom(LessonFacts facts) =>
        facts.Locked && !facts.Warrior ? facts.Parts.Count : null;

    /// <summary>
    /// What the chain is filled to — cover 0; a part is its number, the invitation the parts
    /// shown, and a done lesson all of it.
    /// </summary>
    public static int Filled(LessonFacts facts, LessonPage page) => page.Kind switch
    {
        LessonPage.Kinds.Start => 0,
        LessonPage.Kinds.Part => page.Index,
        LessonPage.Kinds.Gate => facts.Parts.Count,
        LessonPage.Kinds.Check => Math.Max(facts.PartCount, facts.Parts.Count),
        _ => Segments(facts),
    };

    /// <summary>
    /// The highlighted chain position is the part's own index on a part page. On any quiz page it
    /// is the final position, which Segments adds for the quiz. Cover, invitation and finish
    /// highlight nothing.
    /// </summary>
    public static int? Current(LessonFacts facts, LessonPage page) => page.Kind switch
    {
        LessonPage.Kinds.Part => page.Index,
        LessonPage.Kinds.Check => Segments(facts) - 1,
        _ => null,
    };

    /// <summary>
    /// The step a page stands for, saved as you go — the cover 0, a part its number, past
    /// the last part (quiz, finish) all of them.
    /// </summary>
    public static int StepReached(LessonFacts facts, LessonPage page) => page.Kind switch
    {
        LessonPage.Kinds.Start => 0,
        LessonPage.Kinds.Part => page.Index + 1,
        LessonPage.Kinds.Gate => facts.Parts.Count,
        _ => Math.Max(facts.PartCount, facts.Parts.Count),
    };

    /// <summary>
    /// Where to open a lesson — the part where you stopped while it is not done, the cover
    /// once it is or before it is begun.
    /// </summary>
    public static LessonPage ResumePage(LessonFacts facts, LessonProgress? progress)
    {
        // No progress, a finished lesson or a step of 0 or less all open on the cover. Otherwise
        // saved step n reopens part n-1, clamped to the last visible part: step 7 on a 5-part
        // lesson opens part index 4.
        if (progress is null || progress.Completed || progress.LastStep <= 0) return LessonPage.Start;
        // The saved step can carry past the last part (the warrior pack's longer lessons),
        // and the last part is the furthest the reader can stand today.
        var index = Math.Min(progress.LastStep - 1, facts.Parts.Count - 1);
        // A lesson without parts has no page to resume — show the lesson whole.
        return index < 0 ? LessonPage.Start : LessonPage.Part(index);
    }

    /// <summary>
    /// The answers that were right the first time, of how many were asked. Counted from the
    /// picks as they were made, not from the mark.
    /// </summary>
    public static int RightFirstTime(IReadOnlyList<LessonQuestion> questions, IReadOnlyDictionary<int, int> firstPicks) =>
        Enumerable.Range(0, questions.Count).Count(i => firstPicks.TryGetValue(i, out var a) && a == questions[i].Answer);

    /// <summary>
    /// Which word the Continue button carries on a page — what pressing it does there. The
    /// distance it travels is <see cref="TurnTo"/>'s, measured between two pages' positions.
    /// </summary>
    public enum Forward { Start, NextPart, Check, Finish }

    /// <summary>
    /// The feedback one forward press starts with — pure, because the steps it carries
    /// (<see cref="Turn.Step"/>, <see cref="Turn.QuizCorrect"/>) are decisions the tests hold.
    /// </summary>
    /// <param name="Forward">Whether the press moves forward through the pages.</param>
    /// <param name="Steps">The lesson's parts, for the dots' width.</param>
    /// <param name="Step">The step the press saves (before the finish).</param>
    /// <param name="Complete">Whether the press finishes the lesson and reports it.</param>
    /// <param name="QuizCorrect">The right answers behind the three stars — on a Complete press.</param>
    /// <param name="QuizTotal">The lesson's quiz size.</param>
    /// <param name="CountsAsRead">Whether the press counts toward the reading streak.</param>
    public sealed record Turn(bool Forward, int Steps, int Step, bool Complete, int QuizCorrect, int QuizTotal, bool CountsAsRead);

    /// <summary>
    /// The word follows the page being entered. The first part entered from the cover reads Start
    /// and any later part reads NextPart. A quiz page reads Check and Done reads Finish. The
    /// invitation and anything else fall to NextPart.
    /// </summary>
    public static Forward ForwardWord(LessonPage page, LessonPage next) => next.Kind switch
    {
        LessonPage.Kinds.Part => page == LessonPage.Start ? Forward.Start : Forward.NextPart,
        LessonPage.Kinds.Check => Forward.Check,
        LessonPage.Kinds.Done => Forward.Finish,
        _ => Forward.NextPart,
    };


    /// <summary>
    /// A press's feedback — the turn from one page to the next, with the quiz tally when it
    /// lands on <see cref="LessonPage.Done"/>.
    /// </summary>
    public static Turn TurnTo(LessonFacts facts, LessonPage from, LessonPage next, IReadOnlyDictionary<int, int> firstPicks)
    {
        // Positions come from the same list the reader walks. A page absent from it, such as a
        // Check on a locked lesson, is clamped to position 0.
        var pages = Pages(facts);
        var at = Math.Max(IndexOf(pages, from), 0);
        var to = Math.Max(IndexOf(pages, next), 0);
        // The dots' width is the lesson's full length, which is PartCount when a locked preview
        // declares more parts than it shows.
        var steps = Math.Max(facts.PartCount, facts.Parts.Count);
        // Reaching Done completes the lesson: it saves step 0 and carries the first-pick score out
        // of the quiz size, plus the streak decision from LearnLogic.CountsAsRead. Every other
        // press saves StepReached for the target page and never counts as read. Staying on the
        // same position still reports Forward as true.
        return next == LessonPage.Done
            ? new Turn(to >= at, steps, 0, true, RightFirstTime(facts.Questions, firstPicks), facts.Questions.Count, LearnLogic.CountsAsRead(facts))
            : new Turn(to >= at, steps, StepReached(facts, next), false, 0, 0, false);
    }

    /// <summary>
    /// A linear scan using LessonPage equality; it returns -1 when the page is not in the list.
    /// </summary>
    private static int IndexOf(IReadOnlyList<LessonPage> pages, LessonPage page)
    {
        for (var i = 0; i < pages.Count; i++) if (pages[i] == page) return i;
        return -1;
    }
}
