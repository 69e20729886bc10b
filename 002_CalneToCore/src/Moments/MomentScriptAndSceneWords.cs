/*
 * Turns a celebration scene into timed animation beats and supplies the localized words that go
 * with it. MomentScript.Of pattern-matches the scene type and returns a fixed, time-ordered list
 * of beats; each beat carries a millisecond-style offset, a mood, a pose, a flame stage and three
 * boolean flags. EmberSceneWords turns an EmberScene's Id and Day into a title, a shown line and a
 * spoken line, all through Lang.T or Lang.F. PlayerWords builds a map from invariant English
 * phrases to their translations for a given day. Neither class keeps state between calls, so the
 * methods can be called in any order.
 */
using System.Collections.Generic;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;

namespace CalneTo.Core.Moments;

/// <summary>A whole scene reduced to the data the renderer and the
/// narrator both synchronise to. The sketch draws Ember's words
/// itself; the phone reads the same list aloud, each beat at its
/// <c>At</c> time, sweeping for the beat it is on.</summary>
public static class MomentScript
{
    /// <summary>The beats of a scene, in time order.</summary>
    public static IReadOnlyList<MomentBeat> Of(MomentScene scene, int? day)
    {
        // A null day is treated as day 0. Only the Day, Challenge and default branches use this
        // stage; Back and Stage work out their own, and Rekindled always uses Spark.
        var flame = EmberStages.ForDay(day ?? 0);
        switch (scene)
        {
            // Every beat of a return uses one stage, taken from the scene's StageDay. When
            // StageDay is null, default gives the enum's zero value instead of a stage looked up
            // by day. The sequence runs from 0 to 3400, with the first flag raised at 320 and 1150
            // and the third flag raised on the last two beats.
            case MomentScene.Back back:
                EmberStage from = back.StageDay is { } d ? EmberStages.ForDay(d) : default;
                return
                [
                    new(0, EmberMood.Happy, EmberPose.Wave, from, false, false, false),
                    new(320, EmberMood.Surprised, EmberPose.Idle, from, true, false, false),
                    new(700, EmberMood.Determined, EmberPose.Idle, from, false, false, false),
                    new(1150, EmberMood.Excited, EmberPose.Cheer, from, true, false, false),
                    new(1850, EmberMood.Joy, EmberPose.Cheer, from, false, false, false),
                    new(2000, EmberMood.Love, EmberPose.Hug, from, false, false, true),
                    new(3400, EmberMood.Joy, EmberPose.Wave, from, false, false, true),
                ];
            // The second flag on the two later beats copies arrival.Big. A big arrival therefore
            // raises it at 700 and 1600, while a small one never raises it. The stage comes from
            // the day argument, not from the scene.
            case MomentScene.Day arrival:
                return
                [
                    new(0, EmberMood.Happy, EmberPose.Wave, flame, false, false, false),
                    new(700, EmberMood.Joy, EmberPose.Idle, flame, true, arrival.Big, false),
                    new(1600, EmberMood.Joy, EmberPose.Idle, flame, false, arrival.Big, true),
                ];
            // The flame changes stage between the 500 and 800 beats. The first three beats show
            // the stage for FromDay, and from 800 on the beats show the stage for ToDay. The 800
            // beat is the only one with the first flag set. If both days map to the same stage,
            // the beats look identical apart from mood and pose.
            case MomentScene.Stage stage:
                var from_ = EmberStages.ForDay(stage.FromDay);
                var toStage = EmberStages.ForDay(stage.ToDay);
                return
                [
                    new(0, EmberMood.Happy, EmberPose.Wave, from_, false, false, false),
                    new(300, EmberMood.Surprised, EmberPose.Idle, from_, false, false, false),
                    new(500, EmberMood.Determined, EmberPose.Idle, from_, false, false, false),
                    new(800, EmberMood.Excited, EmberPose.Cheer, toStage, true, true, false),
                    new(1350, EmberMood.Joy, EmberPose.Cheer, toStage, false, true, true),
                    new(2250, EmberMood.Joy, EmberPose.Idle, toStage, false, false, true),
                ];
            case MomentScene.Challenge challenge:
            {
                // A held challenge gets a four-beat sequence with a cheer, raising all three flags
                // together at 1350. Any other finish gets a shorter three-beat sequence with no
                // cheer, in which only the last beat, at 1800, raises the third flag.
                if (challenge.Finish.Held)
                    return
                    [
                        new(0, EmberMood.Happy, EmberPose.Wave, flame, false, false, false),
                        new(300, EmberMood.Wonder, EmberPose.Idle, flame, false, false, false),
                        new(1350, EmberMood.Excited, EmberPose.Cheer, flame, true, true, true),
                        new(2300, EmberMood.Joy, EmberPose.Cheer, flame, false, false, true),
                    ];
                return
                [
                    new(0, EmberMood.Happy, EmberPose.Wave, flame, false, false, false),
                    new(520, EmberMood.Wonder, EmberPose.Idle, flame, false, false, false),
                    new(1800, EmberMood.Happy, EmberPose.Idle, flame, false, false, true),
                ];
            }
            // Rekindling ignores both the day and the scene's data. It always plays at the Spark
            // stage, raises the first flag only at 1800 and never raises the other two.
            case MomentScene.Rekindled:
                return
                [
                    new(0, EmberMood.Calm, EmberPose.Breathe, EmberStage.Spark, false, false, false),
                    new(900, EmberMood.Wonder, EmberPose.Idle, EmberStage.Spark, false, false, false),
                    new(1800, EmberMood.Joy, EmberPose.Cheer, EmberStage.Spark, true, false, false),
                    new(2600, EmberMood.Happy, EmberPose.Idle, EmberStage.Spark, false, false, false),
                ];
            // Any scene type not matched above falls here and uses the stage for the given day. It
            // raises the first and third flags together at 600.
            default:
                return
                [
                    new(0, EmberMood.Happy, EmberPose.Wave, flame, false, false, false),
                    new(300, EmberMood.Surprised, EmberPose.Idle, flame, false, false, false),
                    new(600, EmberMood.Excited, EmberPose.Cheer, flame, true, false, true),
                    new(1400, EmberMood.Joy, EmberPose.Cheer, flame, false, false, true),
                ];
        }
    }
}

