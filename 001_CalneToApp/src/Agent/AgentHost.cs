/*
 * Runs the logged-on agent on the UI dispatcher. A foreground hook and a two-second timer both
 * lead to LookAsync, which asks the service's "rest" question about the front process. The answer
 * either puts up _cover or updates the door cover and guide through DoorFront. The timer also
 * sends a heartbeat every third tick, sends browser copies more often while a door is up, and
 * re-checks whatever is covered. A sequence number drops stale answers, _standAside pauses new-app
 * covers per process, and End sets _ending so awaits that resume later show nothing.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using CalneTo.App.Services;
using CalneTo.Core.Extension;
using CalneTo.Core.Guard;
using CalneTo.Core.Ipc;
using DoorCoverAction = CalneTo.Core.Extension.DoorCoverAction;

namespace CalneTo.App.Agent;

/// <summary>
/// The logged-on part of CalneTo: asks the service whether the window in front may be used,
/// covers it when it may not, keeps the door cover and guide over locked browsers in step,
/// sends the browsers' copies to the service, and ends when the service no longer needs it.
/// </summary>
internal sealed class AgentHost
{
    /// <summary>
    /// Overwrites one error file with the latest exception only, so earlier errors are lost; any
    /// failure to write is swallowed, so noting an error never throws.
    /// </summary>
    static void Note(Exception e)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalneTo");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "agent-error.txt"),
                DateTimeOffset.Now.ToString("O") + " " + e.GetType().FullName + ": " + e.Message + Environment.NewLine +
                e.StackTrace);
        }
        catch (Exception)
        {
        }
    }

    // Off unless asked for through the environment.
    static readonly string? s_trace = Environment.GetEnvironmentVariable("CALNETO_AGENT_TRACE") is { Length: > 0 }
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalneTo", "agent-trace.txt")
        : null;

    /// <summary>
    /// Does nothing unless CALNETO_AGENT_TRACE was set at start. The folder is not created here; a
    /// missing folder raises an IOException, which is swallowed like other IO failures.
    /// </summary>
    static void Trace(string what)
    {
        if (s_trace is null) return;
        try { File.AppendAllText(s_trace, DateTimeOffset.Now.ToString("HH:mm:ss.fff") + " " + what + Environment.NewLine); }
        catch (IOException) { }
    }

    // Every asynchronous entry point goes through one of these, so an exception is noted
    // instead of taking the agent down.
    static void Guarded(Action act)
    {
        try { act(); }
        catch (Exception e) { Note(e); }
    }

    async Task FrontAsync(nint window)
    {
        // ConfigureAwait(true) keeps the continuation on the calling context, so the window work
        // after the await stays on the dispatcher thread.
        try { await LookAsync(window).ConfigureAwait(true); }
        catch (Exception e) { Note(e); }
    }

    readonly NightCover _cover = new();
    readonly HeadsUp _headsUp = new();
    readonly DoorCoverWindows _doorCover = new();
    readonly DoorGuideWindow _guide = new();
    readonly DoorFront _doors = new();
    DispatcherQueueTimer? _timer;
    nint _hook;
    /// <summary>
    /// Timer ticks since Start, two seconds apart; a beat falls every BeatEvery ticks (6 s), and
    /// copies are timed against _copiesAt.
    /// </summary>
    int _ticks;
    /// <summary>
    /// Beats in a row that got no usable answer; any answered beat resets it.
    /// </summary>
    int _unanswered;
    static readonly TimeSpan Every = TimeSpan.FromSeconds(2);
    const int BeatEvery = 3;
    const int CopiesEvery = 15;
    const int MostUnanswered = 15;

    // True once End has run. Checked after the awaits so nothing is shown after Exit().
    bool _ending;
    /// <summary>
    /// Sequence number of front questions: LookAsync keeps its own copy and drops the answer if a
    /// newer question was asked meanwhile.
    /// </summary>
    long _asked;
    /// <summary>
    /// Starts one full period back, so the first tick already sends copies: 1 - (-15) = 16, which
    /// is at least 15.
    /// </summary>
    int _copiesAt = -CopiesEvery;
    /// <summary>
    /// Process id mapped to the time until which new-app covers are not shown for it; expired entries
    /// are removed only on lookup.
    /// </summary>
    readonly Dictionary<uint, DateTimeOffset> _standAside = new();
    static readonly TimeSpan StandAsideFor = TimeSpan.FromMinutes(2);
    static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(2);

    bool StandsAside(uint process)
    {
        if (!_standAside.TryGetValue(process, out var until)) return false;
        if (until > DateTimeOffset.UtcNow) return true;
        _standAside.Remove(process);
        return false;
    }

    // The frame of the window the cover came up for, asked to close along with its process.
    nint _coveredFrame;

    /// <summary>
    /// The cover and door handlers are wired before the hook and timer begin producing looks.
    /// </summary>
    public void Start()
    {
        Trace("start");
        _cover.CloseApp += CloseCovered;
        _cover.Help += OpenCalneTo;
        _doorCover.Pressed += action => DoorActionGuardedAsync(action);
        _doorCover.CloseBrowser += () => Guarded(() =>
        {
            // The covered id is read before Hide.
            var pid = _doorCover.Covered;
            _doorCover.Hide();
            AgentNative.AskToClose(pid);
        });
        _guide.Pressed += (browser, action) => Guarded(() => OpenIn(browser, DoorWords.GuideLink(action, browser)));
        // Every foreground change triggers a look; the handle is kept for Unhook in End.
        _hook = AgentNative.HookForeground(window => FrontAsync(window));
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = Every;
        // The tick is not awaited, so a slow tick can still be running when the next one begins.
        _timer.Tick += (_, _) => TickGuardedAsync();
        _timer.Start();
        // The first look is now, not two seconds away.
        BeatAsync();
        FrontAsync(AgentNative.GetForegroundWindow());
    }

    async Task LookAsync(nint window)
    {
        var (process, frame) = AgentNative.AppProcessOf(window);
        // Checked before anything is asked, so nothing is sent once End has run.
        if (_ending) return;

        // CalneTo's own windows are not covered; the question is still asked with no process.
        if (process == 0 || (ulong)process == (ulong)Environment.ProcessId)
        {
            // Bumping the counter without keeping a copy makes any earlier question still in
            // flight stale when it returns; this answer itself is ignored.
            _asked++;
            await AskRestAsync(0, front: true);
            return;
        }
        var asked = ++_asked;
        var answer = await AskRestAsync(process, front: true);
        Trace($"front {process} -> {(answer is null ? "no answer" : (answer.Kind ?? "free") + (answer.StepsAside ? " steps-aside" : "") + (answer.Warn ? " warn" : ""))}");
        // The heads-up needs a warning with no rest kind, and it is shown before the staleness
        // check, so even a superseded answer can raise it.
        if (answer is not null && answer.Warn && answer.Kind is null && !_ending)
            _headsUp.Show();
        // Example: questions 7 and 8 are in flight; when 7 returns, _asked is 8, so its answer is
        // dropped.
        if (answer is null || asked != _asked || _ending) return;
        var reason = Reason(answer);
        if (reason is not null)
        {
            // A new-app cover is skipped for a process standing aside; every other kind covers it
            // regardless.
            if (reason.Kind == RestKind.NewApp && StandsAside(process))
            {
                Trace($"stands aside {process}");
                return;
            }
            HideDoor();
            Trace($"cover {process}");
            _cover.Show(process, reason);
            // Remembered so CloseCovered can ask this window to close too.
            _coveredFrame = frame;
            AgentNative.Minimise(window);
            return;
        }
        // A free answer alone leaves the cover up; the front must step aside to clear it here,
        // otherwise the tick's re-check of the covered process clears it.
        if (answer.StepsAside && _cover.Showing)
        {
            Trace("hide (front steps aside)");
            _cover.Hide();
        }
        ShowDoor(process, window, answer.Door);
    }

    // The door over a locked browser in front: its cover and its guide, or both cleared.
    void ShowDoor(uint process, nint window, DoorFrontView? door)
    {
        var state = DoorCoverState.From(door);
        // Without door state from the service, the browser is worked out from the process's
        // program file name.
        var browser = state?.Browser ?? LockedBrowsers.FromProgram(Path.GetFileName(AgentNative.ProgramOf(process) ?? ""));
        var show = _doors.Look(browser, state, DateTimeOffset.UtcNow);
        if (show.Cover is { } cover)
        {
            // Show runs on every look; the trace only records a new process or a new state.
            if (!_doorCover.Showing || _doorCover.Covered != process || _doorCover.State != cover)
                Trace($"door cover {process} {cover.Ask}");
            _doorCover.Show(process, cover);
        }
        else if (_doorCover.Showing)
        {
            Trace("door cover hidden");
            _doorCover.Hide();
        }
        // The guide needs both a browser and a guide from DoorFront, otherwise it is hidden.
        if (show.GuideBrowser is { } guideBrowser && show.Guide is { } guide)
            _guide.Show(guideBrowser, guide, window);
        else
            _guide.Hide();
    }

    void HideDoor()
    {
        _doorCover.Hide();
        _guide.Hide();
    }

    async Task DoorActionGuardedAsync(DoorCoverAction action)
    {
        try { await DoorActionAsync(action); }
        catch (Exception e) { Note(e); }
    }

    async Task DoorActionAsync(DoorCoverAction action)
    {
        // With no door state there is nothing to act on.
        if (_doorCover.State is not { } state) return;
        var browser = state.Browser;
        switch (action)
        {
            case DoorCoverAction.Fix:
                Trace($"door fix {state.Ask}");
                _doors.Fixing(browser, DateTimeOffset.UtcNow);
                // Read before Hide, so the covered process id still reaches BrowserOpener.
                var fixProcess = _doorCover.Covered;
                _doorCover.Hide();
                OpenIn(browser, DoorWords.CoverLink(state.Ask, browser), fixProcess);
                break;
            case DoorCoverAction.WayIn:
                var covered = _doorCover.Covered;
                // The pass question has a five-second limit; a failed, missing or unreadable
                // answer leaves pass null and changes nothing.
                var answered = await ServiceClient.AskAsync("browser-pass",
                    JsonSerializer.Serialize(new PassAsk(LockedBrowsers.Wire(browser)), CoverPassJson.Default.PassAsk), TimeSpan.FromSeconds(5));
                PassAnswer? pass = null;
                if (answered.Answer is { Ok: true, Body: { } passBody })
                    try { pass = JsonSerializer.Deserialize(passBody, CoverPassJson.Default.PassAnswer); }
                    catch (JsonException) { }
                Trace($"door pass {(pass is null ? "no answer" : pass.Open ? "open" : "used")}");
                // If the cover moved to another process while the pass was asked, the answer
                // belongs to the old one and is dropped.
                if (pass is null || _doorCover.Covered != covered) break;
                // An open pass, or nothing to retry, clears the cover; otherwise the cover is
                // shown again carrying the service's Again value.
                if (pass.Open || pass.Again is null) _doorCover.Hide();
                else _doorCover.Show(covered, state with { PassAgain = pass.Again });
                break;
            default:
                Trace("door help");
                HideDoor();
                OpenSos();
                break;
        }
    }

    /// <summary>
    /// covered stays 0 when no door cover process applies, as for guide links.
    /// </summary>
    static void OpenIn(LockedBrowser browser, string link, uint covered = 0)
    {
        var ok = BrowserOpener.Open(browser, link, covered, out var why, out var viaPath);
        Trace($"door open {(ok ? viaPath ? "by path" : "by name" : "failed")}");
        // A failure reason goes to the error file rather than to the user.
        if (why is not null) Note(why);
    }

    async Task TickGuardedAsync()
    {
        try { await TickAsync().ConfigureAwait(true); }
        catch (Exception e) { Note(e); }
    }

    async Task TickAsync()
    {
        if (_ending) return;
        _ticks++;
        if (_ticks % BeatEvery == 0) await BeatAsync();
        // Copy cadence in ticks: 1 while guiding (2 s), 2 while a door cover shows (4 s),
        // otherwise 15 (30 s). Example: _copiesAt is 20 and a door cover is up, so tick 22 sends.
        var every = _doors.Guiding ? 1 : _doorCover.Showing ? 2 : CopiesEvery;
        if (_ticks - _copiesAt >= every) { _copiesAt = _ticks; await SendCopiesAsync(); }
        // A beat or copy send may have ended the agent; stop before touching windows.
        if (_ending) return;

        if (_doorCover.Showing)
        {
            var pid = _doorCover.Covered;
            if (!Runs(pid))
            {
                Trace("door cover hidden (browser ended)");
                HideDoor();
            }
            else
            {
                var answer = await AskRestAsync(pid);
                // A rest reason here is left for the front look to cover; only a free answer for
                // the same process refreshes the door, with window 0 since this is not a front
                // look.
                if (answer is not null && _doorCover.Covered == pid && !_ending && Reason(answer) is null)
                    ShowDoor(pid, 0, answer.Door);
            }
        }

        if (_cover.Showing)
        {
            var pid = _cover.Covered;
            if (!Runs(pid))
            {
                // The person closed the program themselves; the cover has nothing to cover.
                Trace("hide (covered ended)");
                _cover.Hide();
            }
            else
            {
                var answer = await AskRestAsync(pid);
                // The cover lifts once the service reports no rest kind for the covered process.
                if (answer is not null && Reason(answer) is null)
                {
                    Trace("hide (rest over)");
                    _cover.Hide();
                }
            }
        }
        // The front is judged on every tick, not only on hook events, so a rest that starts while
        // the same window stays in front still gets covered.
        await FrontAsync(AgentNative.GetForegroundWindow());
    }

    static async Task SendCopiesAsync()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Reading copies runs on the thread pool; the report lists every locked browser plus the
        // read time, and the service's reply is ignored.
        var report = await Task.Run(() => new CopiesReport(
            [.. LockedBrowsers.All.Select(browser => new BrowserCopiesEntry(
                LockedBrowsers.Wire(browser), BrowserCopies.Read(browser, local, roaming, DateTimeOffset.UtcNow)))],
            DateTimeOffset.UtcNow));
        await ServiceClient.AskAsync("browser-copies",
            JsonSerializer.Serialize(report, ExtensionJson.Default.CopiesReport), TimeSpan.FromSeconds(5));
    }

    async Task BeatAsync()
    {
        // The heartbeat has no body; no answer, a failed answer or unreadable JSON all count as
        // unanswered.
        var answer = (await ServiceClient.AskAsync("agent", null, TimeSpan.FromSeconds(5))).Answer;
        AgentBeat? beat = null;
        if (answer is { Ok: true, Body: { } body })
            try { beat = JsonSerializer.Deserialize(body, AgentJson.Default.AgentBeat); }
            catch (JsonException) { }
        if (beat is null)
        {
            Trace($"beat unanswered {_unanswered + 1}");
            // Five misses in a row, with beats six seconds apart, end the agent.
            if (++_unanswered >= 5) End();
            return;
        }
        _unanswered = 0;
        // A service that does not need this agent any more ends it.
        if (!beat.Needed)
        {
            Trace("not needed");
            End();
        }
    }

    static async Task<RestAnswer?> AskRestAsync(uint process, bool front = false)
    {
        // Only a front question carries Front and the idle seconds.
        var body = JsonSerializer.Serialize(front
            ? new RestAsk(process, Front: true, Idle: AgentNative.IdleSeconds())
            : new RestAsk(process), AgentJson.Default.RestAsk);
        var answer = (await ServiceClient.AskAsync("rest", body, TimeSpan.FromSeconds(5))).Answer;
        if (answer is not { Ok: true, Body: { } text }) return null;
        try { return JsonSerializer.Deserialize(text, AgentJson.Default.RestAnswer); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Parses Kind ignoring case, so "newApp" gives RestKind.NewApp; a missing or unknown kind means
    /// no rest, and the app is free.
    /// </summary>
    static RestReason? Reason(RestAnswer answer) =>
        answer.Kind is { } name && Enum.TryParse<RestKind>(name, ignoreCase: true, out var kind)
            ? new RestReason(kind, answer.Until)
            : null;

    static bool Runs(uint pid)
    {
        try
        {
            // An ArgumentException from this call means no process has this id.
            using var process = Process.GetProcessById((int)pid);
            return !process.HasExited;
        }
        catch (ArgumentException) { return false; }
        // A process that cannot be read is taken as still running.
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return true; }
    }

    /// <summary>
    /// Closes the covered application: hides the cover, asks the process and its covered
    /// window to close, and, when the new-app rule asked for it, ends the process if it has
    /// not gone after a short wait.
    /// </summary>
    void CloseCovered()
    {
        var pid = _cover.Covered;
        var frame = _coveredFrame;
        // Read before the cover is hidden.
        var ruleClosed = _cover.Reason?.Kind == RestKind.NewApp;
        _cover.Hide();
        AgentNative.AskToClose(pid);
        // Only a remembered frame that AgentNative.IsFrame still accepts is asked to close.
        if (frame != 0 && AgentNative.IsFrame(frame)) AgentNative.AskWindowToClose(frame);
        // Only a new-app cover goes on to ending the process, and that runs without being awaited.
        if (ruleClosed && pid != 0) EndNewAppAsync(pid);
    }

    async Task EndNewAppAsync(uint pid)
    {
        try
        {
            // Standing aside for 4 s (the 2 s wait plus 2 s) keeps the front look from covering
            // the app again while it closes.
            _standAside[pid] = DateTimeOffset.UtcNow + CloseWait + TimeSpan.FromSeconds(2);
            await Task.Delay(CloseWait);
            if (_ending || !Runs(pid)) return;
            var ended = false;
            // ArgumentException means the process is already gone, which counts as ended; access
            // or support errors leave ended false.
            try
            {
                using var process = Process.GetProcessById((int)pid);
                // Ends the whole process tree, then waits up to two more seconds; a timeout leaves
                // ended false.
                process.Kill(entireProcessTree: true);
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await process.WaitForExitAsync(wait.Token); ended = true; }
                catch (OperationCanceledException) { }
            }
            catch (ArgumentException) { ended = true; }
            catch (Exception e) when (e is InvalidOperationException
                                          or System.ComponentModel.Win32Exception
                                          or NotSupportedException) { }
            Trace(ended ? $"new app ended {pid}" : $"new app not ours to end {pid}");
            if (ended || _ending) return;
            // A process that survived stands aside and the new-apps window opens for it.
            _standAside[pid] = DateTimeOffset.UtcNow + StandAsideFor;
            OpenNewApps();
        }
        catch (Exception e) { Note(e); }
    }

    // The cover's help button: the new-apps window for a new-app rule, otherwise the SOS window.
    void OpenCalneTo()
    {
        var pid = _cover.Covered;
        var standsAside = _cover.Reason?.Kind == RestKind.NewApp;
        _cover.Hide();
        if (!standsAside)
        {
            OpenSos();
            return;
        }
        // The covered process stands aside for two minutes, so the front look does not cover it
        // again meanwhile.
        if (pid != 0) _standAside[pid] = DateTimeOffset.UtcNow + StandAsideFor;
        OpenNewApps();
    }

    static void OpenNewApps()
    {
        // Launches this same executable with the new-apps request; a failed start is ignored.
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!,
            HostRequest.LaunchArgument("newapps")) { UseShellExecute = false }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Starts CalneTo again with <c>--sos</c>.
    /// </summary>
    static void OpenSos()
    {
        try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--sos") { UseShellExecute = false }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    void End()
    {
        // Runs once; later calls return at once.
        if (_ending) return;
        _ending = true;
        // The timer stops and the hook is removed before Exit, so no new look starts; awaits
        // already in flight see _ending and stop.
        _timer?.Stop();
        AgentNative.Unhook(_hook);
        _cover.Hide();
        _headsUp.Hide();
        HideDoor();
        Application.Current.Exit();
    }
}
