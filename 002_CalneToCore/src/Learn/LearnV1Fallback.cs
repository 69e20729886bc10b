/*
 * Turns parsed v1 learn content into a v2 catalog plus a lesson per article, keyed by slug. Map
 * builds courses from categories and walks every track's articles. Each article goes through
 * Lesson, which picks the step text and counts its steps. Rev then hashes the article into a
 * revision. Each catalog entry reuses its lesson's step count and revision, so the two always
 * agree for the same article.
 */
namespace CalneTo.Core.Learn;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Maps a v1 <see cref="LearnContent"/> (the already-parsed <c>learn.md</c>) to the v2 model
/// — the floor that keeps the Learn screens rendering correct course/lesson content
/// before the server emits any v2 document (*"the current priority — content of already
/// parsed v1 md is an absolute priority"*).
///
/// Exhaustive mapping and its honest v2-only gaps:
///   - a track → a course titled/subtitled like the track;
///   - an article → a lesson keyed on the article SLUG (links are by content key, never position),
///     with the minutes and the explicit cta carried over and <c>stepCount</c> counted from the
///     text the lesson shows (the readable text, else the locked preview), zero when there is none;
///   - a locked article → body replaced by <see cref="Article.BodyPreview"/> (empty preview ⇒
///     no readable text at all), exactly as the headline-only entry does;
///   - a playlist → a course whose sections carry the videos (the Player reads
///     <c>sections</c> directly).
/// Gaps that need no server value and stay absent: <c>LearnCourse.Href</c>/<c>TraineeStage</c>
/// and <c>LearnLessonMeta.OpenMode</c> — v1's category grouping IS the traineeStage routing
/// today, so <c>null</c> means exactly that (the same rule the document's wire form uses).
/// Gaps that need a LIVE SERVER decision and therefore stay absent only on this floor:
/// <c>NextSlug</c> (<c>neutral</c>'s order is curated per stage server-side — this client must
/// NOT compute one) and <c>TryThis</c>/<c>Questions</c>/<c>Documents</c> (the authored
/// encoding/schema/keys are the known client contract). <c>Revision</c> is a deterministic
/// client hash of the v1 article — v1 carries none, and the exact wire key may not be
/// fabricated.
/// </summary>
public static class LearnV1Fallback
{
  /// <summary>The mapped v1 floor: a structural catalog and the single-step lesson per article.</summary>
  public sealed record Mapped(LearnCatalog Catalog, IReadOnlyDictionary<string, LearnLesson> Lessons);

  /// <summary>
  /// Map the v1 content as the floor. Structure only — the caller decides whether to show this
  /// (floor/cache) or a freshly promoted v2 document.
  /// </summary>
  public static Mapped Map(LearnContent content)
  {
    // OrderBy is stable, so categories with equal SortOrder keep their source order.
    List<LearnCourse> courses = content.Categories
      .OrderBy(static c => c.SortOrder)
      .Select(c => new LearnCourse(c.Key, c.Title, c.Subtitle, "", "", c.SortOrder, "en"))
      .ToList();

    // Slugs compare ordinally, so case matters. A later article with the same slug replaces the
    // earlier lesson here, while metas still gets an entry for each.
    Dictionary<string, LearnLesson> lessons = new(StringComparer.Ordinal);
    List<LearnLessonMeta> metas = [];
    foreach (LearnTrack track in content.Tracks())
      foreach (LearnArticle article in track.Articles)
      {
        // The lesson is built first so the meta below can copy its StepCount and Rev instead of
        // computing them a second time.
        LearnLesson lesson = Lesson(article);
        lessons[article.Slug] = lesson;
        metas.Add(new LearnLessonMeta(article.Slug, article.Category, article.Title, article.Subtitle,
          article.Minutes, article.Premium, article.SortOrder, "",
          null, null, HasQuiz: false, lesson.StepCount, lesson.Rev, "en", article.Cta));
      }

    // A course is kept only if some meta's Course matches its key, so a category with no articles
    // shows no empty course.
    List<LearnCourse> renderable = courses.Where(c => metas.Any(m => m.Course == c.Key)).ToList();
    // The premium flag is true only when Tier is exactly "premium", compared with case.
    LearnCatalog catalog = new("en", content.Fingerprint, content.Tier == "premium",
      renderable.ToValueList(), metas.ToValueList(), content.RenderablePlaylists().ToValueList());
    return new Mapped(catalog, lessons);
  }

  /// <summary>One v1 article as a single-step lesson (the floor has no server steps).</summary>
  public static LearnLesson Lesson(LearnArticle a)
  {
    // Locking decides which text is used: a locked article never exposes ReadableText, and an
    // unlocked one never uses its preview.
    bool locked = a.IsLocked;
    // Prefer the readable text, else (locked) the preview, else nothing.
    string? stepText = locked || LearnText.IsBlank(a.ReadableText) ? null : a.ReadableText;
    string? lockedPreview = locked && !LearnText.IsBlank(a.BodyPreview) ? a.BodyPreview : null;
    // An unlocked article with blank readable text splits the empty string, even when it has a
    // preview.
    LearnStepSplit split = LearnSteps.Split(stepText ?? lockedPreview ?? "");

    return new LearnLesson(a.Slug, Rev(a), "en", a.Premium, locked,
      a.Title, a.Subtitle, a.Minutes, a.Category, "",
      stepText, lockedPreview,
      ValueList<string>.Empty, ValueList<LearnQuestion>.Empty, null, a.Cta, split.Count);
  }

  /// <summary>
  /// A deterministic per-article revision WITHOUT inventing the server's exact key format
  /// (the wire form may not be fabricated): a stable hash of the v1 article's
  /// content. v1 carries no per-article revision, so this is the floor's own.
  /// </summary>
  public static string Rev(LearnArticle a)
  {
    // Minutes use the invariant culture so the hash does not change with the device locale. Both
    // Body and BodyPreview are included, so editing either one changes the revision.
    string[] parts = [a.Slug, a.Title, a.Subtitle, a.Minutes.ToString(CultureInfo.InvariantCulture),
      a.Premium ? "true" : "false", a.Cta, a.Body, a.BodyPreview];
    // A NUL separator keeps field boundaries distinct, so a slug "ab" with title "c" hashes
    // differently from slug "a" with title "bc".
    byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0', parts)));
    // Only the first 8 bytes of the digest are kept, giving 16 lowercase hex characters. With the
    // "v1-" prefix, every revision is 19 characters long.
    return "v1-" + Convert.ToHexStringLower(hash.AsSpan(0, 8));
  }
}
