/*
 * Sleep mode enums: glyphs, the switch position, what holds Sleep, how turning off proceeds, and
 * the wait phase.
 */
namespace CalneTo.Core.SleepMode;

/// <summary>Icons stay with the view family; Pause maps to the off glyph there.</summary>
public enum SleepGlyph
{
    Lock,
    Hourglass,
    Alert,
    Clock,
    Check,
}

/// <summary>Ported from SleepModeState.swift.</summary>
public enum SleepModeSwitch
{
    /// <summary>
    /// Off, On and Strict in this order, matching the members and values of TodayMode.
    /// </summary>
    Off,
    On,
    Strict,
}

public enum SleepHeldBy
{
    Strict,
    UninstallLock,
}

public enum TurnOffKind
{
    AtOnce,
    Held,
    StartsWait,
    Waiting,
    Ready,
}

public enum WaitPhaseKind { None, Running, Ready, Lapsed }
