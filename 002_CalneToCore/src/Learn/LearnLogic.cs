/*
 * Pure rules over a lesson's parts: which blocks a part shows, when the sources box appears, and
 * whether a lesson counts as read or owed. All of these are decided from the LessonFacts flags.
 */
namespace CalneTo.Core.Learn;

// The Learn tab's pure anatomy — no I/O, no UI: which blocks a lesson part shows,
// and what counts as read.

public static class LearnLogic
{
    // A part's blocks as far as the learner can see. A warrior or a locked lesson
    // sees none of the lesson's Premium blocks. With `endsInSources`, trailing
    // dividers are dropped so the sources box opens flush against the part's own
    // prose rather than under a rule.
    public static IReadOnlyList<LearnMarkdown.Block> PartBlocks(
        LessonPart part, LessonFacts lesson, bool endsInSources = false)
    {
        // ToList copies the blocks on both branches, so the trimming below never touches
        // part.Blocks.
        var blocks = lesson.Warrior || lesson.Locked
            ? part.Blocks.Where(b => b is not LearnMarkdown.Premium).ToList()
            : part.Blocks.ToList();
        if (endsInSources)
            while (blocks.Count > 0 && blocks[^1] is LearnMarkdown.Divider) blocks.RemoveAt(blocks.Count - 1);
        return blocks;
    }

    // Shown on the last part of an open lesson that carries sources.
    public static bool ShowsSources(LessonFacts lesson, int index) =>
        index == lesson.Parts.Count - 1 && !lesson.Locked && lesson.Sources.Count > 0;

    // Only an open lesson counts as read.
    public static bool CountsAsRead(LessonFacts lesson) => !lesson.Locked;

    // A lesson is owed when it is locked for a warrior.
    public static bool Owed(LessonFacts lesson) => lesson.Locked && lesson.Warrior;

    // The one http(s) destination a source box points at, else null.
    public static Uri? SoleLink(IEnumerable<LearnMarkdown.Span> spans)
    {
        // Spans without a URL are ignored and repeats collapse, so three spans linking one page
        // still give a sole link; two different URLs give null.
        var urls = spans.Select(s => s.Url).OfType<string>().Distinct().ToList();
        return urls.Count == 1 && Uri.TryCreate(urls[0], UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http"
            ? uri : null;
    }
}
