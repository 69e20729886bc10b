/*
 * Names the target of a link, either a course key or a lesson slug, with one factory for each
 * kind.
 */
namespace CalneTo.Core.Learn;

/// <summary>
/// What a link is being asked to open.
/// </summary>
public readonly record struct LearnRoute(LearnRoute.Kinds Kind, string Key)
{
    public static LearnRoute Course(string key) => new(Kinds.Course, key);
    public static LearnRoute Lesson(string slug) => new(Kinds.Lesson, slug);

    public enum Kinds
    {
        Course,
        Lesson,
    }
}
