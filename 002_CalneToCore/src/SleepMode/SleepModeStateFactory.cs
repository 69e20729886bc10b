/*
 * Callout hues, the verdicts a Sleep time edit can get, and the parts of the starter's Sleep
 * walkthrough.
 */
namespace CalneTo.Core.SleepMode;

public enum CalloutHue { Brand, Sun, Coral, Leaf }

/// <summary>Sleep's only answers to a lock edit (SleepModeEditVerdict.swift): what saving did with the
/// times. A first ever save may also start Sleep on, which is SavesNow with SwitchedOn set.</summary>
public enum SaveVerdictKind
{
    /// <summary>Nothing was changed, so nothing is saved.</summary>
    Unchanged,
    /// <summary>
    /// SavesNow sits between Unchanged and Waits; together with Held, these take the values 0 to 3.
    /// </summary>
    SavesNow,
    /// <summary>Kept ready for tomorrow; Sleep stays as it is.</summary>
    Waits,
    /// <summary>Sleep would change but the lock has not run out, and no card opens yet.</summary>
    Held,
}

/// <summary>Part of the starter's Sleep mode walkthrough, not of the steady screen.</summary>
public enum SleepPart { Bedtime, Wake, Night }
