/*
 * Declares the sealed positional records that carry learning data between the catalog, progress
 * and the screens, so each value is set once through its constructor and records of the same type
 * compare by value. LessonRow and LessonProgress are the item types. LibraryFacts and CourseFacts
 * each bundle a list of LessonRow with a string-keyed LessonProgress map and a Warrior flag, and
 * LessonPart holds one part's LearnMarkdown blocks. LibraryFacts' V2 and Offline default to false,
 * so callers may omit them. LibraryFacts is the only record here that adds a member of its own.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Learn;

/// <summary>
///     One lesson as the shells render it — the <see cref="Library" /> row plus the access fields the facts chain
///     decides. <c>Locked</c> is unadvertised Warrior content: absent from the catalog/manifest responses, joined
///     server-side only when the caller is Warrior.
/// </summary>
public sealed record LessonRow(
    string Slug,
    string Course,
    string Title,
    string Subtitle,
    string Summary,
    int Minutes,
    int Parts,
    int Questions,
    bool Premium,
    bool Locked,
    // A Day 1..N calendar content drop; null when the course has no day range.
    int? DayFrom,
    int? DayTo);

/// <summary>
///     Per-lesson progress as the shells upsert it — the latest part reached, the lesson's part count, and whether the
///     lesson was finished.
/// </summary>
public sealed record LessonProgress(
    int LastStep,
    int Steps,
    bool Completed,
    long UpdatedAt);

/// <summary>
///     Everything the library screen is composed from — read off the pinned catalog page, the lesson manifest and the
///     owner's progress, plus whether they are Warrior (which reveals the unlisted lessons) and whether offline mode
///     applies (which filters the list down to the downloaded lessons when there are any).
/// </summary>
public sealed record LibraryFacts(
    ValueList<CourseRow> Courses,
    ValueList<LessonRow> Lessons,
    IReadOnlyDictionary<string, LessonProgress> Progress,
    ValueList<LearnPlaylist> Playlists,
    bool Warrior,
    int? Day,
    // The learn rotation v2 content drop ships because this build claims it.
    bool V2 = false,
    // The library is being read offline: the list is filtered down to the lessons downloadable for this session.
    bool Offline = false)
{
    /// <summary>
    /// Checks only Lessons and Playlists and never Courses, so 3 courses with 0 lessons and 0
    /// playlists still gives true, while a single playlist with no lessons gives false.
    /// </summary>
    public bool IsEmpty => Lessons.Count == 0 && Playlists.Count == 0;
}

/// <summary>
///     The facts the lesson screen renders from — one course (or, for a playlist, the playlist treated as one), its
///     lessons, the owner's progress and their Warrior tier.
/// </summary>
public sealed record CourseFacts(
    CourseRow Course,
    ValueList<LessonRow> Lessons,
    IReadOnlyDictionary<string, LessonProgress> Progress,
    bool Warrior);

/// <summary>
///     One part of a lesson — its title plus its body blocks. Shells split a lesson's markdown on the
///     thematic-break lines a lesson uses as part separators, then render each part's blocks as rich text; the
///     split itself is <see cref="LearnMarkdown.Parts" />.
/// </summary>
public sealed record LessonPart(string Title, ValueList<LearnMarkdown.Block> Blocks);
