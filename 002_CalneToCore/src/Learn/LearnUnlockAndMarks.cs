/*
 * Learn enums for why a lesson stays locked and for its bead and stone marks, plus the action
 * string for Warrior.
 */
namespace CalneTo.Core.Learn;

public enum LearnUnlock
{
    /// <summary>Tapped before anything is on disk — it is checking for the web.</summary>
    Fetching,

    Offline,

    /// <summary>This lesson opens at its day from an account that has not paid.</summary>
    NotYet,

    /// <summary>The owed fetch was turned down while online.</summary>
    Refused,
}

/// <summary>What shows above the lesson line on Learn's first page.</summary>
public enum LessonBead { Read, Started, NotYet, Warrior }

/// <summary>A lesson's mark on the lesson's own road.</summary>
public enum LessonStone { Read, Next, Upcoming, Warrior }

public static class LearnAction
{
    /// <summary>
    /// The Warrior action string is "premium", so compare against this constant rather than against
    /// the name.
    /// </summary>
    public const string Warrior = "premium";
}
