/*
 * Builds every Learn screen phrase on demand by passing a fixed English phrase to Lang.T, or to
 * Lang.F along with its arguments. Nothing is stored, so each read goes back through Lang. Count
 * methods choose the singular phrase only when n is exactly 1, so 0 and negative counts take the
 * plural wording. Some members return values built from other members: Bead and Forward return
 * existing properties, and LessonState and OutlineLine join pieces the caller already holds. Go
 * and LessonState return null to mean there is nothing to show.
 */
using System.Collections.Generic;
using System.Globalization;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Learn;

/// <summary>
/// Every word Learn puts on screen, in one place.
///
/// Every member calls <c>T()</c> each time it is read, so a change of language shows at once.
/// </summary>
public static class LearnWords
{
    // ── Head ─────────────────────────────────────────────────────────────────

    public static string Title => Lang.T("Learn");
    public static string Watch => Lang.T("Watch");
    public static string SeeAll => Lang.T("See all");

    /// <summary>
    /// Takes no argument, so every item that uses it gets the same phrase no matter which video it
    /// stands for.
    /// </summary>
    public static string Untitled => Lang.T("Watch on YouTube");
    public static string OpenPlaylist => Lang.T("Open the whole playlist");
    public static string OpensYouTube => Lang.T("Opens YouTube in your browser");

    /// <summary>
    /// LessonState also uses this as its third state, so changing the phrase here changes that
    /// joined label too.
    /// </summary>
    public static string Warrior => Lang.T("Warrior");

    /// <summary>The strip under the head: how many deep-dives come with Warrior.</summary>
    public static string OfferTitle(int n) =>
        n == 1 ? Lang.F("{0} deep-dive comes with Warrior", n) : Lang.F("{0} deep-dives come with Warrior", n);

    /// <summary>
    /// OfferTitle's counted heading sits above this line; the line itself takes no number, so it
    /// reads the same for any count.
    /// </summary>
    public static string OfferLine => Lang.T("Every deep-dive in the library, and every power Ember has.");
    public static string SeeWarrior => Lang.T("See Warrior");

    // ── Loading / empty / owed ───────────────────────────────────────────────

    public static string Loading => Lang.T("Loading the library");
    public static string EmptyTitle => Lang.T("Nothing here yet");
    /// <summary>
    /// Asks the reader to retry but does not trigger a retry; Retry is the separate label for that
    /// action.
    /// </summary>
    public static string EmptyLine => Lang.T("Check your connection, then try again.");
    public static string EmptyFetching => Lang.T("Fetching the library…");
    public static string Retry => Lang.T("Try again");
    /// <summary>
    /// The curly apostrophes are part of the lookup phrase, so any translation table must match
    /// them exactly.
    /// </summary>
    public static string Offline => Lang.T("You’re offline. Lessons you’ve opened are saved on this PC.");

    // ── Today ────────────────────────────────────────────────────────────────

    public static string Today => Lang.T("Today’s read");
    /// <summary>
    /// The day is inserted as given; nothing here checks that it is positive.
    /// </summary>
    public static string TodayOnDay(int day) => Lang.F("Today’s read · Day {0}", day);
    public static string StartLesson => Lang.T("Start the lesson");
    public static string KeepReading => Lang.T("Keep reading");

    // ── Rows ─────────────────────────────────────────────────────────────────

    public static string Minutes(int n) => Lang.F("{0} min", n);
    /// <summary>
    /// Only counts other than 1 get the word "short": Parts(1) gives "1 part", while Parts(0) and
    /// Parts(3) give "0 short parts" and "3 short parts".
    /// </summary>
    public static string Parts(int n) => n == 1 ? Lang.F("{0} part", n) : Lang.F("{0} short parts", n);
    public static string Questions(int n) => n == 1 ? Lang.F("{0} question", n) : Lang.F("{0} questions", n);
    public static string Lessons(int n) => n == 1 ? Lang.F("{0} lesson", n) : Lang.F("{0} lessons", n);

    public static string ContinueHead => Lang.T("Continue");
    public static string Courses => Lang.T("Courses");

