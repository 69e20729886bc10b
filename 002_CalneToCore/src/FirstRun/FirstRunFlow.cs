/*
 * Labels for the first run: its steps and the beats of the brain animation.
 */
using System.Text.Json;

namespace CalneTo.Core.FirstRun;

/// <summary>Where the first run is, kept where it can be written down and come back.</summary>
public enum FirstRunStep
{
    /// <summary>
    /// Welcome is 0 and Done is last; inserting a step shifts the value of every step after it.
    /// </summary>
    Welcome, Returning, Story, Help, SwitchOn, Ready, OnGuard, Test, TestResult, SaveStreak,
    Everywhere, Reminders, Done,
}

/// <summary>One visible cycle of the brain's calming hold-pulse.</summary>
public enum BrainBeat { Healthy, Flooded, Dulled, Healing }
