/*
 * Pairs the bundled seed with fixed sample progress to give the preview its library, course and
 * lesson looks. Mapped reloads and remaps the seed on every read, and each entry point returns
 * null when no seed is bundled. Library joins the seed's catalog to the sample rows, Course reads
 * from a library fixed at day 4, and Lesson looks up one slug with every prerequisite counted as
 * ended.
 */
namespace CalneTo.Core.Learn;

/// <summary>
/// A read-only seam for the preview view: the bundled seed against this device's own
/// progress rows, so a change is judged on the real library rather than on examples.
/// Read-only end to end - no row is written, no network.
/// </summary>
public static class LearnPreview
{
    /// <summary>The seed mapped on its own terms, or null when the content is not bundled.</summary>
    public static LearnV1Fallback.Mapped? Mapped
    {
        get
        {
            // Nothing is cached, so each read of Mapped loads and maps the seed again.
            var content = LearnSeed.Load();
            return content is null ? null : LearnV1Fallback.Map(content);
        }
    }

    /// <summary>This device's progress: one lesson already ended, and optionally one started.</summary>
    public static IReadOnlyDictionary<string, LearnProgressRow> Progress(bool started)
    {
        // The comparer is ordinal, so a slug matches only with the exact same case.
        var rows = new Dictionary<string, LearnProgressRow>(StringComparer.Ordinal)
        {
            ["you-are-not-weak"] = LearnProgressMerge.Complete(null, "you-are-not-weak", 5, 0, 0, 1),
        };
        if (started)
        {
            rows["escalation-ladder"] = LearnProgressMerge.Record(null, "escalation-ladder", 2, 6, 2);
        }

        return rows;
    }

    public static LibraryFacts? Library(bool warrior, int? day, bool started = false)
    {
        // Read once into a local because every read of Mapped repeats the load.
        var mapped = Mapped;
        return mapped is null ? null : LessonLooks.Library(mapped.Catalog, Progress(started), warrior, day, false);
    }

    public static CourseFacts? Course(string key, bool warrior)
    {
        // Course always sees day 4 with no started lesson, since started keeps its default of
        // false.
        var library = Library(warrior, day: 4);
        return library is null ? null : LessonLooks.Course(library, key);
    }

    public static LessonFacts? Lesson(string slug, bool warrior)
    {
        var mapped = Mapped;
        // An unknown slug gives null, just as a missing seed does.
        if (mapped is null || !mapped.Lessons.TryGetValue(slug, out var lesson))
        {
            return null;
        }

        // Every prerequisite is taken as ended, so the looks here are about the content,
        // not about the seam.
        return LessonLooks.Lesson(lesson, mapped.Catalog, warrior, _ => true);
    }
}
