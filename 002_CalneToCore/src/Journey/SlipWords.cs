/*
 * Supplies every text for the slip flow. Fixed strings go through Lang.T and strings with
 * placeholders through Lang.F. Each member is evaluated on every read, so it reflects the current
 * language when read. Counts and stage names come from SlipLogic, EmberStages and JourneyWords,
 * which keeps the words in step with the logic.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Journey;

/// <summary>
/// The words of "I slipped", beside SlipLogic so there is one wording for
/// one screen.
/// </summary>
public static class SlipWords
{
    public static string Title => Lang.T("I slipped");
    /// <summary>
    /// The total comes from SlipLogic.Steps, so StepsOf(2) reads "Step 2 of 5".
    /// </summary>
    public static string StepsOf(int step) => Lang.F("Step {0} of {1}", step, SlipLogic.Steps);
    public static string Skip => Lang.T("Skip");
    public static string Back => Lang.T("Back");
    public static string Continue => Lang.T("Continue");
    public static string BackToToday => Lang.T("Back to Today");

    /// <summary>The opening line, and the whole of the message: there is
    /// nothing to forgive here.</summary>
    public static string HonestTitle => Lang.T("Thanks for telling me. That took guts.");
    /// <summary>
    /// Shown together with HonestTitle as the opening screen's two lines.
    /// </summary>
    public static string HonestLine => Lang.T("A slip is a moment, not who you are.");

    /// <summary>Step 3's announcement.</summary>
    public static string ResetsTitle(int day) => Lang.F("Day {0} resets to Day 0.", day);
    /// <summary>
    /// Goes under ResetsTitle, which takes the day count that was reset, for example Day 9 becomes
    /// "Day 9 resets to Day 0."
    /// </summary>
    public static string ResetsLine => Lang.T("Your best and everything you’ve earned stay exactly as they are.");

    /// <summary>
    /// The step-2 question above the trigger chips, whose labels come from Trigger.
    /// </summary>
    public static string WhatAsk => Lang.T("What was going on just before? Pick any that fit.");
    public static string When => Lang.T("When was it?");
    /// <summary>
    /// Three fixed labels, built again on every read.
    /// </summary>
    public static IReadOnlyList<string> WhenOptions =>
        [Lang.T("Just now"), Lang.T("Earlier today"), Lang.T("Yesterday")];
    public static string Note => Lang.T("Anything else? (optional)");
    /// <summary>
    /// Shown under the optional note field, whose length Write caps at 500.
    /// </summary>
    public static string NoteHint => Lang.T("Writing it down helps you spot patterns.");
    public static string PrivateLine => Lang.T("Only you see this. It stays on this PC, never shared.");

    /// <summary>Card chip and step-2 detail, one wording everywhere.</summary>
    public static string Trigger(SlipTrigger t) => t switch
    {
        SlipTrigger.Bored => Lang.T("Bored"),
        SlipTrigger.Stressed => Lang.T("Stressed"),
        SlipTrigger.Lonely => Lang.T("Lonely"),
        SlipTrigger.LateNight => Lang.T("Late night"),
        SlipTrigger.Scrolling => Lang.T("Scrolling"),
        SlipTrigger.NoSleep => Lang.T("Couldn’t sleep"),
        SlipTrigger.Alcohol => Lang.T("Alcohol"),
        _ => Lang.T("Something else"),
    };

    // The shelf, shared with the result screen.
    public static string Shelf => Lang.T("Your streaks");
    /// <summary>
    /// A label for the shelf; which entry gets it is decided where the shelf is drawn.
    /// </summary>
    public static string New => Lang.T("New");
    /// <summary>
    /// A shelf entry, so DaysShort(12) reads "12 d".
    /// </summary>
    public static string DaysShort(int d) => Lang.F("{0} d", d);
    /// <summary>
    /// One kept streak gets its own wording. Every other count, including 0, uses the plural form,
    /// for example "Your streaks, 3 kept".
    /// </summary>
    public static string ShelfSaid(int n) => n == 1
        ? Lang.T("Your streaks, 1 kept")
        : Lang.F("Your streaks, {0} kept", n);

    /// <summary>Step 5's two voices: one for the person whose streak was
    /// kept, one for a fresh start.</summary>
    public static string KeptTitle(int day, EmberStage stage) =>
        Lang.F("Your {0}-day {1} is kept with your streaks.", day, EmberStages.Title(stage));
    /// <summary>
    /// Follows KeptTitle, whose stage name comes from EmberStages.Title. This is the voice for a
    /// spark that Keeps would retain.
    /// </summary>
    public static string KeptLine => Lang.T("It’s yours forever. And nothing you earned is taken away:");
    /// <summary>
    /// The fresh-start pair, for a count that keeps nothing, such as Day 0.
    /// </summary>
    public static string FreshTitle => Lang.T("A new spark, and nothing is lost.");
    public static string FreshLine => Lang.T("Nothing you earned is taken away:");

    /// <summary>Stats card labels.</summary>
    public static string StatTotal => Lang.T("clean days in total");
    /// <summary>
    /// Labels for the stats card. The best value comes from SlipLogic.Best and the total from
    /// TotalDays.
    /// </summary>
    public static string StatBest => Lang.T("best streak");
    public static string StatUrges => Lang.T("urges beaten");

    /// <summary>
    /// The header pair over the step-4 offer.
    /// </summary>
    public static string PlanTitle => Lang.T("Let’s make tomorrow easier");
    public static string PlanLine => Lang.T("One small change, from what you told me.");
    /// <summary>
    /// Reuses Trigger, so the reason line matches the chip exactly. Other reads "Something else".
    /// </summary>
    public static string Because(SlipTrigger t) =>
        Lang.F("Because you said: {0}", Trigger(t));
    /// <summary>
    /// Both from and until are times that are already formatted. Clock below turns minutes into
    /// such a string.
    /// </summary>
    public static string FixSleep(string from) =>
        Lang.F("Turn on Sleep mode from {0}?", from);
    public static string FixSleepLine(string until) =>
        Lang.F("Every app rests until {0}. Calls and messages still come through.", until);
    /// <summary>
    /// Shown once FixOn is true for the sleep Fix.
    /// </summary>
    public static string FixSleepDone => Lang.T("Done. Tonight, I’ll take the late shift.");

    /// <summary>
    /// Two pairs for the fresh start: Seed says Day 0 begins now, and SeedOff says it waits until
    /// protection is turned on.
    /// </summary>
    public static string SeedTitle => Lang.T("Day 0 starts now.");
    public static string SeedLine => Lang.T("A new spark. I’m right here with you, tonight too.");
    public static string SeedOffTitle => Lang.T("A new spark starts when you’re protected.");
    public static string SeedOffLine => Lang.T("Turn your protection on from Today, and Day 0 begins.");

    /// <summary>The next goal line. The times-reached line carries the
    /// honesty beat: after one slip, they have reached this stage before,
    /// so they can do it again.</summary>
    public static string Goal(int days) => Lang.F("Next goal: {0} days", days);

    // One time gets its own line rather than "1 times".
    public static string GoalLine(int? times) =>
        times is > 1
            ? Lang.F("{0} tomorrow. You’ve reached {1} {2} times before.",
                  EmberStages.Title(EmberStage.Flicker),
                  EmberStages.Title(EmberStage.Glow), times)
            : times is 1
                ? Lang.F("{0} tomorrow. You’ve reached {1} 1 time before.",
                  EmberStages.Title(EmberStage.Flicker),
                  EmberStages.Title(EmberStage.Glow))
                : Lang.F("{0} tomorrow. {1} comes on Day {2}.",
                  EmberStages.Title(EmberStage.Flicker),
                  EmberStages.Title(EmberStage.Glow),
                  EmberStages.FromDay(EmberStage.Glow));

    // Re-exported so the front needs one import.
    public static string Clock(int minutes, System.Globalization.CultureInfo? culture = null) =>
        JourneyWords.Clock(minutes, culture);
}
