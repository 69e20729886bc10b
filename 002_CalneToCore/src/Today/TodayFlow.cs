/*
 * Level ids, the four states a level can take, and the four kinds of ladder step.
 */
namespace CalneTo.Core.Today;

public enum LevelId
{
    Adult,
    SafeSearch,
    EveryBrowser,
    Sleep,
    Lock,
}

public enum LevelState { On, Act, Warrior, Off }

/// <summary>What the ladder puts on one rung.</summary>
public enum LadderStep { Reached, Here, Ahead, Warrior }
