/*
 * Hosts the craving room as an overlay: a dimming shade behind a centred card whose inner grid
 * holds one page and at most one floating card. The room's Changed event and a one-second timer
 * both call Refresh. Refresh reads the room's facts, picks one of five pages, and either rebuilds
 * the page or passes the new facts to the page's _tick callback. The page builders in the other
 * parts of this class set _tick. The floating cards are tracked in _more and _reach so that Escape
 * and rebuilds can remove them.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CalneTo.App.FirstRun;
using CalneTo.App.Pages;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Today;
using CalneTo.Core.Journey;
using CalneTo.Core.Sos;
using Windows.Foundation;
using Windows.System;

namespace CalneTo.App.Sos;

/// <summary>One room, five pages. <see cref="Redraw"/> builds the current page again.</summary>
internal sealed partial class SosSheet : Grid
{
    /// <summary>
    /// None is never picked by RefreshNow, so setting _kind to it forces the next refresh to
    /// rebuild.
    /// </summary>
    private enum Kind { None, Start, Calm, Reasons, Pick, Done }

    private readonly SosRoom _room;
    private readonly Border _card;
    private readonly Grid _inside = new();
    private readonly DispatcherQueueTimerHolder _clock;
    private Kind _kind;
    /// <summary>
    /// Calm and the reasons pages update their live parts through this. Start and Done set it to
    /// null, so refreshing them without a change of page does nothing.
    /// </summary>
    private Action<SosRoomFacts>? _tick;
    private FrameworkElement? _more;
    /// <summary>
    /// _editing keeps the reasons place on the picker even when reasons exist. _refreshing drops
    /// any Refresh that starts while another is running.
    /// </summary>
    private bool _editing, _refreshing;
    private FrameworkElement? _reach;
    private bool _reaching;

    public SosSheet(SosRoom room)
    {
        _room = room;

        var shade = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(115, 0, 0, 0)) };
        Children.Add(shade);

        _card = new Border
        {
            Width = 520,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = _inside,
            TabFocusNavigation = KeyboardNavigationMode.Cycle,
        };
        Children.Add(_card);

        SizeChanged += (_, e) => Fit(e.NewSize.Height);

        AutomationProperties.SetName(this, SosWords.Title);
        _room.Changed += Refresh;
        _clock = new DispatcherQueueTimerHolder(DispatcherQueue, TimeSpan.FromSeconds(1), Refresh);
        Unloaded += (_, _) => { _room.Changed -= Refresh; _clock.Stop(); };
        KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Escape) return;
            // Marked handled even when nothing is open, so Escape never bubbles past the sheet.
            e.Handled = true;
            // Escape walks back one step.
            if (_reach is not null) HideReach();
            else if (_room.ShowMore) _room.AskMore(false);
        };
        Refresh();
    }

    /// <summary>Builds the page again.</summary>
    public void Redraw()
    {
        // Rebuilds even when the page kind is unchanged, and drops the add-minutes card;
        // RefreshNow adds it back if the room still asks for it.
        _kind = Kind.None;
        if (_more is not null) { _inside.Children.Remove(_more); _more = null; }
        Refresh();
    }

    private void Fit(double height)
    {
        // Keeps 40 pixels clear and holds the card between 320 and 700 high, with the breathing
        // page at least 540. A 500-high sheet gives 460, raised to 540 for Calm. A 900-high sheet
        // gives 700 for every page.
        var wanted = Math.Max(height - 40, 320);
        _card.Height = Math.Min(700, _kind == Kind.Calm ? Math.Max(wanted, 540) : wanted);
    }

    private void Refresh()
    {
        // A closed room draws nothing. If anything reached during a refresh calls Refresh again,
        // the inner call returns at once instead of rebuilding the page mid-build.
        if (!_room.IsOpen || _refreshing) return;
        _refreshing = true;
        try { RefreshNow(); }
        finally { _refreshing = false; }
    }

    private void RefreshNow()
    {
        var now = DateTimeOffset.Now;
        var facts = _room.Facts(now);
        // Once the facts report release, the room is settled and FreedAt keeps only the first
        // release time. The facts are then read again so the page sees the settled state.
        if (facts is not null && facts.Released)
        {
            _room.Settle(now);
            _room.FreedAt ??= now;
            facts = _room.Facts(now);
        }

        // The Reasons place is checked before release, so someone reading reasons when time runs
        // out stays there. With no reasons yet, or while editing, it shows the picker.
        var kind = facts is null ? Kind.Start
            : _room.Place == SosPlace.Reasons ? (facts.Reasons.Count == 0 || _editing ? Kind.Pick : Kind.Reasons)
            : facts.Released ? Kind.Done
            : Kind.Calm;
        // Editing is one visit: leaving the reasons pages ends it.
        if (kind is not (Kind.Reasons or Kind.Pick)) _editing = false;

        // Only a new page kind rebuilds. Otherwise the page's _tick gets the fresh facts, so
        // focus, animation and unsaved picks on the page survive each refresh.
        if (kind != _kind)
        {
            _kind = kind;
            Build(kind, facts);
            Fit(ActualHeight);
        }
        else if (facts is not null)
        {
            _tick?.Invoke(facts);
        }

        ShowMore(_room.ShowMore && kind == Kind.Done);
    }

    private void Build(Kind kind, SosRoomFacts? facts)
    {
        bool dark = kind == Kind.Start;
        var page = Under<FrameworkElement>(dark, () =>
        {
            _card.Background = SosKit.B("SXPageBrush");
            _card.BorderBrush = SosKit.B("SXLineBrush");
            return kind switch
            {
                Kind.Start => StartPage(),
                Kind.Calm => CalmPage(facts!),
                Kind.Reasons => ReasonsPage(facts!),
                Kind.Pick => PickPage(facts!),
                _ => DonePage(facts!),
            };
        });
        _card.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Default;
        _inside.Children.Clear();
        _more = null;
        _reach = null;
        _inside.Children.Add(page);
        FadeIn(page, 250);
        // Queued at low priority so the new page is in the tree before its first focusable control
        // is looked up; focus then starts inside the room.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            (FocusManager.FindFirstFocusableElement(page) as Control)?.Focus(FocusState.Pointer));
    }

    private static T Under<T>(bool dark, Func<T> build)
    {
        // Theme.Current is switched only for the build and restored in finally, even if the build
        // throws.
        var before = Theme.Current;
        if (dark) Theme.Current = ElementTheme.Dark;
        try { return build(); }
        finally { Theme.Current = before; }
    }

    // The page fading in.
    private static void FadeIn(UIElement element, double ms)
    {
        if (Frames.ReduceMotion) return;

        var fade = new DoubleAnimationUsingKeyFrames();
        fade.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 0 });
        fade.KeyFrames.Add(new EasingDoubleKeyFrame
        {
            KeyTime = TimeSpan.FromMilliseconds(ms),
            Value = 1,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        });
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "(UIElement.Opacity)");
        var storyboard = new Storyboard();
        storyboard.Children.Add(fade);
        storyboard.Begin();
    }

    // Every page is two bands, and the second one keeps its shape.
    private static ScrollViewer Floor(UIElement top, UIElement? bottom, Thickness padding, double gap)
    {
        var stack = new Grid { Padding = padding };
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row takes the spare height and pushes the bottom band to the foot. Its
        // MinHeight keeps at least gap between the bands when space is short.
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = gap });
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.Children.Add(top);
        if (bottom is FrameworkElement b) { Grid.SetRow(b, 2); stack.Children.Add(b); }
        var scroller = new ScrollViewer
        {
            Content = stack,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        };
        // Holding the grid at the viewport's height is what lets the star row stretch; taller
        // content scrolls instead.
        scroller.SizeChanged += (_, e) => stack.MinHeight = e.NewSize.Height;
        return scroller;
    }

    private static string ClockTime(DateTimeOffset at) => at.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
}