/// <summary>What each scene says: a name, the line Ember gives it,
/// the same line read aloud when a voice gave Ember one to speak with,
/// and the identifying line keepsakes match on. The lines read as
/// Ember's own delight, never as the app talking about itself.</summary>
public static class EmberSceneWords
{
    /// <summary>The name of the rekindling moment.</summary>
    public static string RekindledTitle => Lang.T("Rekindled");

    /// <summary>The headline shown over the rekindling moment.</summary>
    public static string RekindledHeading => Lang.T("Your fire never went out.");

    /// <summary>The line Ember gives a rekindling.</summary>
    public static string RekindledLine =>
        Lang.T("A slip doesn’t put me out. We start again from here.");

    /// <summary>The rekindling moment as a voice tells it.</summary>
    public static string RekindledSpoken => Lang.T(
        "Ember is stone, cracks open at dawn and lights again as a spark.");

    /// <summary>The heading shown when a long absence is noticed.</summary>
    public static string MissYouHeading => Lang.T("Still with me?");

    /// <summary>The line Ember gives after a long absence, inviting the person back.</summary>
    public static string MissYouLine => Lang.T(
        "I missed you. Switch me on and we’ll light a new spark.");

    /// <summary>The absence moment as a voice tells it: Ember missing you.</summary>
    public static string MissYouSpoken => Lang.T(
        "Ember shivers in the cold, his flame sputters, and he hopes you’ll switch him back on.");

    /// <summary>The choice that lights Ember again.</summary>
    public static string MissYouSwitchOn => Lang.T("Switch me on");

    /// <summary>Putting Ember to sleep again instead of lighting him.</summary>
    public static string MissYouNotNow => Lang.T("Not now");

    /// <summary>The title of a day arrival: the day, and from the first chapter
    /// the stage Ember has reached with it.</summary>
    public static string Title(EmberScene scene)
    {
        // The stage suffix is added only for the Chapter tier. A Chapter-tier scene yields the day
        // text, then " · ", then the stage title, while every other tier yields the day text
        // alone.
        var day = MomentsWords.DayText(scene.Day);
        return scene.Tier == EmberDays.Tier.Chapter
            ? day + " · " + EmberStages.Title(scene.Stage)
            : day;
    }

