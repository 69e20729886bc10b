/*
 * Hosts the app's single window: a sidebar of places, a page area, and overlays (first run, help
 * room, plans, moment cards, update offers) stacked over the same root grid. Every request to show
 * something goes through Go, Push or one of the Open methods. Sidebar clicks, keyboard
 * accelerators, the tray, reminder taps, command-line arguments and browser requests relayed by
 * the background service all use these routes. Go resets the navigation state (_place, _signingIn,
 * _pushed and the back stack) and builds a fresh page; Push records a reopen action that Pop, a
 * theme flip or a language change can replay; Light then marks the matching sidebar row. The
 * constructor wires things in dependency order: watcher and account first, then the stores built
 * on them, then sidebar, keys, help room, plans, reminders, the first page, arguments, moments,
 * updates and finally the tray. Closing only hides the window while a tray icon exists; Quit and a
 * finished removal are the paths that end the process.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Community.People;
using CalneTo.App.Community.Threads;
using CalneTo.App.FirstRun;
using CalneTo.App.Learn;
using CalneTo.App.Pages;
using CalneTo.App.Protect;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Sos;
using CalneTo.App.Tray;
using CalneTo.App.Updates;
using CalneTo.Core.Billing;
using CalneTo.Core.Challenges;
using CalneTo.Core.Community.People;
using CalneTo.Core.Extension;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Ipc;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Learn;
using CalneTo.Core.Moments;
using CalneTo.Core.Navigation;
using CalneTo.Core.Protect;
using CalneTo.Core.Tray;
using CalneTo.Core.Updates;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace CalneTo.App;

/// <summary>
/// One home window. Start menu, tray and protection page all open it. Close hides it while the
/// tray is up; the tray Quit is the only real exit, because the watcher and helper keep going.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Re-entry guard for TakeBrowserRequestsAsync: a second watcher change that lands while a take
    /// is still awaiting the service returns at once instead of taking the same requests twice.
    /// </summary>
    private bool _taking;
    /// <summary>
    /// Assigned in StartReminders, which the constructor always calls, so handlers that read it
    /// later never see null.
    /// </summary>
    private ReminderCenter _reminders = null!;
    private readonly ProtectionWatcher _watcher;
    private readonly Account _account;
    private readonly UnlockInbox _unlocks;
    private readonly ProfileLink _profile;
    private readonly PcStreak _streak;
    private readonly GardenStore _garden;
    private readonly StreakLink? _streakLink;
    private readonly JourneyStore _journey;
    private SidebarAccount? _you;
    /// <summary>
    /// The place whose sidebar row lights and whose page Go rebuilds on a theme or language change;
    /// Push sets it to the page's return place, not to the pushed page itself.
    /// </summary>
    private Place _place;
    /// <summary>
    /// True while the sign-in page shows: Light then lights no place row and picks the profile
    /// card, and redraws rebuild the page through SignIn.
    /// </summary>
    private bool _signingIn;
    /// <summary>
    /// The reopen action of the page on screen when it is not a place's own page; null means
    /// Go(_place) rebuilds what is showing. Theme and language redraws replay it.
    /// </summary>
    private Action? _pushed;
    private readonly LearnModel _learn;
    private LearnHost? _learnHost;
    /// <summary>
    /// The place and reopen in force when Learn was entered from outside, kept so the lesson's
    /// leave door returns there even after the host has been rebuilt for nested lesson pages.
    /// </summary>
    private (Place, Action?) _learnFrom;
    private readonly Core.Kip.KipStore _kip;
    private readonly Core.Slips.SlipsStore _slips;
    private readonly PeopleHost _people;
    private readonly ThreadsHost _threads;
    private FirstRunView? _firstRun;
    private SosHost? _sos;
    private Plans.PlansHost? _plans;
    /// <summary>
    /// Built once by NewChallenges and reused, so every board instance shares the same link, board
    /// store and span readers.
    /// </summary>
    private (ChallengesStore, TopStreaksStore, Func<ChallengeStreaks>, Func<bool>)? _challenges;
    private FrameworkElement? _firstRunPass;
    private SidebarToggle? _sidebarToggle;
    private MomentsStore? _moments;
    private EmberDeckStore? _deck;
    private FrameworkElement? _momentSheet;
    /// <summary>
    /// When the window last lost activation; a return judged more than SameVisit later asks the
    /// moments for a resume judgment.
    /// </summary>
    private DateTimeOffset? _leftAt;
    /// <summary>
    /// Set once the launch judgment has started, so a resume judgment never runs ahead of the
    /// launch one.
    /// </summary>
    private bool _judgedOnce;
    private TrayIcon? _tray;
    private TrayPanel? _panel;
    /// <summary>
    /// When the tray panel last went away; TogglePanel uses it to drop the click that closed the
    /// panel.
    /// </summary>
    private DateTimeOffset _panelGoneAt;
    private bool _quitting;
    /// <summary>
    /// Set by Gone after a removal: from then on a window close quits the process instead of hiding
    /// it.
    /// </summary>
    private bool _gone;
    private AppUpdates? _updates;
    private InstallCountReporter _installCounts = null!;
    private FrameworkElement? _updateSheet;
    /// <summary>
    /// The (offer, waving) pair the update sheet was last built from; DrawUpdate rebuilds only when
    /// the pair differs, and setting it to null forces a rebuild.
    /// </summary>
    private (UpdateShowing?, bool)? _updateDrawn;
    private Border? _updateNote;
    private DispatcherQueueTimer? _updateTicks;
    /// <summary>
    /// Whether the window is active, as last reported by Activated; UpdateInFront combines it with
    /// visibility and the minimized state.
    /// </summary>
    private bool _updateFront;
    /// <summary>
    /// The last in-front value acted on, so UpdateFrontChanged reacts to edges only.
    /// </summary>
    private bool _updateWasInFront;
    /// <summary>
    /// Whether the window has ever been in front; the first arrival checks for updates only if the
    /// cold check already ran.
    /// </summary>
    private bool _updateSeenFront;
    private bool _updateColdDone;
    /// <summary>
    /// When the window last left the front; null while it is in front or has never left.
    /// </summary>
    private DateTimeOffset? _updateLeftAt;

    /// <summary>
    /// An absence of five seconds or less counts as the same visit and earns no resume moment.
    /// </summary>
    private static readonly TimeSpan SameVisit = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan UpdateSameVisit = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan UpdateTickEvery = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Pulls the browser requests the service is holding, applies site and keyword additions to the
    /// live policy, confirms the handled ones, and opens the newest fresh page request.
    /// </summary>
    private async Task TakeBrowserRequestsAsync()
    {
        if (_taking)
        {
            return;
        }
        _taking = true;
        try
        {
            // A failed ask, a refusal or an empty body all end the take without touching the
            // policy.
            var (answer, _, _) = await ServiceClient.AskAsync("browser-take", timeout: TimeSpan.FromSeconds(5));
            var body = answer is { Ok: true } ? answer.Body : null;
            if (body is null)
            {
                return;
            }
            // Older build's answer shape: stop.
            TakenRequests taken;
            try
            {
                taken = JsonSerializer.Deserialize(body, ExtensionJson.Default.TakenRequests)!;
            }
            catch (JsonException)
            {
                return;
            }
            // A JSON null body deserializes to null, so both null and an empty request list end
            // here.
            if (taken is null || taken.Requests.Count == 0)
            {
                return;
            }

            // Edits ride on the current copy.
            if (_watcher.Policy is { } current && taken.Requests.Any(r => r.Kind
                is HostRequestKind.Adopt or HostRequestKind.Add))
            {
                // Apply returns the edited policy, or null when there is nothing left to write,
                // plus the ids of the requests it covered; only those ids are confirmed below.
                var (edited, ids) = KeptRequests.Apply(current, taken.Requests, _account.Warrior);
                // A landed write, or nothing left to write, confirms: the service clears just these,
                // so the site's other browsers still get told if the write failed.
                if ((edited is null
                        || (await _watcher.ProposeAsync(edited, $"browser-adopt-{Guid.NewGuid():N}"))
                            ?.Outcome == "accepted")
                    && ids.Count > 0)
                {
                    // Confirmation names just the covered ids, so requests outside them stay with
                    // the service for a later take.
                    await ServiceClient.AskAsync("browser-applied",
                        JsonSerializer.Serialize(new AppliedRequests(ids),
                            ExtensionJson.Default.AppliedRequests),
                        timeout: TimeSpan.FromSeconds(5));
                    // Each confirmed site addition from a browser that maps to a known locked
                    // browser posts a note with its site and keyword counts; unknown wire names
                    // post nothing.
                    foreach (var r in taken.Requests.Where(r => r.Kind == HostRequestKind.Adopt
                        && r.Id is not null && ids.Contains(r.Id)))
                    {
                        if (LockedBrowsers.FromWire(r.Browser) is {} browser)
                        {
                            Protect.AdoptedNotes.Post(browser, r.Sites.Count, r.Keywords.Count);
                        }
                    }
                }
            }

            // Only the last open-page request that is still fresh is honored; earlier and stale
            // ones are dropped. This runs whether or not a policy edit happened above.
            if (taken.Requests.LastOrDefault(r => r.Kind == HostRequestKind.Open
                && r.IsFresh(DateTimeOffset.UtcNow)) is { } ask)
            {
                OpenRequestedPage(ask.Page);
            }
        }
        finally
        {
            // Cleared in finally so an early return or a thrown await never locks out later takes.
            _taking = false;
        }
    }

    /// <summary>One way in for everything that can ask CalneTo to open a page -- the switch on
    /// the browsers' side, the tray, anything later. Unknown names land on the default layer page.</summary>
    internal void OpenRequestedPage(string page)
    {
        // The window comes up first so the page lands where it can be seen, even when it was
        // hidden in the tray.
        ShowWindow();
        OpenAskedPage(page);
    }

    /// <summary>The switch body, without bringing any window up.</summary>
    private void OpenAskedPage(string page)
    {
        // "sos" goes to Today before opening the help room so the room sits over a settled page;
        // "schedules" and "newapps" return to Protect through their default origin.
        switch (page)
        {
            case "sites":
                OpenSites();
                break;
            case "home":
                Go(Place.Today);
                break;
            case "sos":
                Go(Place.Today);
                _sos?.Open();
                break;
            case "schedules":
                OpenSchedules(Place.Protect);
                break;
            case "newapps":
                OpenPower(PowerPage.Kind.NewApps);
                break;
            default:
                OpenLayer(LayerPageId.EveryBrowser);
                break;
        }
    }

    // The flow direction follows the language, and the toggle follows the flow direction.
    private void StartLanguage()
    {
        // Set before the first layout so the sidebar and pages draw in the language's direction
        // from the start.
        Root.FlowDirection = Lang.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Posted to the window's queue, so the redraw always runs on the window's UI thread.
        Lang.Changed += () => DispatcherQueue.TryEnqueue(Relanguage);
        // Deferred to Loaded because PlaceToggle needs XamlRoot for the scale; before that the
        // inset would read as zero.
        Root.Loaded += (_, _) => PlaceToggle();
    }

    /// <summary>
    /// Redraws every language-dependent surface, then rebuilds whatever page is current in the same
    /// priority order the theme handler uses: first run, sign-in, a pushed reopen, else the place
    /// page. The two chains must stay in step.
    /// </summary>
    private void Relanguage()
    {
        Root.FlowDirection = Lang.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        PlaceToggle();
        DrawSidebar();
        _sos?.Redraw();
        _plans?.Redraw();
        if (_firstRun is not null)
        {
            _firstRun.Redraw();
        }
        else if (_signingIn)
        {
            SignIn();
        }
        else if (_pushed is not null)
        {
            _pushed();
        }
        else
        {
            Go(_place);
        }
    }

    /// <summary>The toggle sits clear of the caption buttons: in right-to-left it is moved by the
    /// title bar's right inset, in DIPs.</summary>
    private void PlaceToggle()
    {
        if (_sidebarToggle is null)
        {
            return;
        }
        // RightInset is in device pixels. Example: an inset of 138 at scale 1.5 is 92 DIPs, so the
        // margin becomes 102. Left-to-right, and before XamlRoot exists, the extra inset is 0.
        var clearStart = Lang.RightToLeft
            ? (Root.XamlRoot is { } root
                ? AppWindow.TitleBar.RightInset / root.RasterizationScale
                : 0)
            : 0;
        _sidebarToggle.Margin = new Thickness(10 + clearStart, 0, 0, 0);
    }

    /// <summary>Today's facts for the reminders -- the same facts the Journey page reads.</summary>
    private Core.Reminders.ReminderInputs ReminderFacts()
    {
        // Local time, since the journey facts are counted in local days.
        var now = DateTimeOffset.Now;
        var body = _journey.Facts(now);
        // The second fact is always false here; the rest come straight from the streak and the
        // journey facts.
        return new(_streak.Start is not null, false, _streak.Start,
            body.Dailies, body.Pledged, body.CheckedIn);
    }

    private void StartReminders()
    {
        // Takes ReminderFacts as a function, so each check reads the facts as they are at that
        // moment rather than at startup.
        _reminders = new ReminderCenter(DispatcherQueue, ReminderFacts);
        // An answer or a pledge lands: the bubble is checked against today.
        _journey.Changed += _reminders.Refresh;
        _streak.Changed += _reminders.Refresh;
        // A reminder's tap is a visible doorway: it brings the window up even from the tray.
        ReminderNotifier.Clicked += open => DispatcherQueue.TryEnqueue(() => OpenReminder(open));
        // Opening the window counts as having looked, whichever page it lands on.
        Activated += (_, e) =>
        {
            // Deactivation and activation of a hidden window are ignored; only a visible window
            // counts as looked at.
            if (e.WindowActivationState != WindowActivationState.Deactivated && AppWindow.IsVisible)
            {
                _reminders.Opened();
            }
        };
        // Runs on any process exit, including the path through Quit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ReminderCenter.Quit();
        _reminders.Start();
        // Checked once at startup and again on every change the guard notes, each time on the UI
        // queue.
        SignInStartLink.Ensure();
        // Each change noted by the guard re-reads the setting.
        OnGuardMemory.Noted += () => DispatcherQueue.TryEnqueue(() => SignInStartLink.Ensure());
    }

    internal void OpenReminder(Core.Reminders.ReminderOpen open)
    {
        ShowWindow();
        // The window still comes up during the first run, but the greeting keeps the page.
        if (_firstRun is not null)
        {
            return;
        }
        // Journey and Today stop after the page change; every other open kind also lands on
        // Journey and then opens the pledge or the check-in panel.
        switch (open)
        {
            case Core.Reminders.ReminderOpen.Journey:
                Go(Place.Journey);
                return;
            case Core.Reminders.ReminderOpen.Today:
                Go(Place.Today);
                return;
        }
        Go(Place.Journey);
        // Deferred one priority: the panel opens against a page that has content and, when
        // the tap lands while the window is opening, against the page that has just arrived.
        if (Pages.Content is JourneyPage journey)
        {
            void OpenPanel()
            {
                if (open == Core.Reminders.ReminderOpen.Pledge)
                {
                    journey.OpenPledge();
                }
                else
                {
                    journey.OpenCheckIn();
                }
            }
            // An already-loaded page gets the panel on the next low-priority pass; a page still
            // loading gets it after its Loaded event.
            if (journey.IsLoaded)
            {
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, OpenPanel);
            }
            else
            {
                journey.Loaded += (_, _) => DispatcherQueue.TryEnqueue(
                    DispatcherQueuePriority.Low, OpenPanel);
            }
        }
    }

    /// <summary>
    /// Every sidebar row, including the settings row DrawFoot adds; Light walks this list to mark
    /// the selected one.
    /// </summary>
    private readonly List<SidebarRow> _rows = new();
    /// <summary>
    /// The passthrough rects last sent to the system, compared on each layout pass to skip
    /// identical updates.
    /// </summary>
    private Windows.Graphics.RectInt32[] _passRects = Array.Empty<Windows.Graphics.RectInt32>();
    /// <summary>
    /// Starts from the stored choice; ToggleSidebar keeps the store in step.
    /// </summary>
    private bool _sidebarShown = SidebarStore.Shown;

    /// <summary>The page history behind Back: pane picks clear it, committed moves record to it.</summary>
    private readonly PageStack<Action, PageOrigin> _stack = new();

    /// <summary>
    /// Order matters throughout: the theme before the caption tint, the watcher and account before
    /// every store that takes them, the streak before the journey's slip host, the sidebar before
    /// its toggle, and the tray last, since it draws from the watcher and streak.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The theme is fixed before the caption tint reads the brightness.
        Root.RequestedTheme = AppearanceStore.Theme(AppearanceStore.Current);
        Theme.Current = Root.ActualTheme;
        StartLanguage();
        TintCaptions();

        // The content runs under the title bar and TitleStrip becomes the drag area, which is why
        // the toggle placed in that strip needs a passthrough region.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleStrip);
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Icon", "CalneTo.ico");
        if (File.Exists(iconPath))
        {
            AppWindow.SetIcon(iconPath);
        }
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;

        // Converts DPI to a scale factor. Example: at 144 DPI the scale is 1.5 and the work area
        // 1920x1040, so width is min(1650, 1872) = 1650 and height min(1080, 992) = 992, and the
        // window is centered at X = work.X + 135.
        var scale = Win32Shim.GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var width = Math.Min((int)(1100 * scale), work.Width - (int)(32 * scale));
        var height = Math.Min((int)(720 * scale), work.Height - (int)(32 * scale));
        AppWindow.MoveAndResize(new RectInt32(
            work.X + (work.Width - width) / 2, work.Y + (work.Height - height) / 2, width, height));
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // The minimum size is scaled the same way, so it stays 760x520 in DIPs on any display.
            presenter.PreferredMinimumWidth = (int)(760 * scale);
            presenter.PreferredMinimumHeight = (int)(520 * scale);
        }

        // Built first: the account, unlock inbox, slips, sidebar and pages all read the watcher or
        // the account.
        _watcher = new ProtectionWatcher(DispatcherQueue);
        _account = new Account(new CalneToApi(AppInfo.DeviceId));

        // Only a signed-in, non-guest account names a member for the watcher.
        _watcher.Member = () => _account.SignedIn && _account.User is { IsGuest: false } u
            ? u.Id : null;

        _unlocks = new UnlockInbox(_account, _watcher, DispatcherQueue);

        _profile = new ProfileLink(_account);
        _kip = NewKip(_account);
        // The journey store takes Kip, so Kip must exist first.
        _journey = new JourneyStore(_account, _kip);
        _streak = new PcStreak();
        // The journey's slip actions: reset the streak, read past days, offer the sleep schedule,
        // and turn sleep on.
        _journey.Slip = new SlipHost(
            () => _streak.Reset() is not null, () => _streak.PastDays, SleepForSlip, TurnOnSleepForSlipAsync);
        _garden = new GardenStore(_account, _streak, _kip);
        _journey.GardenFacts = _garden.Kept;
        // The streak link is an installed feature: a portable run never starts it.
        _streakLink = AppInfo.Installed ? new StreakLink(_account, _streak) : null;
        _slips = NewSlips(_account);
        // People gets a show callback, the current origin, a way back that falls back to
        // Community, and sign-in.
        _people = new PeopleHost(_account, ShowPeople, Here, origin => Return(origin, Place.Community), SignIn);
        Community.CommunityPlace.OpenPerson = (id, name) => _people.OpenPerson(id, name);
        Journey.FriendsLink.Community = () => Go(Place.Community);
        _threads = new ThreadsHost(_account, ShowThreads, () => Go(Place.Community), SignIn);
        Community.CommunityPlace.OpenTopStreaks = () => OpenTopStreaks(Place.Community);
        // Not awaited; the plan arrives through the account's own change event.
        _account.RefreshPlanAsync();
        Community.People.InboxPage.Land = Land;
        if (_streakLink is not null)
        {
            // A reset the streak link sent is told to the slip tracker too.
            _streakLink.OnResetSent = at =>
                DispatcherQueue.TryEnqueue(() => _slips.ToldAsync(at));
        }
        // One slip-page refresh per account change.
        var slipsFor = _account.User?.Id;
        _account.Changed += () =>
        {
            if (_account.User?.Id == slipsFor)
            {
                return;
            }
            slipsFor = _account.User?.Id;
            if (Pages.Content is Slips.SlipTrackerPage tracker)
            {
                tracker.Refresh();
            }
        };
        // Stops the streak link and unlock inbox when the window really closes; a hide does not
        // raise Closed.
        Closed += (_, _) =>
        {
            _streakLink?.Dispose();
            _unlocks.Stop();
        };
        // Signing in or out changes the card below the hairline; the list above it never moves.
        _account.Changed += DrawFoot;
        // Signing out tells Kip the account left.
        var wasIn = _account.SignedIn;
        _account.Changed += () =>
        {
            if (wasIn && !_account.SignedIn)
            {
                _kip.AccountLeft();
            }
            wasIn = _account.SignedIn;
        };
        // Rows first, so ApplySidebar inside the toggle setup works on a built pane.
        DrawSidebar();
        SetUpSidebarToggle();

        // A theme flip performed elsewhere repaints the captions, the sidebar and the open page.
        // Writing back the same theme is a no-op, so a toggle that recorded the change first is
        // seen as caught up.
        Root.ActualThemeChanged += (_, _) =>
        {
            // Returns when the recorded theme already matches, so a flip that was recorded first
            // does not repaint twice.
            if (Theme.Current == Root.ActualTheme)
            {
                return;
            }
            Theme.Current = Root.ActualTheme;
            TintCaptions();
            DrawSidebar();
            _sos?.Redraw();
            _plans?.Redraw();
            if (_firstRun is not null)
            {
                _firstRun.Redraw();
            }
            else if (_signingIn)
            {
                SignIn();
            }
            else if (_pushed is not null)
            {
                _pushed();
            }
            else
            {
                Go(_place);
            }
        };
        // Another window's choice reaches this one unasked.
        AppearanceStore.Changed += () =>
            Root.RequestedTheme = AppearanceStore.Theme(AppearanceStore.Current);
        // Records for other code whether this window is active.
        Activated += (_, e) => WindowFront.Set(e.WindowActivationState != WindowActivationState.Deactivated);
        Activated += (_, e) => _plans?.SetInFront(e.WindowActivationState != WindowActivationState.Deactivated);
        AddKeys();
        _learn = NewLearn();
        // Not awaited; the first sync runs in the background during startup.
        _ = _learn.Store.SyncAsync(true);
        // Back in front after some other app: pull again.
        var away = false;
        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated)
            {
                away = true;
                return;
            }
            if (!away)
            {
                return;
            }
            away = false;
            _ = _learn.Store.SyncAsync(true);
            // Back in front: the open page catches up with the version the cache holds now.
            if (_learnHost is not null && Pages.Content == _learnHost)
            {
                _learnHost.Resumed();
            }
        };
        Root.Loaded += (_, _) => EmberView.Warm(Root);
        AppWindow.Changed += OnAppWindowChanged;

        // The streak follows whether the guard answers and what its policy holds.
        _watcher.Changed += () => _streak.Follow(_watcher.Answering, _watcher.Policy);
        // A guard that reports a browser ask takes the waiting requests.
        _watcher.Changed += () =>
        {
            // Only a status that reports waiting browser requests starts a take; the take's own
            // guard absorbs overlapping changes.
            if (_watcher.Status?.Browsers is { Requests: > 0 })
            {
                _ = TakeBrowserRequestsAsync();
            }
        };
        _watcher.Start();
        _unlocks.Start();
        // The help room's best-streak reader is a function, so it reads the journey facts at the
        // moment it is asked.
        _sos = SosHost.Make(Root, _watcher, _streak, () => _journey.Facts(DateTimeOffset.Now).Best);

        _plans = NewPlans();
        StartReminders();
        // The first page opens before the command-line requests below, so those land on top of it;
        // OpenRemove refuses while a first run shows.
        OpenFirstRunOrToday();
        if (Environment.GetCommandLineArgs().Skip(1).Contains("--sos", StringComparer.OrdinalIgnoreCase))
        {
            _sos.Open();
        }
        if (Environment.GetCommandLineArgs().Skip(1).Contains("--remove", StringComparer.OrdinalIgnoreCase))
        {
            OpenRemove();
        }
        if (HostRequest.PageFromArguments(Environment.GetCommandLineArgs().Skip(1)) is { } asked)
        {
            OpenAskedPage(asked);
        }
        // Called after any --sos open so that open is already in place.
        _sos.Follow();
        StartMoments();
        StartUpdates();
        StartTray();
    }

    /// <summary>The ember frames sleep while the window is hidden or minimized.</summary>
    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs e)
    {
        // Only minimize, restore, show and hide change whether the animations should run; moves
        // and resizes are ignored.
        if (!e.DidPresenterChange && !e.DidVisibilityChange)
        {
            return;
        }
        var seen = WindowSeen();
        Frames.SetAwake(seen);
        EmberView.SetAwake(seen);
    }

    /// <summary>
    /// Undoes the greeting overlay: every root child is made visible again, the pane takes its
    /// stored state without animation, the overlay's passthrough rect is dropped, and Today opens.
    /// </summary>
    private void CloseFirstRun()
    {
        if (_firstRun is null)
        {
            return;
        }
        Root.Children.Remove(_firstRun);
        _firstRun = null;
        foreach (var child in Root.Children.OfType<UIElement>())
        {
            child.Visibility = Visibility.Visible;
        }
        ApplySidebar(false);
        Passthrough(null);
        Go(Place.Today);
    }

    /// <summary>
    /// LayoutUpdated is hooked only once, however many times Passthrough runs.
    /// </summary>
    private bool _passHooked;

    /// <summary>Exposes the overlay's close link in the drag-capable title strip to clicks,
    /// refreshed on every layout pass; null takes the overlay's rect away.</summary>
    private void Passthrough(FrameworkElement? control)
    {
        _firstRunPass = control;
        if (!_passHooked)
        {
            _passHooked = true;
            // Every layout pass recomputes the rects, so they follow the controls as the window
            // resizes or the pane slides.
            Root.LayoutUpdated += (_, _) => SetPassthrough();
        }
        SetPassthrough();
    }

    private void SetPassthrough()
    {
        // Every exempt control contributes its own device-pixel rect in the strip: the overlay's
        // close link and the sidebar toggle.
        var rects = new List<Windows.Graphics.RectInt32>();
        foreach (var element in new FrameworkElement?[] { _firstRunPass, _sidebarToggle })
        {
            // Controls not in a tree, not visible or not yet measured contribute nothing.
            if (element is null || element.XamlRoot is null
                || element.Visibility != Visibility.Visible || element.ActualWidth <= 0)
            {
                continue;
            }
            // DIPs are scaled to device pixels; origins truncate and sizes round up. Example: a
            // 40.3 DIP wide control at scale 1.25 gives 50.375, so 51 pixels, keeping its edge
            // clickable.
            var scale = element.XamlRoot.RasterizationScale;
            var origin = element.TransformToVisual(null)
                .TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
            rects.Add(new Windows.Graphics.RectInt32((int)(origin.X * scale), (int)(origin.Y * scale),
                (int)Math.Ceiling(origin.Width * scale), (int)Math.Ceiling(origin.Height * scale)));
        }
        // LayoutUpdated fires often, so identical rects skip the system call.
        if (rects.SequenceEqual(_passRects))
        {
            return;
        }
        _passRects = rects.ToArray();
        var nonClient = InputNonClientPointerSource.GetForWindowId(AppWindow.Id);
        if (_passRects.Length == 0)
        {
            // No exempt control left: the region is cleared rather than set to an empty list.
            nonClient.ClearRegionRects(NonClientRegionKind.Passthrough);
            return;
        }
        nonClient.SetRegionRects(NonClientRegionKind.Passthrough, _passRects);
    }

    /// <summary>The title strip stocked with the toggle, passed through there.</summary>
    private void SetUpSidebarToggle()
    {
        // The 10 DIP margin matches PlaceToggle's left-to-right value.
        _sidebarToggle = new SidebarToggle { Margin = new Thickness(10, 0, 0, 0) };
        // Spans both columns so it sits in the title row across the window, over the drag strip.
        Grid.SetColumnSpan(_sidebarToggle, 2);
        _sidebarToggle.Click += (_, _) => ToggleSidebar();
        Root.Children.Add(_sidebarToggle);
        // Sets the column, shift and toggle state to the stored choice without a slide.
        ApplySidebar(false);
        // Hooks layout and adds the toggle's rect, keeping any overlay rect already set.
        Passthrough(_firstRunPass);
    }

    private void ToggleSidebar()
    {
        if (_firstRun is not null)
        {
            return; // the overlay owns the frame until the close
        }
        _sidebarShown = !_sidebarShown;
        // Persisted at once, so the next launch opens with the same pane state.
        SidebarStore.Shown = _sidebarShown;
        ApplySidebar(animate: true);
    }

    /// <summary>Width the pane claims in its column.</summary>
    private const double Pane = 220;

    /// <summary>
    /// Bumped by each ApplySidebar; a slide's callbacks act only while their run number is still
    /// the newest, so a quick second toggle takes over cleanly.
    /// </summary>
    private int _sidebarRun;

    /// <summary>The column width and the pane's translate slide together; a pane that closes
    /// collapses once the slide ends.</summary>
    private void ApplySidebar(bool animate)
    {
        // Walks up the visual parents from the focused element until it reaches the pane or the
        // root.
        static bool Within(DependencyObject element, DependencyObject ancestor)
        {
            for (var node = element; node is not null; node = VisualTreeHelper.GetParent(node))
            {
                if (node == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        if (_sidebarToggle is not null)
        {
            _sidebarToggle.Shown = _sidebarShown;
        }
        // The column's current width, which may sit mid-slide when a toggle interrupts another.
        var from = SidebarColumn.Width.Value;
        var to = _sidebarShown ? Pane : 0.0;
        if (_sidebarShown)
        {
            // Made visible before the slide so the pane is seen moving in.
            SidebarPane.Visibility = Visibility.Visible;
        }
        else
        {
            // What kept keyboard focus inside the pane would hide with it: focus goes to the toggle.
            var owner = Root.XamlRoot;
            if (owner is not null
                && FocusManager.GetFocusedElement(owner) is DependencyObject focused
                && Within(focused, SidebarPane))
            {
                _sidebarToggle?.Focus(FocusState.Keyboard);
            }
        }
        // The column and the shift move together. Example: a width of 110 shifts the pane by -110,
        // so its right half shows; at 220 the shift is 0, at 0 it is -220.
        var translate = new Action<double>(width =>
        {
            SidebarColumn.Width = new GridLength(Math.Max(width, 0));
            SidebarShift.X = width - Pane;
        });
        var run = ++_sidebarRun;
        // Without animation, or when already at the target, the final state is applied at once.
        if (!animate || from == to)
        {
            translate(to);
            if (!_sidebarShown)
            {
                SidebarPane.Visibility = Visibility.Collapsed;
            }
            return;
        }
        // On completion the pane collapses only when this is still the latest run and the pane is
        // meant to be hidden, so reopening mid-slide is not undone.
        Tween.Run(220, Curve.Std, Progress, () =>
        {
            if (run == _sidebarRun && !_sidebarShown)
            {
                SidebarPane.Visibility = Visibility.Collapsed;
            }
        });

        void Progress(double p)
        {
            if (run == _sidebarRun)
            {
                // Example: closing from 220 to 0, progress 0.25 gives a width of 165.
                translate(from + (to - from) * p);
            }
        }
    }

    /// <summary>
    /// Rebuilds the rows from scratch: the Sidebar places, a hairline, the Yours places with their
    /// key hints, then the foot.
    /// </summary>
    private void DrawSidebar()
    {
        PlaceList.Children.Clear();
        _rows.Clear();
        foreach (var place in Places.Sidebar)
        {
            AddPlaceRow(place);
        }
        PlaceList.Children.Add(SidebarHairline.Make());
        foreach (var place in Places.Yours)
        {
            AddPlaceRow(place, Places.Keys(place));
        }
        DrawFoot();
    }

    private void AddPlaceRow(Place place, string? keys = null)
    {
        var row = new SidebarRow(place, keys);
        // A pane pick is a fresh doorway: the back stack holds pages to return to, not steps.
        row.Click += (_, _) => Go(place);
        _rows.Add(row);
        PlaceList.Children.Add(row);
    }

    private void DrawFoot()
    {
        // The foot is rebuilt whole on each account change.
        Foot.Children.Clear();
        // A free standing puts the offer on top of the sidebar foot.
        if (_account.Standing.Kind == StandingKind.Free)
        {
            Foot.Children.Add(new Plans.SidebarOffer());
        }
        // Settings sits right above the profile row.
        _rows.RemoveAll(row => row.Place == Place.Settings);
        var settings = new SidebarRow(Place.Settings,
            Places.Keys(Place.Settings));
        settings.Click += (_, _) => Go(Place.Settings);
        _rows.Add(settings);
        Foot.Children.Add(settings);
        // The account card names a signed-in member; otherwise it reads "Your profile".
        string? profileName;
        if (!_account.SignedIn)
        {
            profileName = null;
        }
        else
        {
            var tag = _account.User?.Name;
            // An empty name counts as no name, so the card reads the plain label.
            profileName = tag is { Length: > 0 } ? tag : null;
        }
        // Day 0 when there is no streak, which sets the card ember's stage.
        var streakDay = _account.Streak?.Days(DateTimeOffset.Now) ?? 0;
        _you = new SidebarAccount(
            profileName ?? Lang.T("Your profile"),
            profileName is null ? null : Lang.T("Your profile"),
            // The card's ember grows with the streak day.
            EmberFace.Disc((int)EmberStages.ForDay(streakDay), 32));
        // The accessible name folds the member's name into one phrase.
        AutomationProperties.SetName(_you,
            profileName is null ? Lang.T("Your profile") : Lang.F("{0}: your profile", profileName));
        _you.Click += (_, _) =>
        {
            if (_account.SignedIn)
            {
                Go(Place.Profile);
            }
            else
            {
                SignIn();
            }
        };
        Foot.Children.Add(_you);
        Foot.Children.Add(new SidebarAppsRow());
        // A sign-in that completed while the sign-in page was up leaves for Today; otherwise the
        // rows are just relit.
        if (_signingIn && _account.SignedIn)
        {
            _signingIn = false;
            Go(Place.Today);
        }
        else
        {
            Light();
        }
    }

    /// <summary>
    /// Ctrl plus a digit selects a place, Ctrl+comma opens Settings, Ctrl+Shift+L opens Learn,
    /// Ctrl+Alt+S toggles the pane, and Ctrl+N and F5 act only on the pages that use them.
    /// </summary>
    private void AddKeys()
    {
        void Key(VirtualKey key, Place place)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = VirtualKeyModifiers.Control };
            accelerator.Invoked += (_, e) =>
            {
                e.Handled = true;
                Go(place);
            };
            Root.KeyboardAccelerators.Add(accelerator);
        }
        // The pane's own rows take the numbers: Sidebar's pages first, then Yours' in order.
        foreach (var (place, i) in Places.Sidebar.Concat(Places.Yours).Select((p, k) => (p, k)))
        {
            // Example: Ctrl+1 maps to the first Sidebar place, and the first Yours place follows
            // the last Sidebar one.
            Key(VirtualKey.Number1 + i, place);
        }
        Key((VirtualKey)188, Place.Settings); // comma
        // Ctrl+Shift+L opens Learn.
        var learnKey = new KeyboardAccelerator
        {
            Key = VirtualKey.L, Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
        };
        learnKey.Invoked += (_, e) =>
        {
            e.Handled = true;
            OpenLearn();
        };
        Root.KeyboardAccelerators.Add(learnKey);
        // The toggle's accelerator. A typing owner keeps the keystroke.
        var toggleKey = new KeyboardAccelerator
        {
            Key = VirtualKey.S, Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Menu,
        };
        toggleKey.Invoked += (_, e) =>
        {
            // The greeting overlay owns the frame, so the toggle key is ignored too.
            if (_firstRun is not null)
            {
                return;
            }
            if (Root.XamlRoot is { } toggleOwner
                && (FocusManager.GetFocusedElement(toggleOwner) is TextBox or RichEditBox
                    or PasswordBox or AutoSuggestBox))
            {
                return; // the press types inside the focused field
            }
            e.Handled = true;
            ToggleSidebar();
        };
        Root.KeyboardAccelerators.Add(toggleKey);
        // Ctrl+N: the slip tracker's log, only while that page is open.
        var logKey = new KeyboardAccelerator { Key = VirtualKey.N, Modifiers = VirtualKeyModifiers.Control };
        logKey.Invoked += (_, e) =>
        {
            // Left unhandled elsewhere, so the keystroke keeps its usual meaning.
            if (Pages.Content is not Slips.SlipTrackerPage)
            {
                return;
            }
            e.Handled = true;
            ((Slips.SlipTrackerPage)Pages.Content).AskLog();
        };
        Root.KeyboardAccelerators.Add(logKey);
        // F5 refreshes the open board or tracker.
        var refreshFive = new KeyboardAccelerator { Key = VirtualKey.F5 };
        refreshFive.Invoked += (_, e) =>
        {
            if (Pages.Content is Challenges.ChallengesPlace board)
            {
                e.Handled = true;
                board.Refresh();
            }
            else if (Pages.Content is Slips.SlipTrackerPage tracker)
            {
                e.Handled = true;
                tracker.Refresh();
            }
        };
        Root.KeyboardAccelerators.Add(refreshFive);
        // The accelerators still work, but their tooltips are not shown.
        Root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    private void SignIn()
    {
        // Set before Light so no place row lights and the profile card shows as picked.
        _signingIn = true;
        Light();
        // The page's done callback clears the flag and lands on Today.
        Pages.Content = new SignInPage(_account, () =>
        {
            _signingIn = false;
            Go(Place.Today);
        });
    }

    private void OpenSleep() => OpenSleep(Place.Today);

    private void OpenSleep(Place from)
    {
        // Push returns Pop, which the page uses as its back action.
        var reopen = Push("sleep", from, () => OpenSleep(from));
        Pages.Content = new SleepMode.SleepPage(_watcher, _account, reopen);
        Light();
    }

    /// <summary>One page per protection row.</summary>
    private void OpenProtectRow(ProtectRowId row)
    {
        switch (row)
        {
            case ProtectRowId.SleepMode:
                // Most protection rows open pages whose return place is Protect, the page the row
                // lives on.
                OpenSleep(Place.Protect);
                break;
            case ProtectRowId.AdultBlocker:
                OpenPower(PowerPage.Kind.AdultBlocker);
                break;
            case ProtectRowId.SafeSearch:
                OpenPower(PowerPage.Kind.SafeSearch);
                break;
            case ProtectRowId.BlockNewApps:
                OpenPower(PowerPage.Kind.NewApps);
                break;
            case ProtectRowId.OtherBrowsers:
                OpenPower(PowerPage.Kind.OtherBrowsers);
                break;
            case ProtectRowId.VpnApps:
                OpenPower(PowerPage.Kind.VpnApps);
                break;
            case ProtectRowId.Sites:
                OpenSites();
                break;
            case ProtectRowId.UninstallLock:
                OpenLock();
                break;
            case ProtectRowId.Reels:
                OpenPower(PowerPage.Kind.Reels);
                break;
            case ProtectRowId.EveryBrowser:
                OpenLayer(LayerPageId.EveryBrowser);
                break;
            case ProtectRowId.NetworkLock:
            // Both rows lead to the same layer page.
            case ProtectRowId.BackupGuard:
                OpenLayer(LayerPageId.StaysOn);
                break;
            case ProtectRowId.PanicMode:
                // Opens the help room over the current page without pushing a page.
                _sos?.Open();
                break;
            case ProtectRowId.AppSchedules:
                OpenSchedules(Place.Protect);
                break;
        }
    }

    private void OpenSchedules(Place from)
    {
        var reopen = Push("schedules", from, () => OpenSchedules(from));
        // The schedules page's second door opens the sites page with the same return place.
        Pages.Content = new Apps.AppSchedulesPage(_watcher, _account, reopen,
            new Action(() => OpenSites(from)));
        Light();
    }

    private void OpenLayer(LayerPageId id, Place from = Place.Protect)
    {
        // The key carries the layer id, so each layer page is recorded under its own name.
        var reopen = Push($"layer:{id}", from, () => OpenLayer(id, from));
        Pages.Content = new LayerPage(_watcher, _account, id, reopen, new Action(() => OpenSites(from)));
        Light();
    }

    private void OpenLock(Place from = Place.Protect)
    {
        var reopen = Push("lock", from, () => OpenLock(from));
        // The lock page gets sign-in and the unlock inbox along with its back action.
        Pages.Content = new UninstallLockPage(_watcher, _account, reopen, new Action(SignIn), _unlocks);
        Light();
    }

    /// <summary>Settings' removal doorway. A finished removal lands on Gone.</summary>
    private void OpenRemove()
    {
        if (_firstRun is not null)
        {
            return; // greeting never walks into the removal page
        }
        // Settings is the doorway's return page, so its own row lights back up when it lands.
        var reopen = Push("remove", Place.Settings, OpenRemove);
        // The removal page gets Gone for a finished removal and Quit for leaving at once.
        Pages.Content = new RemovePage(_watcher, reopen, _unlocks, Gone, Quit);
        Light();
    }

    private void OpenSites(Place from = Place.Protect)
    {
        var reopen = Push("sites", from, () => OpenSites(from));
        // The sites page's second door opens the adult blocker with the same return place.
        Pages.Content = new SitesPage(_watcher, _account, reopen,
            new Action(() => OpenPower(PowerPage.Kind.AdultBlocker, from)));
        Light();
    }

    private void OpenPower(PowerPage.Kind kind, Place from = Place.Protect)
    {
        var reopen = Push($"power:{kind}", from, () => OpenPower(kind, from));
        // The power page's second door opens the default layer page with the same return place.
        Pages.Content = new PowerPage(_watcher, _account, kind, reopen, new Action(() => OpenLayer(LayerPageId.EveryBrowser, from)));
        Light();
    }

    /// <summary>Today's doors: the protection pages, opened with Today as their return place,
    /// and the other doors Today offers.</summary>
    private TodayDoors TodayDoors()
    {
        // Built on each call, so Today reads the account as it stands.
        var kipTransport = Community.People.PeopleLink.Live(_account);
        // Copied to a local so the null checks below narrow it for the lambdas.
        var streakLink = _streakLink;
        return new TodayDoors(
            () => OpenLock(Place.Today),
            () => OpenSites(Place.Today),
            () => OpenPower(PowerPage.Kind.AdultBlocker, Place.Today),
            () => OpenPower(PowerPage.Kind.SafeSearch, Place.Today),
            () => OpenLayer(LayerPageId.EveryBrowser, Place.Today),
            () => OpenSleep(),
            () => OpenSchedules(Place.Today),
            () => OpenLearn(),
            () => _sos?.Open(),
            _people.OpenInbox,
            OpenShop,
            _kip,
            kipTransport,
            streakLink is null ? null : () => streakLink.News,
            streakLink is null ? null : streakLink.NewsSeen);
    }

    private void OpenGarden() => OpenGarden(Place.Journey);

    private void OpenGarden(Place from)
    {
        var reopen = Push("garden", from, () => OpenGarden(from));
        Pages.Content = new Garden.GardenPage(_garden, reopen);
        Light();
    }

    private void OpenBadges(Core.Me.BadgesPage known)
    {
        // Badges return to Profile; the reopen keeps the same known badges page.
        var reopen = Push("badges", Place.Profile, () => OpenBadges(known));
        Pages.Content = new You.BadgesScreen(_profile, known,
            () => _journey.Facts(DateTimeOffset.Now).StreakDay, reopen,
            key => Core.Me.ProfileLogic.ShareLink(_account.User?.Id,
                _account.SignedIn && _account.User is { IsGuest: false }, key));
        Light();
    }

    private Plans.PlansHost NewPlans()
    {
        var seller = Plans.PlansLink.Seller(_account);
        // The plans doors: the first does nothing, the second opens the lock page, the third opens
        // a mail link.
        var doors = new Plans.PlansDoors(
            () => { },
            () => OpenLock(),
            () => _ = Plans.PlansLink.OpenAsync(
                new Uri("mailto:help@support.example?subject=Warrior")));
        // The last function lets the host show only while no first run is on screen.
        var host = new Plans.PlansHost(Root, _account, seller, doors, () => _firstRun is null);
        // A static hook, so plans can be opened from anywhere through this window's host.
        Plans.PlansDoor.Opener = marked =>
        {
            if (_firstRun is not null)
            {
                return; // greeting never opens the plans door
            }
            host.Open(marked);
        };
        return host;
    }

    private static Core.Kip.KipStore NewKip(Account account) => KipLink.Live(account);

    /// <summary>Today's slip control: the current sleep schedule, offered when sleep is on or
    /// the member is a warrior. Unknown policy offers nothing.</summary>
    private (bool On, int From, int To)? SleepForSlip() =>
        _watcher.Policy is { } p && (p.Sleep.On || _account.Warrior)
            ? (p.Sleep.On, Core.SleepMode.SleepDraft.Of(p.Sleep).From,
                Core.SleepMode.SleepDraft.Of(p.Sleep).To)
            : null;

    private async Task<bool> TurnOnSleepForSlipAsync()
    {
        // A "stale" answer means the policy moved underneath; the copy is taken again and the
        // write retried once. Two stale answers return false.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var doc = _watcher.Policy?.Copy();
            if (doc is null)
            {
                return false;
            }
            if (doc.Sleep.On)
            {
                return true; // turned on elsewhere in the moment
            }
            doc.Sleep.On = true;
            // A fresh id for each proposal, so a retry is never read as the same write.
            var d = await _watcher.ProposeAsync(doc, $"sleep-on-slip-{Guid.NewGuid():N}");
            if (d?.Outcome != "stale")
            {
                // Any outcome other than stale ends the loop; only "accepted" counts as on.
                return d?.Outcome == "accepted";
            }
        }
        return false;
    }

    private void OpenShop()
    {
        // The shop returns to Journey, and its reopen is OpenShop itself.
        var reopen = Push("shop", Place.Journey, OpenShop);
        // Best never falls below the live count.
        (int Day, int Best) BestOf()
        {
            var f = _journey.Facts(DateTimeOffset.Now);
            var day = f.StreakDay ?? 0;
            return (day, Math.Max(f.Best, day));
        }
        var shop = new Shop.ShopPage(_kip, BestOf, () => _account.SignedIn, reopen, SignIn);
        Pages.Content = shop;
        Light();
    }

    private LearnModel NewLearn()
    {
        return LearnLink.Live(_account);
    }

    private void OpenLearn() =>
        OpenLearn(null, null);

    /// <summary>
    /// A null stack and page opens Learn at its root; a given stack rebuilds the host at that
    /// route.
    /// </summary>
    private void OpenLearn(IReadOnlyList<LearnRoute>? stack, LessonPage? page)
    {
        // The shortcut while Learn is already showing does nothing; an explicit route still
        // rebuilds.
        if (_learnHost is not null && Pages.Content == _learnHost && stack is null)
        {
            return; // the open lesson already answers the shortcut
        }
        if (_learnHost is null || Pages.Content != _learnHost)
        {
            // The origin is recorded only when arriving from outside Learn, so nested lesson pages
            // keep the first origin.
            _learnFrom = (_place, _pushed);
        }
        _signingIn = false;
        var (from, fromReopen) = _learnFrom;
        _learnHost = new LearnHost(_learn, Doors(), stack, page);
        // A theme or language change redraws the host in place instead of rebuilding Learn.
        _pushed = () => _learnHost?.Redraw();
        Pages.Content = _learnHost;
        Light();
        // The lesson doors: today's streak day, which keys may link out, where each key goes, the
        // journey read, and the leave action.
        LearnDoors Doors() => new(LearnDay, key =>
            key is "blocking" or "antiuninstall" or "sleep" or "streak",
            key =>
            {
                if (key is "blocking" or "antiuninstall")
                {
                    Go(Place.Protect);
                }
                else if (key is "sleep")
                {
                    OpenSleep();
                }
                else if (key == "streak")
                {
                    Go(Place.Today);
                }
            }, _journey.Read, () =>
            {
                // Cleared so the next OpenLearn records a fresh origin.
                _learnHost = null;
                // The recorded reopen wins when there was one; otherwise the recorded place opens.
                if (fromReopen is not null)
                {
                    fromReopen();
                }
                else
                {
                    Go(from);
                }
            });
    }

    /// <summary>Today's streak day for a lesson page.</summary>
    private int? LearnDay() => _journey.Facts(DateTimeOffset.Now).StreakDay;

    private Challenges.ChallengesPlace NewChallenges()
    {
        // The bundle is created on the first call and reused afterwards.
        var bundle = _challenges ??= (ChallengesLink.Live(_account), ChallengesLink.Board(_account),
            ChallengeStreaksHere, () => ChallengesLink.Member(_account));
        var (link, board, spans, mint) = bundle;
        // Current days are counted from the spans at the present moment in the local zone.
        return new Challenges.ChallengesPlace(link, board, spans, mint,
            () => ChallengePageLogic.CurrentDays(spans().Spans,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), TimeZoneInfo.Local),
            SignIn, () => Go(Place.Today))
        { OpenPerson = OpenPersonFromBoard, You = () => _account.User?.Id };
    }

    /// <summary>A person's card from the board, with a way back to the board.</summary>
    private void OpenPersonFromBoard(string id, string name)
    {
        // A second tap while the People detail is already showing does nothing.
        if (_people.Showing)
        {
            return;
        }
        // From the board, the board's Longest tab becomes the reopen that Here hands to People, so
        // People's Back returns to the board.
        if (_place == Place.Challenges)
        {
            _pushed = OpenChallengesLongest;
        }
        _people.OpenPerson(id, name);
    }

    /// <summary>Back from a person's card on the board: the leaderboard itself.</summary>
    private void OpenChallengesLongest()
    {
        // Like OpenTopStreaks, but leaving goes to the Challenges place itself.
        _place = Place.Challenges;
        _signingIn = false;
        _pushed = OpenChallengesLongest;
        var board = NewChallenges();
        board.Leave = () => Go(Place.Challenges);
        board.OpenLongest();
        Pages.Content = board;
        Light();
    }

    /// <summary>The member's runs read on this device: the closed spans from the local history
    /// plus the live span when one is running, oldest first. The current flag holds while the
    /// guard answers with adult blocking on.</summary>
    private ChallengeStreaks ChallengeStreaksHere()
    {
        var local = _streak.LocalStreak;
        // Example: past runs (100, 200) and (300, 400) plus a live start of 500 give three spans,
        // the last one open.
        var spans = local.Past.Select(p => new Core.Challenges.Span(p.StartMs, p.EndMs)).ToList();
        if (local.StartMs is { } liveStart)
        {
            spans.Add(new Core.Challenges.Span(liveStart, null));
        }
        IReadOnlyList<Core.Challenges.Span> ordered = [.. spans.OrderBy(s => s.Start)];
        // Current only while the guard answers with adult blocking on.
        var current = _watcher.Answering && _watcher.Policy is { Blocker.Adult: true };
        return new Core.Challenges.ChallengeStreaks(ordered, current);
    }

    private static Core.Slips.SlipsStore NewSlips(Account account) => SlipsLink.Live(account);

    private DateTimeOffset? SlipStreakStart() =>
        _streak.Start is { } s && DateTimeOffset.Now - s >= TimeSpan.FromMinutes(10) ? s : null;

    /// <summary>
    /// A pane pick: the navigation state resets and a new page is built every time, which is what
    /// lets theme and language changes call Go again.
    /// </summary>
    private void Go(Place place)
    {
        _place = place;
        _signingIn = false;
        _pushed = null;
        // The back stack and the People and forum histories are dropped, since a pane pick is a
        // fresh doorway.
        _stack.Forget();
        _people.Forget();
        _threads.Forget();
        if (place == Place.Community)
        {
            // Traces the community page's timing from here to its first frame.
            Community.CommunityTrace.Start();
        }
        Pages.Content = place switch
        {
            Place.Today => new TodayPage(_watcher, _account, _streak, Go, SignIn, TodayDoors()),
            Place.Journey => new JourneyPage(_journey, _account, SignIn, OpenGarden, OpenShop, OpenLearn),
            Place.Protect => new ProtectPage(_watcher, _account, OpenProtectRow),
            Place.Community => Community.CommunityPlace.Page(_account, DispatcherQueue, SignIn),
            Place.SlipTracker => new Slips.SlipTrackerPage(_slips, SlipStreakStart,
                () => SlipStreakStart() is not null && _streak.Reset() is not null, SignIn),
            Place.Profile => new You.ProfilePage(_account, _profile, _garden,
                new You.ProfileDoors(SignIn, () => Go(Place.Settings),
                    OpenBadges, () => OpenGarden(Place.Profile),
                    () => _journey.Facts(DateTimeOffset.Now).StreakDay)),
            Place.Settings => new You.SettingsPage(_account, _watcher, new You.SettingsDoors(
                SignIn, () => Go(Place.Profile), OpenLearn, () => Go(Place.Protect),
                () => _journey.Facts(DateTimeOffset.Now).StreakDay)
            { Remove = OpenRemove, Inbox = _people.OpenInbox,
              Longest = () => OpenTopStreaks(Place.Settings),
              People = () => _people.OpenPeople(false),
              ProtectRow = OpenProtectRow, Protect = () => Go(Place.Protect),
              Reminders = _reminders }),
            Place.Challenges => NewChallenges(),
            _ => new ComingPage(place),
        };
        Light();
        if (place == Place.Community)
        {
            Community.CommunityTrace.Mark("page set");
            Community.CommunityTrace.NextFrame("first frame");
        }
        // The protection page's only feed.
        if (place == Place.Protect)
        {
            // Not awaited; the page fills in as the watcher reports.
            _ = _watcher.RefreshAsync();
        }
    }

    /// <summary>Caption buttons nearly invisible at rest, with a light tint on hover and a
    /// stronger one on press. The close button keeps its system red hover.</summary>
    private void TintCaptions()
    {
        var dark = Root.ActualTheme == ElementTheme.Dark;
        var titleBar = AppWindow.TitleBar;
        // The caption buttons stay transparent whether the window is active or not.
        titleBar.ButtonInactiveBackgroundColor = titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = dark
            ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
        titleBar.ButtonInactiveForegroundColor = dark
            ? Windows.UI.Color.FromArgb(0xFF, 0x8A, 0x87, 0x93)
            : Windows.UI.Color.FromArgb(0xFF, 0x8E, 0x8A, 0x9C);
        // Hover and press keep the resting foreground; only the background changes.
        titleBar.ButtonPressedForegroundColor
            = titleBar.ButtonHoverForegroundColor = titleBar.ButtonForegroundColor;
        // The hover and press washes are translucent white in dark and translucent black in light,
        // the press one more opaque.
        titleBar.ButtonHoverBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)
            : Windows.UI.Color.FromArgb(0x14, 0, 0, 0);
        titleBar.ButtonPressedBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)
            : Windows.UI.Color.FromArgb(0x24, 0, 0, 0);
    }

    private void ShowPeople(UIElement page)
    {
        // Community is where every friend door stands.
        _place = _people.From ?? Place.Community;
        _signingIn = false;
        // A theme or language change redraws the People page in place.
        _pushed = _people.Redraw;
        Pages.Content = page;
        Light();
    }

    /// <summary>The forum doors ride the Community place: one row, one Back, like Friends.</summary>
    private void ShowThreads(UIElement page)
    {
        // Forum pages always light Community and redraw through the threads host.
        _place = Place.Community;
        _signingIn = false;
        _pushed = _threads.Redraw;
        Pages.Content = page;
        Light();
    }

    /// <summary>Opens the streak board on its Longest tab, returning to <paramref name="from"/>.</summary>
    private void OpenTopStreaks(Place from = Place.Community)
    {
        // The board lights the place it came from and leaves back to it.
        _place = from;
        _signingIn = false;
        _pushed = () => OpenTopStreaks(from);
        var board = NewChallenges();
        board.Leave = () => Go(from);
        board.OpenLongest();
        Pages.Content = board;
        Light();
    }

    /// <summary>Where People opens FROM: the current place and its reopen.</summary>
    private PageOrigin Here() => new(_place, _signingIn ? SignIn : _pushed);

    /// <summary>Records <paramref name="from"/> as the place to return to, sets the switches the
    /// way a pane pick would, and pushes the reopen; returns the Back action.</summary>
    private Action Push(string key, Place from, Action reopen)
    {
        // Sets the state the way a pane pick would, but the stack keeps the reopen for Back.
        _place = from;
        _signingIn = false;
        _pushed = reopen;
        // The origin is created lazily from the return place.
        _stack.Push(key, reopen, () => new PageOrigin(from, reopen));
        return Pop;
    }

    /// <summary>Back one step: the newest pushed reopen if one remains, else the origin.</summary>
    private void Pop()
    {
        // A remaining frame with a reopen replays it; otherwise the origin decides, with the
        // current place as fallback.
        if (_stack.Back(out var reopen, out var origin) && reopen is not null)
        {
            reopen();
        }
        else
        {
            Return(origin, _place);
        }
    }

    /// <summary>People's Back row, and what popped frames fall back to: the origin's reopen if
    /// it moves the content, else the place it opened from.</summary>
    private void Return(PageOrigin? origin, Place fallback)
    {
        // Example: an origin whose reopen leaves the same content object in place falls through to
        // Go on its place, so Back always moves somewhere.
        if (origin is null)
        {
            Go(fallback);
            return;
        }
        if (origin.Reopen is { } reopen)
        {
            // Compared by reference after the reopen, to tell whether it replaced the page.
            var before = Pages.Content;
            reopen();
            if (!ReferenceEquals(Pages.Content, before))
            {
                return;
            }
        }
        Go(origin.Place);
    }

    /// <summary>Inbox notifications land on the page their kind names.</summary>
    private void Land(InboxLanding landing)
    {
        switch (landing.Kind)
        {
            case LandingKind.Tab:
                // Unknown door ids land on Today.
                Go(landing.Id switch
                {
                    "journey" => Place.Journey,
                    "protect" => Place.Protect,
                    "challenges" => Place.Challenges,
                    _ => Place.Today,
                });
                break;
            case LandingKind.Settings:
                Go(Place.Settings);
                break;
            case LandingKind.Challenge:
                Go(Place.Challenges);
                break;
            case LandingKind.Thread
                or LandingKind.Chat:
                Go(Place.Community);
                break;
        }
    }

    private void Light()
    {
        foreach (var row in _rows)
        {
            row.Selected = !_signingIn && row.Place == _place;
        }
        if (_you is not null)
        {
            _you.Picked = _signingIn || _place == Place.Profile;
        }
    }

    /// <summary>The moments are this window's business: building, judging, and celebrating.</summary>
    private void StartMoments()
    {
        // The deck may be null; the null-conditional calls below cope with that.
        _moments = MomentsLink.Live(_account);
        _deck = MomentsLink.Deck(); // may be null: moments then run without ember scenes
        // A stage shown on the journey is recorded as celebrated.
        _journey.StageWatched += (start, day) => _moments.StageCelebrated(start, day);
        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated)
            {
                _leftAt = DateTimeOffset.UtcNow;
                // Away counts as seen.
                _moments.MarkVisible();
                return;
            }
            // Example: a window left 3 seconds ago counts as the same visit; one left 10 seconds
            // ago gets a resume judgment, provided the launch judgment has started.
            if (_leftAt is { } left && DateTimeOffset.UtcNow - left > SameVisit && _judgedOnce)
            {
                // Time away, judged at the moment it returns.
                _ = JudgeAsync(MomentEntry.Warm);
            }
            _leftAt = null;
        };
        // First judgment at launch, after the first build.
        _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
            () => JudgeAsync(MomentEntry.Cold));
    }

    /// <summary>Nothing judges while a greeting, a sign-in or a moment is on screen.</summary>
    private bool MomentsBusy => _firstRun is not null || _signingIn || _momentSheet is not null;

    /// <summary>Refresh what the moments read, judge, and present the winner if one is due. A
    /// refresh that fails or takes longer than three seconds never blocks the judgment.</summary>
    private async Task JudgeAsync(MomentEntry entry)
    {
        if (_moments is null)
        {
            return;
        }
        // Set before awaiting, so a return during the launch refresh can already ask for a resume
        // judgment.
        _judgedOnce = true;
        // Waits for whichever ends first, the refresh or 3000 ms; WhenAny does not rethrow a
        // failed refresh.
        await Task.WhenAny(_moments.RefreshAsync(entry == MomentEntry.Warm), Task.Delay(3000));
        // Checked after the wait, since a greeting, sign-in or moment may have opened meanwhile.
        if (MomentsBusy)
        {
            return; // someone is here now; wait for the calm that follows
        }
        var start = _streak.Start is { } s ? s.ToUnixTimeMilliseconds() : (long?)null;
        // A streak whose start equals the last past run's end means a fresh one just ended.
        var ended = start is { } a
            && _streak.LocalStreak.Past.Count > 0
            && _streak.LocalStreak.Past.Max(p => p.EndMs) == a;
        var (show, plan) = _moments.Judge(entry, start, null, null, ended);
        if (show is null)
        {
            return;
        }
        // The start is recorded before the sheet is built.
        _moments.Started(show, plan, entry);
        Present(show, plan, null, null);
    }

    /// <summary>Open a moment as a card sheet. <paramref name="deal"/> false keeps the shown
    /// moment read-only: no scene is dealt from the deck.</summary>
    private void Present(MomentShow show, MomentPlan? plan,
        (EmberScene Scene, EmberDeck Deck)? dealt, int? emberToday, bool deal = true)
    {
        // A day the deck already dealt keeps its scene.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The first scene that yields a gate picks the scene: a Day scene gives (CatchUp(since,
        // N), N), a Stage scene gives (GateAtMost(toDay), toDay). A deck scene found for the gate
        // is dealt, and emberToday takes that day.
        if (dealt is null && _deck is not null && deal && show.Scenes.Select(scene => scene switch
            {
                MomentScene.Day d => ((int, int)?)(EmberDays.CatchUp(d.Since, d.N), d.N),
                MomentScene.Stage g => (MomentsPlanner.GateAtMost(g.ToDay), g.ToDay),
                _ => null,
            }).FirstOrDefault(x => x is not null) is { } gate
            && _deck.SceneFor(gate.Item1) is { } found)
        {
            dealt = found;
            emberToday = gate.Item2;
        }
        // Mon-first week grid: without a run start, both ends are today.
        (int, int) week()
        {
            var a = _streak.Start;
            return a is null
                ? (((int)DateTime.Now.DayOfWeek + 6) % 7, ((int)DateTime.Now.DayOfWeek + 6) % 7)
                : Core.Moments.EmberDays.Week(a.Value, DateTimeOffset.Now, TimeZoneInfo.Local);
        }
        var start = _streak.Start;
        // The day number is left null when no streak runs.
        int? day = start is { } t ? Core.Moments.MomentsPlanner.DayOf(t.ToUnixTimeMilliseconds(), nowMs) : null;

        // Closing twice does nothing. A stage moment marks any pending stage-up as seen, and a
        // planned moment reports its closing reason.
        void Close(string closed)
        {
            if (_momentSheet is null)
            {
                return;
            }
            Root.Children.Remove(_momentSheet);
            _momentSheet = null;
            if (show.Scenes.OfType<MomentScene.Stage>().Any())
            {
                var pending = _journey.StageUpDue(DateTimeOffset.Now);
                if (pending is not null)
                {
                    _journey.StageUpSeen(pending);
                }
            }
            if (plan is not null)
            {
                _moments?.FinishedAsync(closed);
            }
        }

        var sheet = new Journey.JourneySheet(new Moments.MomentShowView(show, day, dealt?.Scene, emberToday,
                week().Item1, week().Item2,
                () =>
                {
                    // The dealt scene counts as played once it opened.
                    if (dealt is { Deck: var d })
                    {
                        _deck?.Played(d);
                    }
                },
                () =>
                {
                    // The call-to-action closes with "cta" and then lands on Today.
                    Close("cta");
                    Go(Place.Today);
                },
                Close),
            () => Close("back"),
            460, 680, Theme.Get("SXPageBrush"), new Thickness(0), Lang.T("Moment"));
        // Spans the whole grid so the card covers both the pane and the page.
        Grid.SetRowSpan(sheet, 2);
        Grid.SetColumnSpan(sheet, 2);
        _momentSheet = sheet;
        Root.Children.Add(sheet);
    }

    private void StartTray()
    {
        _tray = new TrayIcon();
        _tray.Clicked += TogglePanel;
        _tray.OpenAsked += ShowWindow;
        _tray.QuitAsked += Quit;
        _tray.ShowAsked += wantsSos =>
        {
            ShowWindow();
            if (wantsSos)
            {
                _sos?.Open();
            }
        };
        // A relaunch names the page it asked for.
        _tray.PageAsked += OpenRequestedPage;
        _tray.RemoveAsked += () =>
        {
            ShowWindow();
            OpenRemove();
        };
        // The icon and any open panel follow the watcher and the streak.
        _watcher.Changed += DrawTray;
        _streak.Changed += DrawTray;
        // After a removal, closing quits; while quitting or with no tray, the close goes through;
        // otherwise it is cancelled and the window hides.
        AppWindow.Closing += (_, e) =>
        {
            if (_gone && !_quitting)
            {
                Quit(); // removal finished: closing ends the process, not a hide
                return;
            }
            if (_quitting || _tray is null)
            {
                return;
            }
            e.Cancel = true;
            _panel?.Close();
            AppWindow.Hide();
        };
        // The icon is disposed on any exit so it does not linger in the tray.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _tray?.Dispose();
        DrawTray();
    }

    /// <summary>A hidden start: the frame and ember animations sleep until the window shows.</summary>
    internal void StartHidden()
    {
        // Only the animations sleep; the window's state is left to the caller.
        Frames.SetAwake(false);
        EmberView.SetAwake(false);
    }

    /// <summary>
    /// Opens the first run over the whole window while it isn't done, and Today otherwise. Someone
    /// already on guard, or with a streak, and nothing saved, goes straight to Today.
    /// </summary>
    private void OpenFirstRunOrToday()
    {
        var progress = FirstRunProgress.Opening(FirstRunStore.Load()!, OnGuardMemory.Reached() is not null, _streak.Start is not null);
        if (progress.IsDone)
        {
            Go(Place.Today);
            return;
        }
        _firstRun = new FirstRunView(_account, _watcher, progress, true, _ => CloseFirstRun(), Passthrough)
        {
            Reminders = _reminders,
            StreakSync = _streakLink,
        };
        // The greeting covers the frame; CloseFirstRun shows every child again.
        foreach (var child in Root.Children.OfType<UIElement>())
        {
            child.Visibility = Visibility.Collapsed;
        }
        Grid.SetRowSpan(_firstRun, 2);
        Grid.SetColumnSpan(_firstRun, 2);
        Root.Children.Add(_firstRun);
    }

    /// <summary>What the tray shows now: the glance read from the same live values as Today, and the ember's stage.</summary>
    private (TrayGlance Glance, int Stage) ReadTray()
    {
        var now = DateTimeOffset.Now;
        var today = new Core.Today.TodayInputs(_watcher.Status!, _watcher.Asked, _watcher.AnsweredBefore,
            AppInfo.Installed, _watcher.Policy!, _streak.Start is not null, _account.Warrior,
            OnGuardMemory.Reached() is not null, now);
        // The streak's day, or none while no streak runs.
        int? days = _streak.Start is { } start ? Core.Streak.StreakMath.Days((long)(now - start).TotalMilliseconds) : null;
        var glance = TrayGlance.Read(new TrayInputs(today, _firstRun is null, days,
            _sos?.Room.StartMinutes ?? Core.Sos.SosLogic.StartMinutes(null)));
        return (glance, (int)EmberStages.ForDay(days ?? 0));
    }

    private void DrawTray()
    {
        if (_tray is null)
        {
            return;
        }
        var (glance, minutes) = ReadTray();
        // Not awaited; the icon updates in the background.
        _tray.ShowAsync(minutes, glance.Tone, glance.Spoken);
        _panel?.Redraw(glance, minutes);
    }

    private void TogglePanel()
    {
        if (_panel is { IsOpen: true })
        {
            _panel.Close();
            return;
        }
        // A click right after the panel went away does not reopen it.
        if (DateTimeOffset.Now - _panelGoneAt < TimeSpan.FromMilliseconds(400))
        {
            return;
        }
        // Example: a click 150 ms after the panel left is dropped, while one 500 ms after opens it
        // again.
        OpenPanel();
    }

    private void OpenPanel()
    {
        if (_tray is null || _panel is { IsOpen: true })
        {
            return;
        }
        var (glance, minutes) = ReadTray();
        // The panel's doors: show the window, pledge, open Today's sheet, turn protection on, and
        // start help.
        var doors = new TrayDoors(ShowWindow, OpenPledge, OpenFix,
            TurnOnFromTrayAsync, StartSosFromTray);
        // Placed against the tray icon's own window.
        var panel = new TrayPanel(glance, minutes, doors, _tray.Window);
        panel.Gone += () =>
        {
            _panelGoneAt = DateTimeOffset.Now;
            // Only the panel that is still ours: a replacement opens before the old one's goodbye may land.
            if (_panel == panel)
            {
                _panel = null;
            }
            // The frames stay awake only while the window itself is on screen.
            Frames.SetAwake(WindowSeen());
        };
        _panel = panel;
        // Wake the frames for the life of the panel.
        Frames.SetAwake(true);
        panel.Open();
        // Fire and forget: the panel already shows the last known glance.
        _ = _watcher.RefreshAsync();
    }

    /// <summary>Whether the window is visible and not minimized.</summary>
    private bool WindowSeen() =>
        AppWindow.IsVisible
        && (AppWindow.Presenter is not OverlappedPresenter presenter
            || presenter.State != OverlappedPresenterState.Minimized);

    private void ShowWindow()
    {
        // A minimized window's Show() brings nothing back; Restore undoes the iconic state.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } minimized)
        {
            minimized.Restore();
        }
        AppWindow.Show();
        // Activates the window and wakes the animations, then asks the system to bring it forward.
        Activate();
        Frames.SetAwake(true);
        EmberView.SetAwake(true);
        Win32Shim.ComeForward(WindowNative.GetWindowHandle(this));
    }

    // The tray's pledge door opens the Journey page.
    private void OpenPledge()
    {
        ShowWindow();
        if (_firstRun is null)
        {
            Go(Place.Journey);
        }
    }

    // The tray's fix door opens Today's fix sheet.
    private void OpenFix()
    {
        ShowWindow();
        if (_firstRun is null)
        {
            Go(Place.Today);
            // Go sets the content synchronously, so the page built just above receives the sheet
            // request.
            if (Pages.Content is TodayPage today)
            {
                today.ShowFix();
            }
        }
    }

    /// <summary>The tray's "turn on": adult blocking on, without showing the window. When the
    /// policy is unknown or the write is not accepted, the window opens at the fix sheet.</summary>
    private async Task TurnOnFromTrayAsync()
    {
        // Reads a copy of the policy; no known policy leads straight to the window.
        var doc = _watcher.Policy?.Copy();
        if (doc is null)
        {
            _panel?.Close();
            OpenFix();
            return;
        }
        doc.Blocker.Adult = true;
        // Any outcome other than "accepted", null included, closes the panel and opens the window
        // on Today's sheet.
        if ((await _watcher.ProposeAsync(doc, $"tray-on-{Guid.NewGuid():N}"))?.Outcome != "accepted")
        {
            _panel?.Close();
            OpenFix();
        }
    }

    /// <summary>The tray's help door: starts a session when none is running or starting, then
    /// shows the window.</summary>
    private void StartSosFromTray()
    {
        // A local copy; a session that is running or starting is left alone, so a second tap never
        // starts another.
        var sos = _sos;
        if (sos is not null && sos.Room.Session is null && !sos.Room.Starting)
        {
            sos.Room.Start(sos.Room.StartMinutes);
        }
        ShowWindow();
    }

    /// <summary>
    /// After a removal: watcher and unlocks stop, the saved account and reminders go, and the tray
    /// goes so the Closing handler no longer hides.
    /// </summary>
    private void Gone()
    {
        _gone = true;
        _watcher.Stop();
        _unlocks.Stop();
        Account.ForgetSaved();
        ReminderNotifier.UnregisterAll();
        _panel?.Close();
        _tray?.Dispose();
        _tray = null;
        // The window stays open on its success note; its own close now leaves the process.
    }

    private void Quit()
    {
        // Set first so the Closing handler lets Close through.
        _quitting = true;
        // After a removal the app's own folder goes with the process.
        if (_gone)
        {
            Account.ForgetSaved();
            RemovalLink.ClearOwnFolderAfterExit();
        }
        _panel?.Close();
        _tray?.Dispose();
        _tray = null;
        // The window closes, then the application exits.
        Close();
        Application.Current.Exit();
    }

    /// <summary>Update checks: a cold check four seconds after launch, the window's own 30-minute
    /// tick, and a check when the window returns to the front after some time away.</summary>
    private void StartUpdates()
    {
        _installCounts = new InstallCountReporter(_watcher, DispatcherQueue);
        _installCounts.Start();
        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                _installCounts.InFront();
            }
        };
        _updates = Updates.UpdateLink.Make(_account, _watcher);
        if (_updates is null)
        {
            return;
        }
        // Changes may arrive from any thread, so the redraw goes through OnUpdateUi.
        _updates.Changed += () => OnUpdateUi(DrawUpdate);
        if (_sos is not null)
        {
            // The help room's changes redraw the offer, which steps aside while the room is open.
            _sos.Room.Changed += () => OnUpdateUi(DrawUpdate);
        }
        Root.ActualThemeChanged += (_, _) =>
        {
            // The drawn sheet is rebuilt in the new theme.
            _updateDrawn = null;
            DrawUpdate();
        };
        Lang.Changed += () => OnUpdateUi(() =>
        {
            _updateDrawn = null;
            DrawUpdate();
        });

        Activated += (_, e) => UpdateFrontChanged(e.WindowActivationState != WindowActivationState.Deactivated);
        AppWindow.Changed += (_, e) =>
        {
            if (e.DidPresenterChange || e.DidVisibilityChange)
            {
                // Re-checks the in-front state with the current active flag when the window is
                // minimized, restored, shown or hidden.
                UpdateFrontChanged(_updateFront);
            }
        };
        var ticks = DispatcherQueue.CreateTimer();
        ticks.Interval = UpdateTickEvery;
        // Every 30 minutes, each tick waiting for a clear window before it shows anything.
        ticks.Tick += (_, _) => Guarded(() => _updates.TickAsync(UpdateClearAsync));
        ticks.Start();
        _updateTicks = ticks;
        Closed += (_, _) => _updateTicks?.Stop();

        // The cold launch's own check, four seconds in.
        Guarded(async () =>
        {
            await Task.Delay(4000);
            await _updates.VisitAsync(cold: true, UpdateClearAsync);
            // Set only after the cold check, so an early first arrival in front does not check
            // twice.
            _updateColdDone = true;
        });
    }

    /// <summary>Whether the window is active, visible and not minimized.</summary>
    private bool UpdateInFront =>
        _updateFront && AppWindow.IsVisible
            && (AppWindow.Presenter is not OverlappedPresenter presenter
                || presenter.State != OverlappedPresenterState.Minimized);

    /// <summary>
    /// Reacts to edges only. Example: leaving the front and returning after 3 seconds does nothing;
    /// after 10 seconds it checks. A first arrival with no prior leave checks only if the cold
    /// check is done.
    /// </summary>
    private void UpdateFrontChanged(bool active)
    {
        _updateFront = active;
        var inFront = UpdateInFront;
        if (inFront == _updateWasInFront)
        {
            return;
        }
        _updateWasInFront = inFront;
        if (!inFront)
        {
            _updateLeftAt = DateTimeOffset.UtcNow;
            return;
        }
        // A return after a real spell away checks again; the first time in front checks only
        // when the cold check has already run.
        var returned = (_updateLeftAt is { } left
                ? DateTimeOffset.UtcNow - left > UpdateSameVisit
                : !_updateSeenFront && _updateColdDone);
        _updateSeenFront = true;
        _updateLeftAt = null;
        if (returned && _updates is not null)
        {
            Guarded(() => _updates.VisitAsync(false, UpdateClearAsync));
        }
    }

    /// <summary>
    /// Polls every 500 ms up to 1200 times, about ten minutes: false as soon as the window leaves
    /// the front or time runs out, true as soon as nothing else is on screen.
    /// </summary>
    private async Task<bool> UpdateClearAsync()
    {
        for (var i = 0; i < 1200; i++)
        {
            if (!UpdateInFront)
            {
                return false;
            }
            if (UpdateWindowClear())
            {
                return true;
            }
            await Task.Delay(500);
        }
        return false;
    }

    /// <summary>
    /// Clear means no greeting, sign-in, moment, help room, plans, update sheet or visible sheet in
    /// the tree.
    /// </summary>
    private bool UpdateWindowClear() =>
        _firstRun is null && !_signingIn && _momentSheet is null
        && _sos?.Room.IsOpen != true && _plans?.IsOpen != true && _updateSheet is null
        && !SheetUp(Root);

    /// <summary>Any visible sheet in the tree: offers wait while one is up.</summary>
    private static bool SheetUp(DependencyObject node)
    {
        // Walks the tree depth first; a known sheet type counts unless it is collapsed.
        if (node is Journey.JourneySheet or SleepMode.SleepSheet or Today.TodaySheet
            or Challenges.ChallengeSheet or Shop.ShopSheet or Plans.PlansSheet or Sos.SosSheet
            or Apps.ScheduleSheet or Community.Threads.ThreadComposerSheet
            or Community.Threads.ThreadConsentSheet)
        {
            // A sheet that is not a UIElement counts as up.
            return node is not UIElement u || u.Visibility != Visibility.Collapsed;
        }
        var children = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < children; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is UIElement u && u.Visibility == Visibility.Collapsed)
            {
                continue; // a collapsed element hides every sheet under it
            }
            if (SheetUp(child))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Keeps one update sheet and one kept note in the root, rebuilding the sheet only when what it
    /// shows changes.
    /// </summary>
    private void DrawUpdate()
    {
        if (_updates is null)
        {
            return;
        }
        // While SOS is open the offer steps aside.
        var showing = _sos?.Room.IsOpen == true ? null : _updates.Showing;
        // The waving state is part of the key, so a change in it alone also rebuilds the sheet.
        var drawn = (showing, _updates.Waving);
        if (_updateDrawn != drawn)
        {
            if (_updateSheet is not null)
            {
                Root.Children.Remove(_updateSheet);
            }
            _updateSheet = null;
            _updateDrawn = drawn;
            // The ask sheet's buttons update (guarded), put off, or open the help room.
            _updateSheet = showing switch
            {
                UpdateShowing.Ask ask => UpdateSheets.Ask(ask.Offer, _updates.Waving,
                        () => Guarded(_updates.UpdateAsync), _updates.Later,
                        () => _sos?.Open()),
                UpdateShowing.Updated => UpdateSheets.Updated(_updates.Current, _updates.UpdatedDone),
                _ => null,
            };
            if (_updateSheet is not null)
            {
                Grid.SetRowSpan(_updateSheet, 2);
                Grid.SetColumnSpan(_updateSheet, 2);
                Root.Children.Add(_updateSheet);
            }
        }
        // The kept note is added and removed independently of the sheet.
        if (_updates.Kept && _updateNote is null)
        {
            _updateNote = UpdateSheets.KeptNote();
            Grid.SetRowSpan(_updateNote, 2);
            Grid.SetColumnSpan(_updateNote, 2);
            Root.Children.Add(_updateNote);
        }
        else if (!_updates.Kept && _updateNote is not null)
        {
            Root.Children.Remove(_updateNote);
            _updateNote = null;
        }
    }

    /// <summary>Runs the action on the window's own queue; a failure is noted, not thrown.</summary>
    private void OnUpdateUi(Action action)
    {
        void Run()
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                AppErrors.Note(e);
            }
        }
        // Already on the UI thread it runs inline; otherwise it is queued.
        if (DispatcherQueue.HasThreadAccess)
        {
            Run();
        }
        else
        {
            DispatcherQueue.TryEnqueue(Run);
        }
    }

    /// <summary>Runs the work; a failure is noted, not thrown.</summary>
    private static async Task Guarded(Func<Task> work)
    {
        // Failures are noted and swallowed, so fire-and-forget callers never see them.
        try
        {
            await work();
        }
        catch (Exception e)
        {
            AppErrors.Note(e);
        }
    }
}
