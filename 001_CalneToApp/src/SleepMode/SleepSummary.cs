/*
 * Turns the sleep policy into what the sleep card shows: the window's start and end, and the
 * allowed apps matched against the pickable list. The time and duration text is produced by
 * SleepWords each time it is read.
 */
using System.Collections.Generic;
using System.Linq;
using CalneTo.App.Plans;
using CalneTo.Core.SleepMode;

namespace CalneTo.App.SleepMode;

/// <summary>
/// What the sleep card shows: when rest starts and ends, and the apps allowed through it.
/// </summary>
internal sealed record SleepSummary(int From, int To, IReadOnlyList<PickableApp> Apps)
{
    /// <summary>
    /// Builds the summary from the sleep policy and names the apps that are allowed through.
    /// </summary>
    public static SleepSummary Of(CalneTo.Core.Policy.Sleep sleep, IReadOnlyList<PickableApp> apps)
    {
        var from = sleep.Window.From;
        var to = sleep.Window.To;

        var allowed = new List<PickableApp>();
        // Keeps the order and any duplicates of AllowApps. An id missing from apps gets a new
        // entry named by SleepWords.FallbackName with false flags, so no allowed id is dropped.
        allowed.AddRange(sleep.AllowApps.Select(id => apps.FirstOrDefault(a => a.Id == id)
                                                    ?? new PickableApp(id, SleepWords.FallbackName(id), false, false, null)));

        return new SleepSummary(
            from,
            to,
            allowed.AsReadOnly()
        );
    }

    /// <summary>Start and end times, written out for the card.</summary>
    public string Times => SleepWords.Times(From, To, null);

    /// <summary>How long the rest lasts, written out for the card.</summary>
    public string Rest => SleepWords.Duration(SleepDialGrip.Span(From, To));
}