    /// <summary>"Part 2 of 3".</summary>
    public static string PartOf(int n, int of) => Lang.F("Part {0} of {1}", n, of);

    /// <summary>
    /// Has the same argument order as PartOf but no noun, so the caller's surrounding text must say
    /// what is being counted.
    /// </summary>
    public static string NOfM(int n, int of) => Lang.F("{0} of {1}", n, of);

    /// <summary>Two facts about a row, one separator, one line.</summary>
    public static string Pair(string a, string b) => $"{a} · {b}";
    /// <summary>
    /// Has no singular branch, so WithWarrior(1) reads "1 with Warrior" using the same phrase as
    /// any other count.
    /// </summary>
    public static string WithWarrior(int n) => Lang.F("{0} with Warrior", n);

    /// <summary>A course row's one sentence for automation: what it is, its line, and how much is
    /// finished.</summary>
    public static string CourseDescription(string title, string line, string progress) =>
        Lang.F("{0}. {1}. {2} finished.", title, line, progress);

    /// <summary>The hero's one sentence for automation: the lesson's title and where its reader
    /// got to.</summary>
    public static string ResumeDescription(string title, string progress) =>
        Lang.F("Continue {0}, {1}", title, progress);

    /// <summary>A progress bead's state, said out loud.</summary>
    public static string BeadFinished => Lang.T("Finished");
    public static string BeadStarted => Lang.T("Started");
    public static string BeadNotYet => Lang.T("Not yet");
    public static string BeadWarrior => Lang.T("Opens with Warrior");

    /// <summary>
    /// Read maps to BeadFinished. Any value other than Read, Started or Warrior falls through to
    /// BeadNotYet, so the default reads as untouched.
    /// </summary>
    public static string Bead(LessonBead bead) => bead switch
    {
        LessonBead.Read => BeadFinished,
        LessonBead.Started => BeadStarted,
        LessonBead.Warrior => BeadWarrior,
        _ => BeadNotYet,
    };

    /// <summary>An ordinal like "01", formatted invariantly.</summary>
    public static string CourseNumber(int n) => n.ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the same phrase as CourseOutline, but the two are separate members, so editing one
    /// leaves the other unchanged.
    /// </summary>
    public static string Course => Lang.T("Course");

    /// <summary>"1 of 8 done".</summary>
    public static string CourseDone(int n, int of) => Lang.F("{0} of {1} done", n, of);
    public static string UpNext => Lang.T("Up next");

    /// <summary>"Done", on a finished lesson.</summary>
    public static string LessonDone => Lang.T("Done");

    public static string ContinueCourse => Lang.T("Continue the course");
    public static string ReadAgain => Lang.T("Read the course again");

    /// <summary>
    /// Plural agreement ("comes" against "come") lives in two separate source phrases, so a
    /// translation needs both.
    /// </summary>
    public static string CourseOfferTitle(int n) =>
        n == 1 ? Lang.F("{0} lesson here comes with Warrior", n) : Lang.F("{0} lessons here come with Warrior", n);

    public static string CourseOfferLine =>
        Lang.T("You can open each one and read its first part. Warrior opens the rest of the course.");

