/*
 * Keeps a callback ticking on the UI thread, and defines TodayDoors, a record whose members all
 * default to null so a host supplies only the callbacks and sources it has. The timer starts
 * during construction and keeps ticking until Stop is called.
 */
using System;

namespace CalneTo.App.Pages;

/// <summary>Runs a callback on the UI dispatcher at a fixed interval until stopped.</summary>
internal sealed class DispatcherQueueTimerHolder
{
    /// <summary>
    /// Held so Stop reaches the same timer the constructor started.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;

    /// <summary>
    /// Ticking begins before the constructor returns, and the first tick arrives one interval
    /// later.
    /// </summary>
    public DispatcherQueueTimerHolder(Microsoft.UI.Dispatching.DispatcherQueue ui, TimeSpan every, Action tick)
    {
        _timer = ui.CreateTimer();
        _timer.Interval = every;
        // Drops sender and args so the callback takes no parameters; it runs on the dispatcher
        // thread of ui.
        _timer.Tick += (_, _) => tick();
        _timer.Start();
    }

    /// <summary>
    /// Halts ticks only; the handler stays attached to the timer.
    /// </summary>
    public void Stop() => _timer.Stop();
}

// TodayDoors is the set of navigation callbacks the Today page's cards invoke, plus the shared
// objects those cards read from. The host supplies the implementations.
public sealed record TodayDoors(
    /// <summary>Open the Lock window.</summary>
    Action? OpenLock = null,
    /// <summary>Open the Sites window.</summary>
    Action? OpenSites = null,
    /// <summary>Open the Adult sites window.</summary>
    Action? OpenAdult = null,
    /// <summary>Open the SafeSearch window.</summary>
    Action? OpenSafeSearch = null,
    /// <summary>Open the Browsers window.</summary>
    Action? OpenBrowsers = null,
    /// <summary>Open the Sleep window.</summary>
    Action? OpenSleep = null,
    /// <summary>Open the Apps window.</summary>
    Action? OpenApps = null,
    /// <summary>Open the Learn window.</summary>
    Action? OpenLearn = null,
    /// <summary>Open the SOS window.</summary>
    Action? OpenSos = null,
    /// <summary>Open the Inbox window.</summary>
    Action? OpenInbox = null,
    /// <summary>Open the Shop window.</summary>
    Action? OpenShop = null,
    /// <summary>The Kip store.</summary>
    CalneTo.Core.Kip.KipStore? Kip = null,
    /// <summary>The Kip transport.</summary>
    CalneTo.Core.Kip.KipTransport? Inbox = null,
    /// <summary>Streak-news composition.</summary>
    Func<CalneTo.Core.Streak.StreakNews>? News = null,
    /// <summary>Marks the streak news as seen.</summary>
    Action? NewsSeen = null);
