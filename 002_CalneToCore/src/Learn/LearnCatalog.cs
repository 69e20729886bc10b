/*
 * Holds one language's courses, lesson metadata and playlists, and answers lookups by slug and by
 * course key.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Learn;

public sealed record LearnCatalog(string Lang, string Fingerprint, bool Entitled, ValueList<LearnCourse> Courses, ValueList<LearnLessonMeta> Lessons, ValueList<LearnPlaylist> Playlists)
{
    /// <summary>
    /// Courses are not checked here.
    /// </summary>
    public bool IsEmpty => Lessons.Count == 0 && Playlists.Count == 0;

    /// <summary>
    /// On duplicate slugs the first wins; null when absent.
    /// </summary>
    public LearnLessonMeta Lesson(string slug) => Lessons.FirstOrDefault(l => l.Slug == slug);

    public IReadOnlyList<LearnLessonMeta> LessonsOf(string course)
    {
        List<LearnLessonMeta> list = [];
        list.AddRange(Lessons.Where(l => l.Course == course));
        return list.ToValueList();
    }

    /// <summary>The lesson after <paramref name="slug"/> along the flat course-by-course order; null when not found or at the end.</summary>
    public LearnLessonMeta Next(string slug)
    {
        // Lessons whose Course matches no course key are left out. Example: courses A[a1,a2] and
        // B[b1] give Next("a2") = b1 and Next("b1") = null.
        List<LearnLessonMeta> flat = Courses.SelectMany(c => LessonsOf(c.Key)).ToList();
        int i = flat.FindIndex(l => l.Slug == slug);
        return i >= 0 && i + 1 < flat.Count ? flat[i + 1] : null;
    }
}
