/*
 * Decides at launch what this process becomes. With --forget it erases the saved account and
 * reminder registrations, then exits. With --agent it runs the windowless agent, kept to one
 * instance by a named mutex. Otherwise it becomes the single main window, or hands its request to
 * the running copy and leaves. Notifications are registered before the window is built, so a
 * notification launch can open its reminder at once.
 */
using Microsoft.UI.Xaml;
using CalneTo.App.Tray;

namespace CalneTo.App;

/// <summary>Provides application-specific behavior to supplement the default Application class.</summary>
public partial class App : Application
{
    Window? _window;
    Agent.AgentHost? _agent;
    Mutex? _agentOnly;
    Mutex? _windowOnly;

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) => Services.AppErrors.Note(e.Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (Environment.GetCommandLineArgs().Skip(1).Contains("--forget", StringComparer.OrdinalIgnoreCase))
        {
            var cleared = Services.Account.ForgetSaved();
            Services.ReminderNotifier.UnregisterAll();
            // Exit code is 0 only when the saved account was cleared; reminder registrations are
            // dropped either way.
            Environment.Exit(cleared ? 0 : 1);
            return;
        }
        Services.LanguageStore.Start();   // our language holds before any page is built
        if (Environment.GetCommandLineArgs().Skip(1).Contains("--agent", StringComparer.OrdinalIgnoreCase))
        {
            // the agent alone — no window. One is enough, whenever Windows decides to start us.
            _agentOnly = new Mutex(true, "Local\\CalneTo.Agent", out var first);
            if (!first) { Exit(); return; }
            // The agent has no window, so the app must keep running until it is shut down
            // explicitly.
            DispatcherShutdownMode = Microsoft.UI.Xaml.DispatcherShutdownMode.OnExplicitShutdown;
            _agent = new Agent.AgentHost();
            _agent.Start();
            return;
        }
        var argv = Environment.GetCommandLineArgs().Skip(1).ToArray();
        var sos = argv.Contains("--sos", StringComparer.OrdinalIgnoreCase);
        var remove = argv.Contains("--remove", StringComparer.OrdinalIgnoreCase);
        var page = Core.Extension.HostRequest.PageFromArguments(argv);
        if (!BeTheOne(sos, remove, page)) { Exit(); return; }

        var openLater = StartNotifications();
        var window = new MainWindow();
        _window = window;
        // A notification launch opens its reminder and skips both activation and the --tray
        // choice.
        if (openLater is { } open) { window.OpenReminder(open); return; }
        if (argv.Contains("--tray", StringComparer.OrdinalIgnoreCase)) window.StartHidden();
        else window.Activate();
    }

    // Only one window copy runs. A later copy hands its request to the running one and leaves;
    // it keeps trying for up to ten seconds.
    bool BeTheOne(bool sos, bool remove, string? page)
    {
        _windowOnly = new Mutex(false, "Local\\CalneTo.App");
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(10);
        bool mine;
        while (true)
        {
            // WaitOne(0) polls without blocking; an abandoned mutex still counts as acquired.
            try { if (_windowOnly.WaitOne(0)) { mine = true; break; } }
            catch (AbandonedMutexException) { mine = true; break; }
            // The running copy is asked only when the mutex is taken; if it accepts, this copy
            // leaves.
            if (Tray.TrayNative.AskRunning(sos, remove, page)) return false;
            // Neither path succeeding for ten seconds (about 40 rounds at 250 ms) also ends this
            // copy.
            if (DateTimeOffset.UtcNow >= deadline) return false;
            Thread.Sleep(250);
        }
        return mine;
    }

    // the Windows notification, in all three shapes it takes
    static Core.Reminders.ReminderOpen? StartNotifications()
    {
        // No reminder is opened when the app is not installed or registration fails.
        if (!Services.AppInfo.Installed) return null;
        if (!Services.ReminderNotifier.Register()) return null;
        // A reminder carried by the launch wins; otherwise a notification-click command line gives
        // Today, and anything else gives null.
        return Services.ReminderNotifier.FromLaunch()
               ?? (Services.ReminderNotifier.LaunchedForClick(Environment.GetCommandLineArgs().Skip(1))
                       ? Core.Reminders.ReminderOpen.Today : null);
    }
}
