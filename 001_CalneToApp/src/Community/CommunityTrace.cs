/*
 * Appends timing lines for community visits to a file named by the CALNETO_COMMUNITY_TRACE
 * environment variable, which the static constructor reads once. Start numbers a visit and
 * restarts the shared stopwatch. Mark writes the time elapsed since that Start. Time runs a piece
 * of work and marks its own cost as well. NextFrame marks the next two rendered frames. With the
 * variable unset or empty, every method returns at once except Time, which still runs its work.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace CalneTo.App.Community;

/// <summary>
/// Why the space takes longer than the room does, one line per step.
///
/// Set the variable and the next visit writes its numbers. Leave it unset and
/// this file does nothing but decide the answer once. There is no setting for
/// it and no place that shows it.
/// </summary>
internal static class CommunityTrace
{
    /// <summary>
    /// Null means tracing is off, and an empty variable counts the same as an unset one.
    /// </summary>
    private static readonly string? s_file;
    private static readonly Stopwatch s_clock;
    /// <summary>
    /// Counts Start calls, so lines from several visits in one file can be told apart.
    /// </summary>
    private static int s_visit;

    static CommunityTrace()
    {
        string? path = Environment.GetEnvironmentVariable("CALNETO_COMMUNITY_TRACE");
        s_file = string.IsNullOrEmpty(path) ? null : path;
        s_clock = new Stopwatch();
    }

    /// <summary>Whether this visit is being watched. A caller that has to
    /// build a string for a mark the user will never see checks this first.</summary>
    public static bool On => s_file is not null;

    /// <summary>A visit has been picked. The clock starts here, so what the
    /// rest of this method can see is the host's work and nothing before it.</summary>
    public static void Start()
    {
        if (s_file is null)
            return;
        s_visit++;
        s_clock.Restart();
        Write($"visit {s_visit}: picked");
    }

    /// <summary>One step's cost, as it completed.</summary>
    public static void Mark(string step)
    {
        // A Mark before the first Start writes nothing, because the clock has never run.
        if (s_file is null || !s_clock.IsRunning)
            return;
        // Elapsed is right-aligned to width 8 with one decimal, so 12.3456 ms prints as "    12.3
        // ms".
        Write($"visit {s_visit}: {s_clock.Elapsed.TotalMilliseconds,8:F1} ms  {step}");
    }

    /// <summary>A step that would otherwise be a lambda with braces: one line,
    /// and the step is named once instead of once for its cost and once for
    /// what it did.</summary>
    public static void Time(string step, Action work)
    {
        // With tracing off the work still runs, just untimed.
        if (s_file is null) { work(); return; }
        long started = Stopwatch.GetTimestamp();
        work();
        // The line shows time since Start, through Mark, plus the step's own duration in
        // parentheses.
        Mark($"{step} ({Stopwatch.GetElapsedTime(started).TotalMilliseconds:F1} ms)");
    }

    /// <summary>
    /// The first two frames after this visit's work. Mark reports only that
    /// assignments returned. This reports when the user could have seen the
    /// change.
    /// </summary>
    public static void NextFrame(string step)
    {
        if (s_file is null)
            return;
        int frames = 0;
        EventHandler<object>? onFrame = null;
        // The handler is declared null first so the lambda can refer to itself and unsubscribe
        // after the second frame.
        onFrame = (_, _) =>
        {
            Mark($"{step}, frame {++frames}");
            if (frames == 2)
                Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= onFrame;
        };
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += onFrame;
    }

    private static void Write(string line)
    {
        try
        {
            // Only reached after Start or Mark has checked s_file for null. Each line opens,
            // appends to and closes the file.
            File.AppendAllText(s_file!, line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The trace is worth nothing next to the visit.
        }
    }
}
