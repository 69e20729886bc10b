/*
 * Supplies the community page and a small UI timer. Page makes one shared CommunityLink on its
 * first call. It then builds either a plain room page or, when a threads host exists, a room page
 * wrapped in a side layout. The built element is kept together with the theme it was made under
 * and handed back while that theme holds and the element is detached. DispatcherTimerLike makes
 * one dispatcher timer on demand and reuses it for both repeating and one-shot runs.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Community.Threads;
using CalneTo.App.Services;
using CalneTo.App.Shell;

namespace CalneTo.App.Community;

/// <summary>
/// A DispatcherTimer-shaped shim over DispatcherQueueTimer.
/// </summary>
internal sealed class DispatcherTimerLike
{
    private readonly FrameworkElement _owner;
    private readonly TimeSpan _every;
    private readonly Action _tick;
    private DispatcherQueueTimer? _timer;

    public DispatcherTimerLike(FrameworkElement owner, TimeSpan every, Action tick)
    {
        _owner = owner;
        _every = every;
        _tick = tick;
    }

    /// <summary>
    /// The timer is made on first use, so the tick handler is attached only once; the interval is
    /// set again on every call.
    /// </summary>
    private DispatcherQueueTimer Timer()
    {
        if (_timer is null)
        {
            _timer = _owner.DispatcherQueue.CreateTimer();
            _timer.Tick += (_, _) => _tick();
        }

        _timer.Interval = _every;

        return _timer;
    }

    public void Start()
    {
        DispatcherQueueTimer t = Timer();
        t.IsRepeating = true;
        t.Start();
    }

    public void Once()
    {
        DispatcherQueueTimer t = Timer();
        // Start and Once share one timer, so Once after Start turns off the repeating.
        t.IsRepeating = false;
        t.Start();
    }

    /// <summary>
    /// Before any Start or Once there is no timer, and Stop does nothing.
    /// </summary>
    public void Stop() => _timer?.Stop();
}

public static class CommunityPlace
{
    private static CommunityLink? _link;
    private static (FrameworkElement Element, ElementTheme Scheme)? _kept;
    public static Action<string, string>? OpenPerson { get; set; }
    public static Action? OpenTopStreaks { get; set; }

    public static FrameworkElement Page(
        Account account,
        DispatcherQueue ui,
        Action signIn)
    {
        // An element that still has a parent cannot be placed in a second one, so a new page is
        // built in that case.
        if (_kept is { } kept
            && kept.Scheme == Theme.Current
            && kept.Element.Parent is null)
        {
            CommunityTrace.Mark("page kept");
            return kept.Element;
        }

        // The link is made only once, so later calls reuse it and ignore their account and ui
        // arguments.
        if (_link is null)
        {
            CommunityTrace.Time("link made", () => _link = Make(account, ui));
        }

        FrameworkElement made = Make(_link!, signIn);
        _kept = (made, Theme.Current);

        return made;
    }

    private static FrameworkElement Make(CommunityLink link, Action signIn)
    {
        ThreadsHost? threads = ThreadsHost.Current;

        if (threads is null)
        {
            return new CommunityPage(link, signIn, null);
        }

        // The same Border goes to both the room page and the side layout.
        Border sideSwitch = new() { VerticalAlignment = VerticalAlignment.Center };
        CommunityPage? room = null;
        CommunityTrace.Time("room page made", () =>
            room = new CommunityPage(link, signIn, sideSwitch));
        CommunitySides? sides = null;
        CommunityTrace.Time("sides made",
            () => sides = new CommunitySides(room, link, sideSwitch, threads.Hub, threads));

        return sides!;
    }

    private static CommunityLink Make(CalneTo.App.Services.Account account, DispatcherQueue ui) =>
        CommunityLink.Live(account, ui);
}
