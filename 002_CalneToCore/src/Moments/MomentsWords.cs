/*
 * Turns each celebration scene into a SceneWords record of eyebrow, title, line, chip and result
 * button, with every string passed through Loc.T or Loc.F. Callers pass the current beat index,
 * and some scenes show an earlier number on early beats and the new one later, so the count
 * visibly ticks up. Badge wording relies on BadgeKind.Of to pick a day count, "Winner" or the
 * badge's own title.
 */
using Loc = CalneTo.Core.Languages.Lang;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Moments;

/// <summary>
/// Every word a scene shows, so all of it goes through the translation layer.
/// </summary>
public static class MomentsWords
{
    public static string Next => Loc.T("Continue");
    public static string LetsGo => Loc.T("Let’s go");

    /// <summary>The "DAYS" unit label.</summary>
    public static string Days => Loc.T("DAYS");

    public static string DayText(int d) => Loc.F("Day {0}",
        d.ToString("N0", System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>The words for one scene at the given beat.</summary>
    public static SceneWords Scene(MomentScene scene, int? day, int beat)
    {
        // Any scene type not matched here drops out to the empty SceneWords at the end of the
        // method.
        switch (scene)
        {
            case MomentScene.Back b:
                string line;
                string? chip = null;
                switch (b.Streak)
                {
                    case ReturnStreak.Grew g:
                        // A one-day absence gets its own singular sentence rather than a formatted
                        // count.
                        line = b.AwayDays == 1
                            ? Loc.T("I kept guard for 1 day. Your streak kept growing.")
                            : Loc.F("I kept guard for {0} days. Your streak kept growing.", b.AwayDays);
                        // Beats 0 to 2 show the old streak (g.From), and from beat 3 on the chip
                        // shows g.To.
                        chip = DayText(beat >= 3 ? g.To : g.From);
                        break;
                    case ReturnStreak.Fresh f:
                        line = Loc.T("I missed you. Your new spark is growing.");
                        chip = DayText(f.Day);
                        break;
                    // If the streak is neither Grew nor Fresh, chip stays null and no day chip is
                    // shown.
                    default:
                        line = Loc.T("I missed you. Switch me on and we’ll light a new spark.");
                        break;
                }
                return new SceneWords(null, Loc.T("You’re back!"), line, chip);

            case MomentScene.Rekindled:
                return new SceneWords(null,
                    EmberSceneWords.RekindledHeading, EmberSceneWords.RekindledLine);

            // Before beat 1 the title shows the previous day, clamped at 0, so N=1 reads "Day 0"
            // and then "Day 1". Big days get the proud line, and other days get the rotating
            // DayLine.
            case MomentScene.Day day2:
                return new SceneWords(null,
                    DayText(beat >= 1 ? day2.N : Math.Max(day2.N - 1, 0)),
                    day2.Big
                        ? Loc.F("{0} days. That’s something to be proud of.", day2.N)
                        : DayLine(day2.N));

            case MomentScene.Stage st:
                var stage = EmberStages.ForDay(st.ToDay);
                // The chapter is the 1-based position of GateAtMost(ToDay) in Gates. If IndexOf
                // returns -1 this gives 0, which Math.Max below lifts to chapter 1.
                var chapter = Array.IndexOf(MomentsPlanner.Gates,
                    MomentsPlanner.GateAtMost(st.ToDay)) + 1;
                return new SceneWords(Loc.F("Chapter {0} · Day {1}", Math.Max(chapter, 1), st.ToDay),
                    EmberStages.Title(stage),
                    StageLine(stage));

            case MomentScene.Challenge ch:
                var fin = ch.Finish;
                // A held challenge celebrates its full length, and otherwise the title shows the
                // best run.
                if (fin.Held)
                    return new SceneWords(null, Loc.T("Held every day."),
                        Loc.F("All {0} days. Every one of them yours.", fin.Days),
                        default,
                        Loc.T("See the result"));
                return new SceneWords(null, Loc.F("Your best: {0} days", fin.Best),
                    Loc.F("{0} is over. A run like that is real.", fin.Title),
                    default,
                    Loc.T("See the result"));

            case MomentScene.Badge b:
                return new SceneWords(null, Loc.T("New badge!"),
                    Loc.F("{0}. It’s on your profile now.", BadgeName(b.Moment)), default, default);
        }

        return new SceneWords(null, "", "");
    }

    /// <summary>A line that rotates with the day count.</summary>
    public static string DayLine(int d)
    {
        // The line cycles every five days, so d=7 gives remainder 2, "Today counts too". A
        // negative d gives a negative remainder and lands on the default line.
        return (d % 5) switch
        {
            0 => Loc.T("Another clean day. My flame is growing."),
            1 => Loc.T("One more day, done. I’m proud of you."),
            2 => Loc.T("Today counts too. Let’s keep it going."),
            3 => Loc.T("Day by day, we’re growing something good."),
            _ => Loc.T("My flame grew a little more today."),
        };
    }

    public static string StageLine(EmberStage stage) => stage switch
    {
        EmberStage.Spark => Loc.T("The spark is lit. Ember’s first flicker comes tomorrow."),
        EmberStage.Flicker => Loc.T("Ember’s first flicker. Day one is the hardest one, and you did it."),
        EmberStage.Glow => Loc.T("A week of clean days. The flicker settles into a steady glow."),
        EmberStage.Flame => Loc.T("Two weeks. Ember burns as a real flame now."),
        EmberStage.Blaze => Loc.T("A month of choosing yourself, every single day. Ember blazes."),
        EmberStage.Bonfire => Loc.T("Two months. Ember grows into a bonfire."),
        EmberStage.Beacon => Loc.T("Ninety days. Ember is a beacon now, bright enough to see from far off."),
        EmberStage.Sun => Loc.T("Half a year. Ember burns like a small sun."),
        _ => Loc.T("A whole year. Starfire, and a chapter for every year after.")
    };

    /// <summary>"1 day to Glow", or null once they're at the last stage.</summary>
    public static (
        double Fraction, string Label
    )? NextStage(int d)
    {
        var stage = EmberStages.ForDay(d);
        // There is no progress bar once the current stage has no next stage.
        if (EmberStages.Next(stage) is not EmberStage next) return null;

        // Clamping the span to at least 1 avoids dividing by zero. If a stage starts on day 7 and
        // the next on day 14, then d=10 gives 3/7 ≈ 0.43 and "4 days to …".
        double span = Math.Max(EmberStages.FromDay(next) - EmberStages.FromDay(stage), 1);
        var left = EmberStages.FromDay(next) - d;
        return ((d - EmberStages.FromDay(stage)) / span,
            left == 1 ? Loc.F("1 day to {0}", EmberStages.Title(next))
                : Loc.F("{0} days to {1}", left, EmberStages.Title(next)));
    }

    public static string BadgeName(BadgeMoment b) => BadgeKind.Of(b.AchievementKey) switch
    {
        BadgeKind.Streak s => s.Days == 1 ? Loc.T("1 day") : Loc.F("{0} days", s.Days),
        BadgeKind.Win => Loc.T("Winner"),
        _ => b.Title
    };

    /// <summary>
    /// Same badge name as BadgeName, prefixed for use as a small caption.
    /// </summary>
    public static string Rider(BadgeMoment b)
        => Loc.F("New badge · {0}", BadgeName(b));

    /// <summary>
    /// In Scene, only Stage sets Eyebrow, only Back sets Chip, and only Challenge sets Result.
    /// </summary>
    public sealed record SceneWords(string? Eyebrow, string Title, string Line,
        string? Chip = null, string? Result = null);
}
