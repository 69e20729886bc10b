/*
 * Base for lesson pages: each subclass supplies Draw, and this class calls it on load, once after
 * a batch of model changes, and when the width crosses into another LearnKit room. It listens to
 * the model only while loaded. It also builds the shared reading column, a vertical-only scroller,
 * and the placeholder or gone notice with its back button.
 */
using CalneTo.App.Shop;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Learn;
using Microsoft.UI.Dispatching;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;

namespace CalneTo.App.Learn;

/// <summary>Every window the Learn family can open, as one.</summary>
public sealed record LearnDoors(
    Func<int?> Day,
    Func<string, bool> CanOpen,
    Action<string> Act,
    Action<string> Read,
    Action Leave);

// The shared body of a lesson page: it redraws when the model changes or when its width
// crosses into another room, and it can show the notice for an article that is gone.
internal abstract class LearnPage : UserControl
{
    protected readonly LearnModel Model;
    protected readonly LearnDoors Doors;

    protected LearnPage(LearnModel model, LearnDoors doors)
    {
        Model = model; Doors = doors;
        // Never a tab stop, so arrowing down a list can never land on the page behind it.
        IsTabStop = false;
        // Appeared runs before the first Draw, and unsubscribing on Unloaded keeps a detached page
        // from redrawing on model changes.
        Loaded += (_, _) => { Model.Changed += Changed; Appeared(); Draw(); };
        Unloaded += (_, _) => Model.Changed -= Changed;
        // Rebuild when the width moves into another room, and on the first real size.
        SizeChanged += (_, e) =>
        {
            // A previous width of zero marks the first real size, which draws even when its room
            // matches the room of width zero.
            if (LearnKit.WidthOf(e.NewSize.Width) != LearnKit.WidthOf(e.PreviousSize.Width) || e.PreviousSize.Width == 0) Draw();
        };
    }

    // The room the page's current width falls in, before it has been measured too.
    protected LearnKit.Room PageWidth =>
        LearnKit.WidthOf(ActualWidth > 0 ? ActualWidth : 880);

    public abstract void Draw();

    /// <summary>
    /// A missing day counts as day 0.
    /// </summary>
    protected EmberStage Stage => EmberStages.ForDay(Doors.Day() ?? 0);
    private bool _queued;

    // A burst of changes draws once.
    private void Changed()
    {
        if (_queued) return;
        // Changes that arrive before the queued draw runs are absorbed by this flag. It is cleared
        // before Draw, so a change raised during that draw queues another.
        _queued = true;
        // A page unloaded before the callback runs is not drawn.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () => { _queued = false; if (IsLoaded) Draw(); });
    }

    // Called once each time the page is loaded, before its first draw.
    protected virtual void Appeared() { }

    // A reading column of the given width and side padding.
    protected static FrameworkElement Column(UIElement content, double max = LearnKit.Readable, double margin = LearnKit.Gutter) =>
        new ReadingColumn(max, new Thickness(margin, 0, margin, 0)) { Children = { content } };

    /// <summary>
    /// Horizontal scrolling is off, so the content gets the viewport width and wraps instead of
    /// scrolling sideways.
    /// </summary>
    protected static ScrollViewer Scroll(UIElement content) => new()
    { Content = content, HorizontalScrollMode = ScrollMode.Disabled,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    // While the article is still coming, a loading placeholder; once it is gone, a notice
    // with a way back.
    protected FrameworkElement Away(bool gone, string title, Action back)
    {
        if (!gone) return Column(LearnKit.Ghost(LearnWords.LoadingLesson), max: LearnKit.Readable)
            .Also(c => c.VerticalAlignment = VerticalAlignment.Center);
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = LearnKit.Readable,
        };
        stack.Children.Add(new EmberView(LearnKit.EmberEmpty, EmberMood.Explain, ember: Stage)
        { HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(LearnKit.Heading(title, "SXTitle").Also(t =>
        { t.TextAlignment = TextAlignment.Center; t.Margin = new(0, 18, 0, 0); }));
        stack.Children.Add(LearnKit.Styled(LearnWords.GoneLine, "SXBody", "SXText2Brush").Also(t =>
        { t.TextAlignment = TextAlignment.Center; t.Margin = new(0, 8, 0, 0); }));
        stack.Children.Add(LearnKit.Sx(LearnWords.BackToLearn, ShopKit.Look.Secondary, back)
            .Also(c => { c.HorizontalAlignment = HorizontalAlignment.Center; c.Margin = new(0, 20, 0, 0); }));
        // The side padding of 28 matches the default margin of Column.
        return new Border { Padding = new Thickness(LearnKit.Gutter, 0, LearnKit.Gutter, 0), Child = stack };
    }
}

internal static class LearnExtensions
{
    /// <summary>
    /// Runs the change on the value and returns that same value, so setup fits inside an
    /// expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> change) { change(value); return value; }
}
