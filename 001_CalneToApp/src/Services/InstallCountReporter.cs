/*
 * Reports one install count per kind and version in release builds only. Start reads the ledger
 * into an InstallCountPlan. While the plan is unfinished, protection changes, network availability
 * and InFront all lead to Consider. Consider takes the due kinds from the plan and posts them.
 * Each answer goes back to the plan, and the ledger is rewritten through a temporary file whenever
 * the plan reports a change. When the plan finishes, every handler is removed.
 */
using Microsoft.UI.Dispatching;
using CalneTo.Core.Updates;

namespace CalneTo.App.Services;

/// <summary>
/// One install count per kind per version, ever. The record is kept until the server
/// answers, so a reinstall, a second copy of the app, or an install with no network
/// never counts twice.
/// </summary>
internal sealed class InstallCountReporter
{
    public InstallCountReporter(ProtectionWatcher watcher, DispatcherQueue ui)
    {
        _protection = watcher;
        _ui = ui;
        // Until Start runs, the plan is built from no ledger.
        _plan = new InstallCountPlan(null);
    }

    private static string File => Path.Combine(AppInfo.DataFolder, "install-counts.json");

    public void Start()
    {
        // Debug builds must never count as installs.
        if (!AppInfo.Release || _started)
        {
            return;
        }
        _started = true;
        // A null ledger, from a missing or unreadable file, is written at once, so the record
        // exists before anything is sent.
        var ledger = InstallCountLedger.Read(Read());
        _plan = new InstallCountPlan(ledger);
        if (ledger == null)
        {
            Save();
        }
        if (_plan.Finished)
        {
            return;
        }
        _watching = true;
        if (!_plan.Ledger.ProtectionSeen)
        {
            _protection.Changed += FollowProtection;
        }
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += Online;
        // Checks the current status now instead of waiting for the first change.
        FollowProtection();
        Consider();
    }

    public void InFront()
    {
        if (_watching)
        {
            Consider();
        }
    }

    private void FollowProtection()
    {
        // Removes itself once protection is recorded or the plan is done, even if it was never
        // subscribed.
        if (_plan.Ledger.ProtectionSeen || _plan.Finished)
        {
            _protection.Changed -= FollowProtection;
            return;
        }
        if (!InstallCountReport.Stands(_protection.Status))
        {
            return;
        }
        // False means the plan did not change, so there is nothing to save.
        if (!_plan.ProtectionOn())
        {
            return;
        }
        _protection.Changed -= FollowProtection;
        Save();
        Consider();
    }

    private void Online(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
        {
            // Consider runs on the UI dispatcher queue rather than on the thread that raised the
            // event.
            _ui.TryEnqueue(Consider);
        }
    }

    private void Consider()
    {
        var now = DateTimeOffset.UtcNow;
        var kinds = _plan.Take(now);
        if (kinds.Count > 0)
        {
            // Not awaited; SendAsync catches its own exceptions.
            _ = SendAsync(kinds);
        }
    }

    private async Task SendAsync(IReadOnlyList<InstallCountKind> kinds)
    {
        try
        {
            // Captured once, so a version is never counted under two different builds.
            var version = AppInfo.Build.Version;
            var os = InstallCountReport.OsFor(Environment.OSVersion.Version.Build);
            foreach (var kind in kinds)
            {
                var report = new InstallCountReport(kind, version, os);
                var answer = await PlainApi.PostAsync("distribution/installs", report.Body());
                var outcome = answer == null ? InstallCountAnswer.Offline : InstallCountAnswers.Of((int)answer.Status);
                // Saved only when the plan reports a change, so every recorded answer survives a
                // restart.
                if (_plan.Answered(kind, outcome, DateTimeOffset.UtcNow))
                {
                    Save();
                }
            }
            if (_plan.Finished)
            {
                Stop();
            }
        }
        catch (Exception ex)
        {
            // Errors are noted, not thrown; an unfinished plan is considered again on the next
            // nudge.
            AppErrors.Note(ex);
        }
    }

    private void Stop()
    {
        _watching = false;
        _protection.Changed -= FollowProtection;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= Online;
    }

    private readonly ProtectionWatcher _protection;
    private readonly DispatcherQueue _ui;
    private InstallCountPlan _plan;
    private bool _started;
    private bool _watching;

    private static string? Read()
    {
        try
        {
            return System.IO.File.Exists(File) ? System.IO.File.ReadAllText(File) : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private void Save()
    {
        try
        {
            // Writing to a temporary file and then moving it over the old one replaces the ledger
            // whole; if either step fails, the plan in memory is unchanged and the next save tries
            // again.
            var temp = File + ".tmp";
            System.IO.File.WriteAllText(temp, _plan.Ledger.Write());
            System.IO.File.Move(temp, File, overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
