/*
 * Provides timing helpers on the render clock. Run eases a value from 0 to 1 over a span and
 * unhooks itself on arrival. After runs an action after a delay, but only if a condition still
 * holds.
 */
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.FirstRun;
using System;

namespace CalneTo.App.FirstRun;

/// <summary>
/// A value timed on the render clock. Calls <c>step(p)</c> (eased 0→1)
/// each frame and <c>done</c> on arrival; reduce-motion or a zero span
/// finishes at once.
/// </summary>
public static class Tween
{
    public static void Run(double ms, Ease ease, Action<double> step, Action? done = null)
    {
        if (ms <= 0 || Frames.ReduceMotion) { step(1); done?.Invoke(); return; }
        double start = Frames.Now;
        // Declared first so the handler can remove itself from Rendering.
        EventHandler<object>? tick = null;
        tick = (_, _) =>
        {
            double p = Time.Span(Frames.Now - start, 0, ms);
            step(ease[p]);
            if (p >= 1) { CompositionTarget.Rendering -= tick!; done?.Invoke(); }
        };
        CompositionTarget.Rendering += tick;
        step(0);
    }

    public static async void After(double ms, Func<bool> still, Action then)
    {
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(ms));
        if (still()) then();
    }
}