    /// <summary>The line Ember gives a day, falling back to the plain day line.</summary>
    public static string Line(EmberScene scene)
    {
        // The count is formatted with digit grouping for the current culture, so day 1500 prints
        // as "1,500" under an en-US culture. It feeds only the bigday, hundreds and thousands
        // lines.
        var days = scene.Day.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        // Ids not listed here, including an unknown one, fall back to MomentsWords.DayLine.
        // year.orbit uses whole-year integer division instead of the day count: day 730 gives 2,
        // and day 1000 also gives 2.
        return scene.Id switch
        {
            "firstlight" => Lang.T("You lit the first flame."),
            "flip" => Lang.T("Flipped it. Day two."),
            "three" => Lang.T("One, two, three. Three days."),
            "five" => Lang.T("High five! Five days."),
            "week" => Lang.T("A whole week. I’m glowing."),
            "ten" => Lang.T("Double digits. Ten days."),
            "twoweeks" => Lang.T("Two weeks. A real flame now."),
            "steps" => Lang.T("Three weeks, one step at a time."),
            "flipbook" => Lang.T("A month of you. Look how bright."),
            "fifty" => Lang.T("Fifty days. Look how bright I get."),
            "roar" => Lang.T("Sixty days. Big enough to keep someone warm."),
            "beacon" => Lang.T("Ninety days. I can be seen for miles."),
            "hundred" => Lang.T("A hundred days. Triple digits."),
            "sunrise" => Lang.T("Half a year. I’m a little sun."),
            "oneyear" => Lang.T("A year. You’re written in the stars."),
            "golden" => Lang.T("Five hundred days. Solid gold."),
            "thousand" => Lang.T("A thousand days. Written in the stars."),
            "supernova" => Lang.T("Five thousand days. Look what you made."),
            "tenthousand" => Lang.T("Ten thousand days. You did this."),
            "stretch" => Lang.T("Up and stretching. Another clean day."),
            "hiccup" => Lang.T("Hic! Another clean day anyway."),
            "juggle" => Lang.T("Keeping it all in the air. Another clean day."),
            "peekaboo" => Lang.T("Peekaboo! Another clean day."),
            "marshmallow" => Lang.T("Toasted to perfection. Another clean day."),
            "heartpuff" => Lang.T("Sending you some love. Another clean day."),
            "twirl" => Lang.T("Ta-da! Another clean day."),
            "bounce" => Lang.T("Boing. Another clean day."),
            "drumroll" => Lang.T("Ba-dum-tss. Another clean day."),
            "hairdo" => Lang.T("New look. Another clean day."),
            "cocoa" => Lang.T("Warm and cosy. Another clean day."),
            "sneeze" => Lang.T("Bless you. Another clean day."),
            "lighthouse" => Lang.T("There you are. Another clean day."),
            "shades" => Lang.T("Too bright. Another clean day."),
            "wish" => Lang.T("Wish made. Another clean day."),
            "bigday.spin" => Lang.F("{0} days. Look how bright I get.", days),
            "bigday.rocket" => Lang.F("{0} days. Straight up.", days),
            "bigday.fountain" => Lang.F("{0} days. Look at it all come down.", days),
            "hundreds.dive" or "hundreds.loop" or "hundreds.springboard" => Lang.F("{0} days. Through the hoops.", days),
            "thousands.sparkler" => Lang.F("{0} days. Written in light.", days),
            "thousands.hoops" => Lang.F("{0} days. Through every zero.", days),
            "year.orbit" => Lang.F("{0} years. A star for every one.", scene.Day / 365),
            _ => MomentsWords.DayLine(scene.Day),
        };
    }