    /// <summary>Up to three states, in a fixed order: done, up next, Warrior. null when there is none.</summary>
    public static string LessonState(bool done, bool next, bool warrior)
    {
        // The capacity of 3 matches the three flags, which is the largest number of parts the list
        // can hold.
        var parts = new List<string>(3);
        // The order is fixed whatever the flags: done=false, next=true, warrior=true gives "Up
        // next, Warrior".
        if (done) parts.Add(LessonDone);
        if (next) parts.Add(UpNext);
        if (warrior) parts.Add(Warrior);
        // The ", " separator is not passed through Lang, so it stays the same in every language.
        // With all three flags false the result is null, which OutlineLesson treats as having no
        // state.
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    // ── Reader ───────────────────────────────────────────────────────────────

    public static string CloseLesson => Lang.T("Close the lesson");

    /// <summary>"Course · Lesson 2".</summary>
    public static string LessonNumber(string course, int n) => Lang.F("{0} · Lesson {1}", course, n);

    public static string KeyIdea => Lang.T("The key idea");
    public static string InLesson => Lang.T("In this lesson");
    public static string Opening => Lang.T("The opening");

    /// <summary>
    /// Like Questions, but with the "Check yourself" prefix inside each phrase, so the two wordings
    /// are translated separately.
    /// </summary>
    public static string CheckCount(int n) =>
        n == 1 ? Lang.F("Check yourself · {0} question", n) : Lang.F("Check yourself · {0} questions", n);

    /// <summary>
    /// Start, ToCheck, Finish and NextPart are the four labels Forward chooses from.
    /// </summary>
    public static string Start => Lang.T("Start");
    public static string Back => Lang.T("Back");
    /// <summary>
    /// This is also Forward's fallback, used for any LessonLogic.Forward value other than Start,
    /// Check and Finish.
    /// </summary>
    public static string NextPart => Lang.T("Next part");
    public static string ToCheck => Lang.T("Check yourself");
    public static string Finish => Lang.T("Finish the lesson");

    /// <summary>"Check yourself · 1 of 3", over the check's own card.</summary>
    public static string CheckEyebrow(int n, int of) => Lang.F("Check yourself · {0} of {1}", n, of);
    /// <summary>
    /// Matches CheckRight and CheckClose below, which only prefix a verdict to an explanation and
    /// never report a score.
    /// </summary>
    public static string CheckLine => Lang.T("Pick one. There’s no score, only what Ember says next.");
    /// <summary>
    /// The explanation is inserted as given and is not translated here, so the caller must pass
    /// text that is already in the reader's language.
    /// </summary>
    public static string CheckRight(string why) => Lang.F("That’s it. {0}", why);
    /// <summary>
    /// Has the same shape as CheckRight; only the leading verdict word differs, and the explanation
    /// is placed as given.
    /// </summary>
    public static string CheckClose(string why) => Lang.F("Close. {0}", why);
    /// <summary>
    /// Returns the same English phrase as ContinueHead, but the two are separate members and can be
    /// translated alike.
    /// </summary>
    public static string CheckContinue => Lang.T("Continue");
    public static string YourPick => Lang.T("Your pick");
    public static string Sources => Lang.T("Sources");

    public static string DoneTitle => Lang.T("Lesson done");
    /// <summary>
    /// The two counts are inserted as given, so nothing stops n from being larger than of.
    /// </summary>
    public static string DoneRight(int n, int of) => Lang.F("{0} of {1} right", n, of);

    // ── Strip further down ───────────────────────────────────────────────────

    public static string Take => Lang.T("Take these with you");
    public static string TryTonight => Lang.T("Try this tonight");
    /// <summary>
    /// NextLesson and BackToLearn are plain labels; choosing which one to show is not done in this
    /// class.
    /// </summary>
    public static string NextLesson => Lang.T("Next lesson");
    public static string BackToLearn => Lang.T("Back to Learn");

    /// <summary>Which action the pill asks with.</summary>
    public static string Forward(LessonLogic.Forward f) => f switch
    {
        LessonLogic.Forward.Start => Start,
        LessonLogic.Forward.Check => ToCheck,
        LessonLogic.Forward.Finish => Finish,
        _ => NextPart,
    };

    /// <summary>Where a call to action leads, in the screen's own words. null for any other key.</summary>
    public static string Go(string key) => key switch
    {
        "blocking"        => Lang.T("Open the adult content blocker"),
        "streak"          => Lang.T("Open Today"),
        "sleep"           => Lang.T("Open Sleep mode"),
        "antiuninstall"   => Lang.T("Open Uninstall lock"),
        "panic"           => Lang.T("Open Urge SOS"),
        "apps"            => Lang.T("Open Block apps"),
        "challenges"      => Lang.T("Open Challenges"),
        _                 => null,
    };

    // ── Inline paywall ───────────────────────────────────────────────────────

    /// <summary>Over the locked article: the rest of it comes with Warrior.</summary>
    public static string LockedTitle => Lang.T("The rest of this one comes with Warrior");
    /// <summary>
    /// The title is wrapped in curly quotes inside the phrase, so callers should pass it bare,
    /// without quotes of their own.
    /// </summary>
    public static string LockedLine(string title) =>
        Lang.F("You’ve read the opening of “{0}”. Warrior opens the whole article, and every other deep-dive.", title);
    public static string LockedCta => Lang.T("Unlock with Warrior");

    /// <summary>What separates the free reading from the guard.</summary>
    public static string InlineTitle => Lang.T("The reading is free. The guard is Warrior.");
    /// <summary>
    /// The "1 a.m." is literal text inside the phrase, not a time that is formatted, so it is
    /// translated as part of the sentence.
    /// </summary>
    public static string InlineLine => Lang.T("Everything above is yours either way. Warrior is the part that changes tonight: layered blocking, Sleep mode, and a lock your 1 a.m. self can’t undo.");

    /// <summary>"Getting it…" while a full lesson is being fetched.</summary>
    public static string Getting => Lang.T("Getting it…");

    /// <summary>"Get help" on an owed lesson's strip.</summary>
    public static string Help => Lang.T("Get help");

    /// <summary>Above an owed lesson: it was paid for, and the rest of it isn't here yet.</summary>
    public static string OwedTitle(LearnUnlock unlock) => unlock switch
    {
        LearnUnlock.Fetching => Lang.T("Getting the rest of this one"),
        LearnUnlock.Offline  => Lang.T("The rest is waiting for a connection"),
        _                    => Lang.T("We couldn’t open this one yet"),
    };
    /// <summary>
    /// Mirrors OwedTitle case for case. Both fall back to the could-not-open wording for any
    /// LearnUnlock value other than Fetching and Offline, so the title and line always describe the
    /// same state.
    /// </summary>
    public static string OwedLine(LearnUnlock unlock) => unlock switch
    {
        LearnUnlock.Fetching => Lang.T("You have Warrior, so the whole article is yours. It’s on its way to this PC."),
        LearnUnlock.Offline  => Lang.T("You have Warrior, so the whole article is yours. It comes down as soon as you’re back online."),
        _                    => Lang.T("You have Warrior, but the full article didn’t reach this PC. Try again in a minute. If it still won’t open, tell us and we’ll sort it out."),
    };

    // ── Gone ─────────────────────────────────────────────────────────────────

    /// <summary>"This lesson isn't here any more", and nothing more.</summary>
    public static string LessonGone => Lang.T("This lesson isn’t here any more");
    public static string CourseGone => Lang.T("This course isn’t here any more");
    /// <summary>
    /// Shared by LessonGone and CourseGone, so its wording must suit both a lesson and a course.
    /// </summary>
    public static string GoneLine => Lang.T("It may have been moved or taken down. The rest of the library is still yours.");

    // ── Loading a lesson ─────────────────────────────────────────────────────

    /// <summary>Shown while a lesson is being fetched, so the click doesn't read as dead.</summary>
    public static string LoadingLesson => Lang.T("Opening the lesson");

    /// <summary>The outline's line; the minutes are left out when they aren't known.</summary>
    public static string OutlineLine(string lessons, string minutes, string done) =>
        minutes == null ? Pair(lessons, done) : $"{lessons} · {minutes} · {done}";

    /// <summary>"Lesson 2, Title": a rail row's one sentence for automation, with its state when
    /// there is one.</summary>
    public static string OutlineLesson(int n, string title, string state) =>
        state == null
            ? Lang.F("Lesson {0}, {1}", n, title)
            : Lang.F("Lesson {0}, {1}, {2}", n, title, state);

    /// <summary>The reading rail's own words.</summary>
    public static string Reading => Lang.T("Reading now");

    /// <summary>A rail part's one sentence out loud; the current part is marked as on screen.</summary>
    public static string OutlinePart(string title, bool current) =>
        current ? Lang.F("{0}, on screen", title) : title;

    /// <summary>"Contents", the reader's rail.</summary>
    public static string Contents => Lang.T("Contents");

    /// <summary>"12 min left".</summary>
    public static string MinutesLeft(int n) => Lang.F("{0} min left", n);

    /// <summary>The outline's eyebrow.</summary>
    public static string CourseOutline => Lang.T("Course");
}
