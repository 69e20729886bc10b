/*
 * Stacks the room page under a collapsed Threads layer and keeps both in step with the hub. Follow
 * builds a key from the hub's Shows, OnThreads and IsMember, and redraws only when that key
 * changes. A redraw covers both switches, the Threads layer's visibility, the home view and the
 * header tools. When the Threads state flips, Follow also tells the link to leave or re-enter the
 * room. Loaded subscribes Follow to hub changes and Unloaded removes it. The Ctrl+N and F5
 * accelerators act only while threads are actually shown.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.Community.Threads;
using Windows.Foundation;
using Windows.System;

namespace CalneTo.App.Community.Threads;

/// <summary>
/// Community and Threads, side by side. The room side is the whole Community
/// surface. The Threads side lays over it with its own header. While the hub
/// shows threads, both headers carry the Room | Threads switch.
/// </summary>
sealed class CommunitySides : UserControl
{
    public CommunitySides(CommunityPage room, CommunityLink link, Border roomSwitch,
        ThreadsHub hub, ThreadsHost host)
    {
        _hub = hub;
        _host = host;
        _link = link;
        _roomSwitch = roomSwitch;

        // The room goes in first so that the Threads grid, added after it, draws on top.
        Grid body = new();
        body.Children.Add(room);
        _threads.Background = ThreadsKit.B("SXPageBrush");
        Grid header = Shell.Kit.Header(ThreadsWords.Community, null, _threadsSwitch, _threadsTools);
        header.Margin = new(32, 4, 32, 0);
        _home = new ThreadsHome(host, header);
        _threads.Children.Add(_home);
        body.Children.Add(_threads);
        Content = body;

        Loaded += (_, _) =>
        {
            CommunityTrace.Mark("sides loaded");
            // Forget what was last drawn. A key that happens to match the
            // stale one would return before re-drawing the switches.
            _shownKey = null;
            _shownOn = null;
            // Removing before adding keeps a repeated Loaded from subscribing Follow twice.
            _hub.Changed -= Follow;
            _hub.Changed += Follow;
            Follow();
            // The call is not awaited, so Loaded returns at once.
            _ = _hub.CheckSwitchAsync();
        };
        Unloaded += (_, _) => _hub.Changed -= Follow;

        // Ctrl+N and F5 act only while the Threads side shows.
        KeyboardAccelerator ctrlN = new()
        {
            Key = VirtualKey.N,
            Modifiers = VirtualKeyModifiers.Control,
        };
        ctrlN.Invoked += (_, e) =>
        {
            // Both must hold: with Shows false, a stale OnThreads of true still leaves the keys
            // alone.
            if (!_hub.Shows || !_hub.OnThreads)
                return;
            // Handled is set only when the key acts, so otherwise it passes on.
            e.Handled = true;
            _home.NewThread();
        };
        KeyboardAccelerators.Add(ctrlN);
        KeyboardAccelerator refresh = new() { Key = VirtualKey.F5 };
        refresh.Invoked += (_, e) =>
        {
            if (!_hub.Shows || !_hub.OnThreads)
                return;
            e.Handled = true;
            _home.Refresh();
        };
        KeyboardAccelerators.Add(refresh);
        // Hidden keeps the shortcuts out of the control's tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    private readonly ThreadsHub _hub;
    private readonly ThreadsHost _host;
    private readonly CommunityLink _link;
    private readonly Border _roomSwitch;
    /// <summary>
    /// Null means nothing has been drawn since the last Loaded.
    /// </summary>
    private bool? _shownOn;
    private string? _shownKey;

    private readonly Grid _threads = new() { Visibility = Visibility.Collapsed };
    private readonly Border _threadsSwitch = new();       // the Threads side's Room | Threads switch
    private readonly StackPanel _threadsTools = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly ThreadsHome _home;

    /// <summary>
    /// Draw both switches, the Threads side and its tools for what the hub
    /// shows now. Called from Loaded, on every hub change and when the switch
    /// is clicked. Shows is what puts a site's posts in front of the user at
    /// all. A site without it has no switch to draw and keeps the room-only page.
    /// </summary>
    private void Follow()
    {
        bool threads = _hub.Shows && _hub.OnThreads;
        // For example, Shows true, OnThreads false and IsMember true give "True|False|True".
        // IsMember is in the key so that signing in triggers a redraw.
        string key = $"{_hub.Shows}|{threads}|{_hub.IsMember}";
        if (key == _shownKey)
            return;
        _shownKey = key;
        // Both switches are rebuilt on each redraw. The room header's switch selects "room" and
        // the Threads header's switch selects "threads".
        _roomSwitch.Child = _hub.Shows ? Switch(false) : null;
        _threadsSwitch.Child = _hub.Shows ? Switch(true) : null;
        _threads.Visibility = threads ? Visibility.Visible : Visibility.Collapsed;
        _home.OnShow(threads);
        DrawTools();

        // Going to Threads leaves the room. Coming back enters it again, but
        // the first draw has nothing to come back to.
        if (_shownOn != threads)
        {
            // Leave is queued at Low priority so the visible switch to Threads is drawn first.
            if (threads)
                // At Low priority, behind the redraw.
                DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, _link.Leave);
            else if (_shownOn != null)  // not the first draw
                _link.Enter();
        }
        _shownOn = threads;
    }

    /// <summary>Room | Threads. Clicking the other side sets it on the hub
    /// and redraws.</summary>
    private FrameworkElement Switch(bool threads) => ThreadsKit.Segmented(
        [("room", ThreadsWords.Room), ("threads", ThreadsWords.Threads)],
        threads ? "threads" : "room",
        id =>
        {
            bool next = id == "threads";
            // Clicking the side that is already selected does nothing.
            if (next == _hub.OnThreads)
                return;
            _hub.OnThreads = next;
            // The key's threads part also depends on Shows, so clearing it guarantees a redraw
            // after the assignment.
            _shownKey = null;               // force the redraw
            Follow();
        },
        true);

    /// <summary>
    /// The Threads side's header tools. Communities and My threads are quiet
    /// buttons, and New thread is the primary one. My threads asks a
    /// non-member to sign in first.
    /// </summary>
    private void DrawTools()
    {
        // Clearing first keeps repeated redraws from stacking duplicate buttons.
        _threadsTools.Children.Clear();
        // Communities leads because it opens the site set.
        _threadsTools.Children.Add(ThreadsKit.Quiet(ThreadsWords.Communities, ThreadsKit.Icon.Grid,
            () => _host.Open(ThreadsRoute.AllCommunities), null));
        _threadsTools.Children.Add(ThreadsKit.Quiet(ThreadsWords.MyThreads, ThreadsKit.Icon.Document,
            () => { if (_hub.IsMember) _host.Open(ThreadsRoute.MyThreads); else _host.SignIn(); }, null));
        _threadsTools.Children.Add(ThreadsKit.Primary(ThreadsWords.NewThread, ThreadsKit.Icon.Pencil,
            _home.NewThread, $"{ThreadsWords.NewThread} (Ctrl+N)"));
    }
}