    /// <summary>The scene as a voice tells it; empty for a scene without one.</summary>
    public static string Spoken(EmberScene scene) => scene.Id switch
    {
        "firstlight" => Lang.T("A tiny spark catches, grows into Ember, and he opens his eyes for the first time."),
        "flip" => Lang.T("Ember flips the 1 like a pancake and it lands as a 2."),
        "three" => Lang.T("Ember counts three days on the tips of his flame."),
        "five" => Lang.T("Five sparks become fingers and Ember high-fives the 5."),
        "week" => Lang.T("The week’s seven days light up and wrap round Ember as a glow."),
        "ten" => Lang.T("Ember rides the 0 like a unicycle and stands on 10."),
        "twoweeks" => Lang.T("Ember spins twice and grows into a real flame."),
        "steps" => Lang.T("Ember climbs three steps, one for each week."),
        "flipbook" => Lang.T("Ember flips a book of himself growing, and jumps out of the last page."),
        "fifty" => Lang.T("Ember leaps, spins and bursts into his power form."),
        "roar" => Lang.T("Ember takes a big breath and roars a column of sparks."),
        "beacon" => Lang.T("A beam rises from Ember and sweeps all the way round."),
        "hundred" => Lang.T("The zeros of 100 become fire hoops and Ember dives through them."),
        "sunrise" => Lang.T("Ember rises over the number like the sun."),
        "oneyear" => Lang.T("Ember draws the year as a circle of twelve stars, and the first star joins him."),
        "golden" => Lang.T("Ember turns gold from his feet to his tips, with a crown of flame."),
        "thousand" => Lang.T("Ember writes 1000 in the air and flies through its zeros."),
        "supernova" => Lang.T("Ember’s light gathers into a point, then blooms into his biggest form."),
        "tenthousand" => Lang.T("Ember’s whole journey flashes past, and his stars draw his shape."),
        "stretch" => Lang.T("Ember wakes into a big stretch, yawns and shivers happily."),
        "hiccup" => Lang.T("Ember hiccups three times, the last one big, and covers his mouth."),
        "juggle" => Lang.T("Ember juggles three sparks and heads the last one into today."),
        "peekaboo" => Lang.T("Ember plays peekaboo, then flings his arms out: boo!"),
        "marshmallow" => Lang.T("Ember toasts a marshmallow on his own flame and eats it."),
        "heartpuff" => Lang.T("Ember blows a ring that turns into a heart and pops into sparkles."),
        "twirl" => Lang.T("Ember spins twice into a pose and winks."),
        "bounce" => Lang.T("Ember bounces on the number, higher each time, with a flip at the end."),
        "drumroll" => Lang.T("Ember drums on the number and his flame crashes like a cymbal."),
        "hairdo" => Lang.T("Ember styles his flame into a new look and nods."),
        "cocoa" => Lang.T("Ember sips a mug of cocoa; the steam curls into a smile."),
        "sneeze" => Lang.T("Ember sneezes, spins into a ball and pops back, flame messy."),
        "lighthouse" => Lang.T("Ember’s flame shines like a lighthouse, turns and finds you."),
        "shades" => Lang.T("Ember puts on his shades and strikes a cool pose."),
        "wish" => Lang.T("A shooting star crosses; Ember makes a wish and it lands in his heart."),
        "bigday.spin" => Lang.T("Ember leaps, spins and bursts into his power form."),
        "bigday.rocket" => Lang.T("Ember shoots straight up into his power form and floats down."),
        "bigday.fountain" => Lang.T("Sparks fountain up from Ember and rain down as confetti."),
        "hundreds.dive" => Lang.T("The zeros become fire hoops and Ember dives through them."),
        "hundreds.loop" => Lang.T("The zeros become fire hoops and Ember spins through them."),
        "hundreds.springboard" => Lang.T("Ember bounces up through the fire hoops and somersaults down."),
        "thousands.sparkler" => Lang.T("Ember writes the number in the air with his flame."),
        "thousands.hoops" => Lang.T("Three zero hoops light up and Ember flies through them all."),
        "year.orbit" => Lang.T("A new star flies in and Ember sets it in his orbit."),
        _ => "",
    };

    /// <summary>The fixed English phrases a scene may show, each mapped to
    /// its translation, including the day and year phrases for the given day.</summary>
    public static IReadOnlyDictionary<string, string> PlayerWords(int? day)
    {
        // The keys are the invariant English text as the scene shows it, and the values are the
        // translations. Writing through the indexer means a later entry with the same key replaces
        // an earlier one and never throws.
        var words = new Dictionary<string, string>();
        // Every enum member is visited, and each stage name as ToString gives it becomes a key for
        // its localized title.
        foreach (EmberStage stage in System.Enum.GetValues<EmberStage>())
        {
            words[stage.ToString()] = EmberStages.Title(stage);
            // Chapter keys are added only for stages that start after day 0. The chapter number is
            // the enum's integer value plus one, so a stage with value 2 that starts on day 30
            // gets the key "Chapter 3 · Day 30". The key is formatted with the invariant culture,
            // while its value is formatted through Lang.F.
            if (EmberStages.FromDay(stage) > 0)
                words[string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Chapter {(int)stage + 1} · Day {EmberStages.FromDay(stage)}")] =
                    Lang.F("Chapter {0} · Day {1}", (int)stage + 1, EmberStages.FromDay(stage));
        }
        // These two phrases do not depend on the day, so they are present in every map, including
        // when day is null.
        words["day streak"] = Lang.T("day streak");
        words["Rekindled"] = EmberSceneWords.RekindledTitle;
        // Day and year phrases are added only when a day is supplied. With a null day the map
        // holds just the stage, chapter and fixed phrases.
        if (day is { } d)
        {
            // The key uses invariant digits, so it matches English text no matter which culture is
            // current.
            var text = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            words["Day " + text] = Lang.F("Day {0}", d);
            // The key always reads "Day 1", whatever d is, while the translated value carries the
            // real day. A lookup of that fixed English phrase therefore gets the current day in
            // the chosen language.
            words["Day 1 · a spark again"] = Lang.F("Day {0} · a spark again", d);
            // Integer division gives whole years, and both the current year and the one before it
            // get keys; years below 1 are skipped. Day 800 gives years 2 and adds "Year 1" and
            // "Year 2". Day 400 adds only "Year 1", and any day under 365 adds no year keys.
            var years = d / 365;
            foreach (var year in new[] { years - 1, years })
                if (year >= 1)
                    words["Year " + year.ToString(System.Globalization.CultureInfo.InvariantCulture)] =
                        Lang.F("Year {0}", year);
        }
        // The dictionary is returned through its read-only interface, and a new one is built on
        // each call.
        return words;
    }
}
