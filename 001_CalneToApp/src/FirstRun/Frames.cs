/*
 * Gives every moving part one stopwatch time. Elements join through Follow while loaded, and
 * SetAwake pauses or resumes them all. Hook attaches Tick to the composition Rendering event only
 * while the screen is awake and at least one draw is listening. Each Tick hands every listener the
 * same time.
 */
using System;
using System.Collections.Generic;
using Windows.UI.ViewManagement;

namespace CalneTo.App.FirstRun;

/// <summary>
/// The screen's one clock, so every moving part of it shares a time.
/// 
/// It asks for frames only while something is drawing and the screen
/// is awake, and stops the moment nothing is.
/// </summary>
public static class Frames
{
    private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
    private static readonly List<Action<double>> s_listeners = new();
    private static bool s_awake = true;
    /// <summary>
    /// Whether Tick is attached now, so Hook never adds or removes it twice.
    /// </summary>
    private static bool s_hooked;

    public static double Now => s_clock.Elapsed.TotalMilliseconds;

    /// <summary>
    /// A new UISettings is read on each call, so a changed system setting is seen at once.
    /// </summary>
    public static bool ReduceMotion => !new UISettings().AnimationsEnabled;

    /// <summary>
    /// Draws once now, then again on every frame for as long as its
    /// element is in the window.
    /// </summary>
    public static void Follow(Microsoft.UI.Xaml.FrameworkElement owner, Action<double> draw)
    {
        owner.Loaded += (_, _) =>
        {
            s_listeners.Add(draw);
            Hook();
            // Draws immediately, so the first frame doesn't wait for a tick.
            draw(Now);
        };
        owner.Unloaded += (_, _) =>
        {
            s_listeners.Remove(draw);
            Hook();
        };
    }

    public static void SetAwake(bool awake)
    {
        s_awake = awake;
        Hook();
    }

    private static void Hook()
    {
        bool run = s_awake && s_listeners.Count > 0;
        if (run == s_hooked)
        {
            return;
        }
        s_hooked = run;
        if (run)
        {
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += Tick;
        }
        else
        {
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= Tick;
        }
    }

    private static void Tick(object? sender, object e)
    {
        double now = Now;
        // The copy lets a draw that unloads an element, and so removes a listener, run without
        // breaking the loop.
        foreach (Action<double> draw in s_listeners.ToArray())
        {
            draw(now);
        }
    }
}
