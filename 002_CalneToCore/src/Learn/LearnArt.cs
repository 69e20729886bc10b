namespace CalneTo.Core.Learn;
// Learn's artwork addresses — a course's image and a lesson's picture, both under one root.
public static class LearnArt
{
    /// <summary>The root every Learn artwork lives under.</summary>
    public const string Base = "https://media.learn-art.example/learn";

    /// <summary>The course image's tall shelf aspect, width over height — two to three, every course's.</summary>
    public const double CourseAspect = 2.0 / 3.0;

    /// <summary>The lesson image's tall shelf aspect, width over height — three to two, every lesson's.</summary>
    public const double LessonAspect = 1.5;

    /// <summary>One course's tall image address, or <c>null</c> for a blank or unsafe key.</summary>
    public static System.Uri Course(string key) =>
        LearnApi.IsSafeSlug(key) ? new System.Uri($"{Base}/courses/{key}-tall.webp") : null;

    /// <summary>One lesson's picture address, or <c>null</c> for a blank or unsafe slug.</summary>
    public static System.Uri Lesson(string slug) =>
        LearnApi.IsSafeSlug(slug) ? new System.Uri($"{Base}/lessons/{slug}.webp") : null;
}
