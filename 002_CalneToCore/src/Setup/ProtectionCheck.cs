/*
 * Decides whether protection works by loading, through a caller-supplied loader, a page that must
 * be refused alongside a control page that must load. RunAsync starts both loads at once, waits
 * for both, and passes their answers to Outcome for the verdict.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalneTo.Core.Setup;

// The protection check: load a page the protection must refuse, together with a control page that must load.
// Blocked = page failed and control loaded; NotBlocked = page loaded; Offline = both failed.
public static class ProtectionCheck
{
    // The page the protection must refuse.
    public static readonly Uri TestPage = new("https://blocked-test.example/probe");

    // The open control: without it, a failing TestPage may only mean there is no connection.
    public static readonly Uri Control = new("https://control-page.example/");

    // The time allowed for one check.
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(12);

    // The verdict from the two answers.
    public static ProtectionTestOutcome Outcome(ProbeAnswer test, ProbeAnswer control)
    {
        // The test page is checked first, so if it answered, the verdict is NotBlocked even when
        // the control failed.
        if (test is ProbeAnswer.Answered) return ProtectionTestOutcome.NotBlocked;
        if (control is ProbeAnswer.Failed) return ProtectionTestOutcome.Offline;
        return ProtectionTestOutcome.Blocked;
    }

    public static async Task<ProtectionTestOutcome> RunAsync(
        Func<Uri, CancellationToken, Task<ProbeAnswer>> load,
        CancellationToken cancel = default,
        Uri? test = null,
        Uri? control = null)
    {
        // Both loads start together and are awaited together.
        var tested = load(test  ?? TestPage, cancel);
        var controlled = load(control ?? Control, cancel);
        // If either load faults or is cancelled, this await throws and no verdict is returned;
        // otherwise both Results read below are already complete.
        await Task.WhenAll(tested, controlled).ConfigureAwait(false);
        return Outcome(tested.Result, controlled.Result);
    }
}
