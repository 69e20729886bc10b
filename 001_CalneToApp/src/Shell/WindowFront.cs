/*
 * Tracks whether the main window is the one in front. MainWindow sets it from its Activated
 * event; sidebar rows, shimmers and timers read Active and listen to Changed, so a window in the
 * background shows neutral colours and stops its motion.
 */
using System;

namespace CalneTo.App.Shell;

/// <summary>Whether the main window is in front, and a note when that changes.</summary>
public static class WindowFront
{
    /// <summary>True while the main window is the active one.</summary>
    public static bool Active { get; private set; } = true;

    /// <summary>Fires when Active changes.</summary>
    public static event Action? Changed;

    /// <summary>Records the window's activation; Changed fires only on a change.</summary>
    public static void Set(bool active)
    {
        if (Active == active) return;
        Active = active;
        Changed?.Invoke();
    }
}
