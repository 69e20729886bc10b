/*
 * Defines ember stages numbered 0 to 8, and the mood, pose and wear choices.
 */
namespace CalneTo.Core.Journey;

/// <summary>
/// From 1 up, each stage has the same value as the same-named Chapter, so a cast keeps the name;
/// Spark, at 0, has no chapter.
/// </summary>
public enum EmberStage
{
    Spark = 0,
    Flicker = 1,
    Glow = 2,
    Flame = 3,
    Blaze = 4,
    Bonfire = 5,
    Beacon = 6,
    Sun = 7,
    Starfire = 8,
}

public enum EmberMood
{
    Happy, Joy, Excited, Wink, Surprised,
    Thinking, Sleepy, Calm, Sad, Caring,
    Worried, Proud, Love, Oops, Firm,
    Laugh, Determined, Wonder, Watch, Hopeful,
    Teary, Cry,
    Neutral, Explain, Triumphant, Relieved, Pleased, Confused,
}

public enum EmberPose
{
    Idle, Cheer, Point, Stop, Hug,
    Think, Shrug, Heart, Breathe, Wave,
    Explain, Inspect, Reassure,
}

public enum EmberWear { None, Shades, Bow, Party, Scarf }
