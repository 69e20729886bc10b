/*
 * Shows a signed-in person's slips as a month calendar beside or above a timeline. Every change
 * rebuilds the whole page from scratch through Draw: a store change, the window crossing the
 * narrow width, a month turn or a new selection. Body chooses guest, loading, empty, failed or
 * timeline content from the store's state. Fields such as the displayed month, the picked slip, a
 * pending reveal and the compact flag carry state from one rebuild to the next. Log, edit, delete
 * and reset sheets sit above the covered layer in the root grid, one at a time. Saving a slip
 * inside the running streak offers a reset after a short pause.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Languages;
using CalneTo.Core.Slips;
using System.Globalization;
using Windows.ApplicationModel.DataTransfer;
using U = Microsoft.UI.Xaml.Controls;
using W = Microsoft.UI.Xaml;

namespace CalneTo.App.Slips;

/// <summary>Slip Tracker — a private record of slips (§9.6 of SPEC.md).
/// Desktop shape of the mobile design: a month calendar plus the timeline side by side on a wide
/// window, stacked beneath it on a narrow one, the log form a full-page sheet either way.</summary>
public sealed class SlipTrackerPage : U.UserControl
{
    /// <summary>
    /// Fixed width of the calendar column in the wide layout, shared by the real layout and its
    /// skeleton so the two line up.
    /// </summary>
    private const double CalendarColumn = 344;

    private readonly SlipsStore _store;
    private readonly Func<DateTimeOffset?> _streakStart;
    private readonly Func<bool> _onReset;
    private readonly Action _onSignIn;
    private readonly TimeZoneInfo _zone = TimeZoneInfo.Local;
    private readonly Grid _root = new();
    /// <summary>
    /// Holds everything Draw builds; sheets and toasts go into _root beside it, so a redraw never
    /// removes an open sheet.
    /// </summary>
    private readonly CoverableLayer _layer = new();
    /// <summary>
    /// Maps slip id to its timeline entry. It is rebuilt on every Draw and read by Reveal to find
    /// where to scroll.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _entries = [];

    /// <summary>
    /// Always the first day of the month the calendar shows, in local time.
    /// </summary>
    private DateTime _month;
    /// <summary>
    /// Id of the selected slip, highlighted in the timeline and, when it falls in the shown month,
    /// on the calendar.
    /// </summary>
    private string? _picked;
    /// <summary>
    /// Id the next Draw should scroll into view; Reveal clears it once it runs.
    /// </summary>
    private string? _reveal;
    /// <summary>
    /// The one open sheet, or null; Show and Close keep it in step with the layer's covered state.
    /// </summary>
    private FrameworkElement? _sheet;
    private Border? _toast;
    private bool _compact;
    private ScrollViewer? _timelineScroll;
    /// <summary>
    /// The body kind drawn last time, compared with the new one to decide which fade to play.
    /// </summary>
    private SlipBody? _shown;
    private FrameworkElement? _timelineContent;

    public SlipTrackerPage(SlipsStore store, Func<DateTimeOffset?> streakStart, Func<bool> onReset, Action onSignIn)
    {
        _store = store;
        _streakStart = streakStart;
        _onReset = onReset;
        _onSignIn = onSignIn;

        // The displayed month starts at the current local month.
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, _zone);
        _month = new DateTime(now.Year, now.Month, 1);

        _root.Children.Add(_layer);
        Content = _root;
        Background = SlipKit.B("SXPageBrush");

        // Unsubscribe the moment the page leaves; on loading, drop any earlier handler first so a
        // page loaded again never stacks a duplicate one.
        Unloaded += (_, _) => _store.Changed -= Draw;
        Loaded += (_, _) => { _store.Changed -= Draw; _store.Changed += Draw; Draw(); };
        // §9.6.8: the side-by-side layout stacks instead when the window is narrow.
        SizeChanged += (_, e) => { var c = e.NewSize.Width < 700; if (c == _compact) return; _compact = c; Draw(); };
        // Draws once right away so the page has content before Loaded fires, then starts the first
        // load without awaiting it.
        Draw();
        _ = _store.LoadAsync();
    }

    /// <summary>Guests are sent to sign in; with a sheet already open, nothing happens.</summary>
    public void AskLog()
    {
        // With a guest no sheet can open, so the request turns into a sign-in instead.
        if (_store.State == SlipsStore.Phase.Guest) _onSignIn();
        else if (_sheet == null) OpenLog();
    }

    /// <summary>
    /// Fire-and-forget. The page redraws through the store's Changed event, not through this call.
    /// </summary>
    public void Refresh() => _ = _store.LoadAsync();

    // -- drawing ------------------------------------------------------------------------------

    private void Draw()
    {
        // The old timeline offset is read before the rebuild, because clearing the layer throws
        // away the old ScrollViewer.
        var kept = _timelineScroll?.VerticalOffset ?? 0;
        _layer.Children.Clear();
        _entries.Clear();
        // Reset here so that only the layout built below can set them again; guest and loading
        // bodies leave them null.
        _timelineScroll = null;
        _timelineContent = null;
        var page = new U.Grid { Padding = new Thickness(32, 4, 32, 0), MaxWidth = 1184 };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Guests get no log button in the header.
        var action = _store.State == SlipsStore.Phase.Guest
            ? null : SlipKit.Sx(SlipWords.Log, ShopKit.Look.Primary, OpenLog, "\uE710", $"{SlipWords.Log} (Ctrl+N)");
        var header = Kit.Header(SlipWords.Title, trailing: action);
        header.Margin = new Thickness(0, 0, 0, 16);
        page.Children.Add(header);

        var body = Body();
        U.Grid.SetRow(body, 1);
        page.Children.Add(body);
        _layer.Children.Add(page);
        // A pending reveal wins over restoring the previous scroll position.
        if (_reveal != null)
        {
            var id = _reveal;
            // Queued so the new entries have been laid out before Reveal measures them.
            DispatcherQueue.TryEnqueue(() => Reveal(id));
        }
        else if (kept > 0 && _timelineScroll is { } scroll)
            DispatcherQueue.TryEnqueue(() => scroll.ChangeView(null, kept, null, disableAnimation: true));
    }

    private FrameworkElement Body()
    {
        // The kind of body to draw is decided from the store's phase and slip count.
        var big = SlipTrackerLogic.Body(_store.State, _store.Slips.Count);
        // True only when a loading skeleton gives way to real content; the whole new body then
        // fades in.
        var coming = _shown == SlipBody.Skeleton && big != SlipBody.Skeleton;
        // True when an empty or failed body turns into a timeline; only the timeline content
        // fades, leaving the calendar still.
        var resolved = _shown is SlipBody.Empty or SlipBody.FailedEmpty && big == SlipBody.List;
        // Updated before building, so the next Draw compares against this one.
        _shown = big;
        FrameworkElement result = big switch
        {
            SlipBody.Guest => Guest(),
            SlipBody.Skeleton => Skeleton(_compact),
            SlipBody.Empty or SlipBody.FailedEmpty => NoEntries(),
            _ => WithEntries(),
        };

        // _timelineContent is set by SideBySide or Stacked while the switch above runs, so it
        // already points at the new content here.
        if (coming) SkeletonMotion.FadeIn(result, 180);
        else if (resolved && _timelineContent is { } content) SkeletonMotion.FadeIn(content, 220);
        return result;

        FrameworkElement Guest()
        {
            var card = GuestCard();
            card.MaxWidth = 520;
            card.Margin = new Thickness(0, 24, 0, 0);
            card.VerticalAlignment = VerticalAlignment.Top;
            return card;
        }

        FrameworkElement NoEntries()
        {
            // With no entries, the empty or failure card sits where the timeline would, next to a
            // real calendar.
            FrameworkElement card = big == SlipBody.Empty ? EmptyCard() : FailedCard(false);
            return _compact ? Stacked(card) : SideBySide(card);
        }

        FrameworkElement WithEntries()
        {
            var side = Timeline();
            var layout = _compact ? Stacked(side) : SideBySide(side);
            // Only the failed phase adds a frame; otherwise the plain layout is returned.
            if (_store.State != SlipsStore.Phase.Failed) return layout;
            // A failed refresh keeps the entries it had, with the failure card above them.
            var framed = new U.Grid { RowSpacing = 16 };
            framed.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            framed.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // HadCopy picks the failure wording and makes retry a secondary button when entries
            // are still shown.
            framed.Children.Add(FailedCard(_store.HadCopy));
            U.Grid.SetRow(layout, 1);
            framed.Children.Add(layout);
            return framed;
        }
    }

    /// <summary>A skeleton of the page's two columns, wide or stacked to match; replaced once the
    /// body resolves, never on a refresh.</summary>
    private static FrameworkElement Skeleton(bool compact)
    {
        var calendar = Column(SlipWords.Calendar, CalendarSkeleton());
        var entries = new StackPanel();
        for (var i = 0; i < 3; i++)
        {
            // Rails join across the three placeholders: the first has no line above and the last
            // none below, like the real timeline ends.
            entries.Children.Add(EntrySkeleton(above: i > 0, below: i < 2, i));
            // The gap between placeholders has an empty label, so it shows only its shape.
            if (i < 2) entries.Children.Add(SlipKit.Gap(""));
        }
        var timeline = Column(SlipWords.Timeline, entries);
        FrameworkElement placeholder;
        if (compact)
        {
            var stacked = new StackPanel { Spacing = 12, Children = { calendar } };
            // Same top margin as the real stacked timeline, so nothing jumps when the body
            // resolves.
            timeline.Margin = new Thickness(0, 8, 0, 0);
            stacked.Children.Add(timeline);
            placeholder = stacked;
        }
        else
        {
            var side = new U.Grid { ColumnSpacing = 28 };
            side.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CalendarColumn) });
            side.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            side.Children.Add(calendar);
            U.Grid.SetColumn(timeline, 1);
            side.Children.Add(timeline);
            placeholder = side;
        }
        // The calendar's real cells carry its day names and numbers; these boxes say nothing of
        // their own, so AT hears one loading message instead of a run of unnamed rectangles.
        AutomationProperties.SetAccessibilityView(placeholder, AccessibilityView.Raw);
        // The name goes on this outer grid, not on the raw placeholder, so the loading message is
        // still exposed.
        U.Grid area = new() { VerticalAlignment = VerticalAlignment.Top };
        AutomationProperties.SetName(area, Lang.T("Loading your entries"));
        area.Children.Add(SkeletonMotion.Pulse(placeholder));
        return area;
    }

    /// <summary>
    /// A negative radius means a pill. Block(140, 20) gets radius 10, half its height.
    /// </summary>
    private static Border Block(double width, double height, double radius = -1) => new()
    {
        Width = width,
        Height = height,
        CornerRadius = new CornerRadius(radius < 0 ? height / 2 : radius),
        Background = SlipKit.B("SXSunkBrush"),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>The calendar's shape: a header row, its weekday names, the day cells and the
    /// legend.</summary>
    private static FrameworkElement CalendarSkeleton()
    {
        var panel = new StackPanel { Spacing = 12 };
        var head = new U.Grid { Height = 40 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Block(140, 20));
        var nav = new StackPanel { Orientation = U.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 4, 0) };
        nav.Children.Add(Block(28, 28));
        nav.Children.Add(Block(28, 28));
        U.Grid.SetColumn(nav, 1);
        head.Children.Add(nav);
        panel.Children.Add(head);

        var grid = new U.Grid { ColumnSpacing = 2, RowSpacing = 6 };
        // Seven equal columns, one per weekday, matching the real calendar grid.
        for (var c = 0; c < 7; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var r = 0; r < 6; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = r == 0 ? GridLength.Auto : new GridLength(40) });
        for (var c = 0; c < 7; c++)
        {
            var name = Block(10, 10);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.Margin = new Thickness(0, 3, 0, 3);
            U.Grid.SetColumn(name, c);
            grid.Children.Add(name);
        }
        // Always five weeks of 35 circles, whatever the month's real length.
        for (var r = 1; r < 6; r++)
            for (var c = 0; c < 7; c++)
            {
                var ring = new Ellipse { Width = 30, Height = 30, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Fill = SlipKit.B("SXSunkBrush") };
                U.Grid.SetRow(ring, r);
                U.Grid.SetColumn(ring, c);
                grid.Children.Add(ring);
            }
        panel.Children.Add(grid);

        var legend = new StackPanel { Orientation = U.Orientation.Horizontal, Spacing = 16, Height = 18 };
        legend.Children.Add(Block(52, 12));
        legend.Children.Add(Block(64, 12));
        panel.Children.Add(legend);
        return new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(24), Background = SlipKit.B("SXSurfaceBrush"), Child = panel };
    }

    private static FrameworkElement EntrySkeleton(bool above, bool below, int i)
    {
        var row = new U.Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(SlipKit.Rail(above, below, SlipKit.B("SXSunkBrush"), hollow: true));
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(Block(132, 18));
        stack.Children.Add(Block(64, 11));
        var notes = Block(58, 9); notes.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(notes);
        // The middle entry's last bar is shorter, so the three placeholders do not look identical.
        stack.Children.Add(Block(i == 1 ? 180 : 240, 13));
        var card = new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(0, 6, 0, 6),
            Background = SlipKit.B("SXSurfaceBrush"),
            BorderBrush = SlipKit.B("SXLineSoftBrush"),
            BorderThickness = new Thickness(1),
            Child = stack
        };
        U.Grid.SetColumn(card, 1);
        row.Children.Add(card);
        return row;
    }

    private U.Grid SideBySide(FrameworkElement side)
    {
        var grid = new U.Grid { ColumnSpacing = 28 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CalendarColumn) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The calendar gets its own scroller with a hidden bar, so a short window can still reach
        // its legend.
        var column = Column(SlipWords.Calendar, Calendar(true));
        column.Margin = new Thickness(0, 0, 0, 16);
        grid.Children.Add(new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden });

        var timelineColumn = new U.Grid { RowSpacing = 10 };
        timelineColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        timelineColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        timelineColumn.Children.Add(SlipKit.SectionLabel(SlipWords.Timeline));
        // The right margin keeps content clear of the scrollbar; top alignment keeps a short
        // timeline from stretching.
        side.Margin = new Thickness(0, 0, 4, 24);
        side.VerticalAlignment = VerticalAlignment.Top;
        _timelineContent = side;
        // Its own scroll, so a longer history scrolls here and the calendar column stays put (§9.6.8).
        _timelineScroll = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        U.Grid.SetRow(_timelineScroll, 1);
        timelineColumn.Children.Add(_timelineScroll);
        U.Grid.SetColumn(timelineColumn, 1);
        grid.Children.Add(timelineColumn);
        return grid;
    }

    private FrameworkElement Stacked(FrameworkElement side)
    {
        var stack = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 24) };
        stack.Children.Add(Column(SlipWords.Calendar, Calendar(true)));
        _timelineContent = side;
        var timeline = Column(SlipWords.Timeline, side);
        timeline.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(timeline);
        // In the narrow layout this one scroller moves calendar and timeline together. Scroll
        // restore and Reveal then work on the whole stack.
        _timelineScroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return _timelineScroll;
    }

    private static StackPanel Column(string label, UIElement content) => new()
    {
        Spacing = 10,
        Children = { SlipKit.SectionLabel(label), content }
    };

    /// <summary>The card a guest sees instead of the tracker, offering to sign in.</summary>
    private Border GuestCard()
        => SlipKit.CenteredCard(SlipWords.GuestTitle, SlipWords.GuestLine, SlipWords.SignIn, _onSignIn);

    private FrameworkElement EmptyCard()
    {
        var row = new U.Grid { ColumnSpacing = 14, VerticalAlignment = VerticalAlignment.Top };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A lone filled rail dot with no lines, so the empty card still looks like the start of a
        // timeline.
        row.Children.Add(SlipKit.Rail(false, false, SlipKit.SlipSeed, hollow: false));

        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 400 };
        var mark = Kit.Badge("\uE9D2", "SXBrandTintBrush", "SXBrandInkBrush", 56);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.Margin = new Thickness(0, 0, 0, 4);
        // The badge is decoration; the title and line below carry the meaning.
        AutomationProperties.SetAccessibilityView(mark, AccessibilityView.Raw);
        stack.Children.Add(mark);
        var title = Kit.Text(SlipWords.EmptyTitle, "SXTitle", "SXTextBrush");
        title.TextAlignment = TextAlignment.Center;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        stack.Children.Add(title);
        var line = Kit.Text(SlipWords.EmptyLine, "SXBody", "SXText2Brush");
        line.TextAlignment = TextAlignment.Center;
        line.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(line);
        var log = ShopKit.Sx(SlipWords.Log, ShopKit.Look.Primary, OpenLog, false, true, "\uE710", false);
        log.HorizontalAlignment = HorizontalAlignment.Center;
        log.MinWidth = 200;
        log.Margin = new Thickness(0, 8, 0, 0);
        ToolTipService.SetToolTip(log, $"{SlipWords.Log} (Ctrl+N)");
        stack.Children.Add(log);

        var card = new Border
        {
            Padding = new Thickness(28, 32, 28, 30),
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(0, 6, 0, 6),
            Background = SlipKit.B("SXSurfaceBrush"),
            BorderBrush = SlipKit.B("SXLineSoftBrush"),
            BorderThickness = new Thickness(1),
            Child = stack
        };
        U.Grid.SetColumn(card, 1);
        row.Children.Add(card);
        return row;
    }

    private Border FailedCard(bool hadCopy)
    {
        var stack = new StackPanel { Spacing = 8 };
        var head = new StackPanel { Orientation = U.Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(ShopKit.Glyph("\uE7BA", 16, SlipKit.B("SXSunInkBrush"), true));
        head.Children.Add(Kit.Text(SlipWords.FailedTitle, "SXSubtitle", "SXSunInkBrush"));
        stack.Children.Add(head);
        stack.Children.Add(Kit.Text(hadCopy ? SlipWords.FailedCached : SlipWords.FailedEmpty, "SXBody", "SXText2Brush"));
        // Retry calls Refresh, which starts a new load; the card is rebuilt when the store reports
        // its change.
        var retry = SlipKit.Sx(SlipWords.Retry, hadCopy ? ShopKit.Look.Secondary : ShopKit.Look.Primary, Refresh, "\uE72C");
        retry.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(retry);
        return Kit.Card(stack, "SXBrandWashBrush", null);
    }

    // -- calendar -----------------------------------------------------------------------------

    /// <summary>The month grid's calendar pattern (§9.6.7): weeks start at the calendar's first day,
    /// every day takes a fixed cell, the month flips between the two bounds.</summary>
    private FrameworkElement Calendar(bool wide)
    {
        // The store, the month and the local zone feed every marking and bound used below.
        var slips = _store.Slips;
        var now = DateTimeOffset.UtcNow;
        var marked = SlipTrackerLogic.Marked(slips, _month, _zone);
        var window = SlipTrackerLogic.Window(slips, _month, now, _zone);
        var (earlier, later) = SlipTrackerLogic.Paging(slips, _month, now, _zone);
        var today = TimeZoneInfo.ConvertTime(now, _zone).DateTime;
        // -1 never matches a day number, so no cell is marked as today when another month is
        // shown.
        var todayDay = today.Year == _month.Year && today.Month == _month.Month ? today.Day : -1;
        // 0 means no cell is chosen; it stays 0 unless the picked slip falls in the displayed
        // month.
        var chosen = 0;
        if (wide)
        {
            var slip = slips.FirstOrDefault(s => s.Id == _picked);
            if (slip != null)
            {
                var date = Local(slip);
                if (date.Year == _month.Year && date.Month == _month.Month) chosen = date.Day;
            }
        }

        var culture = CultureInfo.CurrentCulture;
        // DayOfWeek counts from Sunday as 0, as ShortestDayNames is ordered, so both can be
        // shifted by first.
        var first = (int)culture.DateTimeFormat.FirstDayOfWeek;
        var names = culture.DateTimeFormat.ShortestDayNames;
        // Empty cells before day 1. A month starting Wednesday (3) with Monday (1) first gives (3
        // - 1 + 7) % 7 = 2, so day 1 sits in the third column.
        var offset = ((int)_month.DayOfWeek - first + 7) % 7;
        var days = DateTime.DaysInMonth(_month.Year, _month.Month);

        var stack = new StackPanel { Spacing = 12 };
        var head = new U.Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = Kit.Fredoka(_month.ToString("MMMM yyyy", culture), 20, "SXTextBrush");
        title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        head.Children.Add(title);
        // Each arrow is enabled only when Paging reports earlier or later months to move to.
        var back = SlipKit.IconKey("\uE76B", SlipWords.PreviousMonth, () => Turn(-1), 36, enabled: earlier);
        U.Grid.SetColumn(back, 1);
        head.Children.Add(back);
        var forward = SlipKit.IconKey("\uE76C", SlipWords.NextMonth, () => Turn(1), 36, enabled: later);
        U.Grid.SetColumn(forward, 2);
        head.Children.Add(forward);
        stack.Children.Add(head);

        var grid = new U.Grid { ColumnSpacing = 2, RowSpacing = 6 };
        for (var c = 0; c < 7; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // One row of weekday names plus the weeks. With offset 2 and 31 days, (2 + 31 + 6) / 7 = 5
        // weeks, so 6 rows; with offset 6 it is 43 / 7 = 6 weeks.
        var rows = 1 + (offset + days + 6) / 7;
        for (var r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < 7; c++)
        {
            // Rotating by first lines the names up with the columns; with Monday first, column 0
            // reads index 1.
            var name = Kit.Text(names[(first + c) % 7], "SXCaption", "SXText2Brush");
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.TextWrapping = TextWrapping.Wrap;
            U.Grid.SetColumn(name, c);
            grid.Children.Add(name);
        }
        for (var day = 1; day <= days; day++)
        {
            // Position counted from the grid's first cell, so day 1 lands at offset; day 10 with
            // offset 2 is index 11, row 2, column 4.
            var index = offset + day - 1;
            var has = marked.Contains(day);
            // A day counts as outside when there is no window at all or the day falls before its
            // start or after its end.
            var outside = window is not { } w || day < w.Min || day > w.Max;
            var face = SlipKit.DayFace(day.ToString(culture), has, day == todayDay, outside, day == chosen);
            FrameworkElement cell = face;
            // Only days with a slip can be pressed; other cells are drawn but take no input.
            if (has && wide)
            {
                // Copied into a local so each handler keeps its own day, not the loop variable.
                var pick = day;
                var picked = SlipKit.Pressable(face, () => PickDay(pick), $"{day.ToString(culture)}, {SlipWords.Slip}");
                if (day == chosen) AutomationProperties.SetItemStatus(picked, Lang.T("Selected"));
                cell = picked;
            }
            U.Grid.SetRow(cell, 1 + index / 7);
            U.Grid.SetColumn(cell, index % 7);
            grid.Children.Add(cell);
        }
        stack.Children.Add(grid);

        var legend = new StackPanel { Orientation = U.Orientation.Horizontal, Spacing = 16 };
        legend.Children.Add(SlipKit.LegendItem(new Ellipse { Width = 12, Height = 12, Fill = SlipKit.SlipSeed }, SlipWords.Slip));
        legend.Children.Add(SlipKit.LegendItem(
            new Ellipse { Width = 12, Height = 12, Stroke = SlipKit.B("SXBrandBrush"), StrokeThickness = 2 }, SlipWords.Today));
        AutomationProperties.SetAccessibilityView(legend, AccessibilityView.Raw);
        stack.Children.Add(legend);
        return new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(24),
            Background = SlipKit.B("SXSurfaceBrush"),
            Child = stack
        };
    }

    private void Turn(int months)
    {
        // _picked survives the turn; the chosen cell shows again once its month comes back.
        _month = _month.AddMonths(months);
        Draw();
    }

    // -- timeline, selection, entry actions ---------------------------------------------------

    private DateTime Local(Slip s) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(s.AtMs), _zone).DateTime;

    /// <summary>A marked day picks that day's newest slip and moves the timeline to it; an empty
    /// day changes nothing.</summary>
    private void PickDay(int day)
    {
        // Takes the first slip in the store's order whose local date matches the displayed month
        // and the pressed day.
        var slip = _store.Slips.FirstOrDefault(s => { var d = Local(s); return d.Year == _month.Year && d.Month == _month.Month && d.Day == day; });
        if (slip == null) return;
        _picked = slip.Id;
        // Unlike Pick, this also sets _reveal, so the redraw scrolls the timeline to the entry.
        _reveal = slip.Id;
        Draw();
    }

    /// <summary>Picking a timeline entry selects its day and flips the calendar to that day's month.</summary>
    private void Pick(Slip slip)
    {
        _picked = slip.Id;
        var date = Local(slip);
        // Changing the month redraws the calendar around the picked entry; with no reveal, the
        // timeline keeps its scroll offset.
        _month = new DateTime(date.Year, date.Month, 1);
        Draw();
    }

    /// <summary>Scrolls the timeline so the given entry sits just below its top edge.</summary>
    private void Reveal(string id)
    {
        // Cleared first, so a later redraw does not scroll to the same entry again.
        _reveal = null;
        if (_timelineScroll == null || !_entries.TryGetValue(id, out var entry)) return;
        // Forces layout now, so the freshly built entry has a real position to measure.
        _timelineScroll.UpdateLayout();
        // The entry's place in the scroll content: the timeline's own panel, or the whole stack
        // when the layout collapsed.
        var point = entry.TransformToVisual((UIElement)_timelineScroll.Content).TransformPoint(new Windows.Foundation.Point(0, 0));
        // Leaves 6 pixels above the entry; Math.Max clamps the first entry's -6 to 0.
        _timelineScroll.ChangeView(null, Math.Max(0, point.Y - 6), null, disableAnimation: false);
    }

    private FrameworkElement Timeline()
    {
        var slips = _store.Slips;
        var stack = new StackPanel();
        var culture = CultureInfo.CurrentCulture;
        for (var i = 0; i < slips.Count; i++)
        {
            var slip = slips[i];
            var when = Local(slip);
            var entry = SlipKit.Entry(when.ToString("MMM d, yyyy", culture), when.ToString("t", culture), slip.Trigger,
                slip.Notes, above: i > 0, below: i < slips.Count - 1, _picked == slip.Id, () => Pick(slip), () => OpenEdit(slip), () => OpenDelete(slip));
            // Keyed by id for Reveal; if two slips share an id, the later entry wins.
            _entries[slip.Id] = entry;
            stack.Children.Add(entry);
            // A gap label goes only between neighbours, so n slips get n - 1 gaps.
            if (i < slips.Count - 1)
                stack.Children.Add(SlipKit.Gap(SlipWords.Gap(SlipTrackerLogic.GapDays(slip.AtMs, slips[i + 1].AtMs))));
        }
        return stack;
    }

    // -- forms and their confirmations (sheets, one active at a time) --------------------------

    private void Show(FrameworkElement sheet)
    {
        // Closing first keeps only one sheet open at a time; the new sheet replaces any old one.
        Close();
        _sheet = sheet;
        // Cycling tab focus keeps the keyboard inside the sheet while the layer below is covered.
        sheet.TabFocusNavigation = KeyboardNavigationMode.Cycle;
        _layer.IsHitTestVisible = false;
        _layer.Covered = true;
        _root.Children.Add(sheet);
    }

    private void Close()
    {
        // With no sheet open, this only turns the layer back on.
        if (_sheet != null) _root.Children.Remove(_sheet);
        _sheet = null;
        _layer.IsHitTestVisible = true;
        _layer.Covered = false;
    }

    /// <summary>
    /// Null means no existing slip; the form calls SaveLog with date, trigger and notes, or Close
    /// on cancel.
    /// </summary>
    private void OpenLog() => Show(SlipDialogs.Form(SlipWords.Log, SlipWords.LogLine, SlipWords.Save, null, SaveLog, Close));

    private void OpenEdit(Slip slip) => Show(SlipDialogs.Form(SlipWords.EditTitle, SlipWords.EditLine, SlipWords.SaveChanges, slip,
        (d, t, n) => SaveEdit(slip, d, t, n), Close));

    private void OpenDelete(Slip slip) => Show(SlipDialogs.Delete(() => Delete(slip), Close));

    private async void SaveLog(DateTimeOffset at, string trigger, string notes)
    {
        Close();
        // The streak start is read before the store call, so the reset check uses the streak as it
        // stood before this save.
        var start = _streakStart();
        // A null result from the store means no slip was returned, so nothing is selected, but the
        // reset check below still runs.
        if (await _store.LogAsync(at, trigger, notes) is { } slip) PickNew(slip);
        OfferReset(at, start);
    }

    private async void SaveEdit(Slip slip, DateTimeOffset at, string trigger, string notes)
    {
        Close();
        var start = _streakStart();
        // The slip was already inside the streak before the edit. If the streak began at 1000 ms
        // and the slip was at 1500 ms, no second offer is made.
        var wasInside = start is { } s && slip.AtMs >= s.ToUnixTimeMilliseconds();
        await _store.EditAsync(slip, at, trigger, notes);
        // Looked up again after the edit, so the selection and the month use the stored copy.
        if (_store.Slips.FirstOrDefault(x => x.Id == slip.Id) is { } updated) PickNew(updated);
        // A slip moved from 500 ms to 1500 ms was outside before, so the offer is checked against
        // its new time.
        if (!wasInside) OfferReset(at, start);
    }

    private void Delete(Slip slip)
    {
        Close();
        // Only clears the selection when the deleted slip was the picked one.
        if (_picked == slip.Id) _picked = null;
        _ = _store.DeleteAsync(slip);
    }

    /// <summary>Selects a just-saved slip and scrolls the timeline to it on the next draw.</summary>
    private void PickNew(Slip slip)
    {
        // Must be set before Pick, because Pick's Draw is what queues the reveal.
        _reveal = slip.Id;
        Pick(slip);
    }

    /// <summary>§4.4.4: slips inside an active streak need the check; older logs, or any log once the
    /// streak has ended, never interrupt. An open sheet is never covered by the check.</summary>
    private async void OfferReset(DateTimeOffset at, DateTimeOffset? start)
    {
        if (start == null
            || !SlipTrackerLogic.EndsStreak(at.ToUnixTimeMilliseconds(), start.Value.ToUnixTimeMilliseconds())
            || _sheet != null) return;
        // Delay is 450 milliseconds.
        await Task.Delay(450);    // lets the saved entry settle first; a sheet opened meanwhile wins
        // Checked again after the pause, because the earlier check ran before it.
        if (_sheet != null) return;
        // Days shown in the dialog run from the streak start to now, not to the slip's time.
        var days = CalneTo.Core.Streak.StreakMath.Days(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - start.Value.ToUnixTimeMilliseconds());
        Show(SlipDialogs.Reset(days, Reset, Close));
    }

    private void Reset()
    {
        Close();
        // The toast shows only when the reset callback returns true.
        if (_onReset()) Say(SlipWords.ResetDone);
    }

    private async void Say(string text)
    {
        // A new toast replaces any one still showing.
        if (_toast != null) _root.Children.Remove(_toast);
        var toast = ShopKit.Toast(text);
        toast.VerticalAlignment = VerticalAlignment.Bottom;
        toast.Margin = new Thickness(0, 0, 0, 24);
        _toast = toast;
        _root.Children.Add(toast);
        await Task.Delay(3000);
        // Removes only its own toast. If a second toast arrived 1 second into an earlier one's 3
        // seconds, the earlier timer leaves the newer toast alone.
        if (_toast == toast) { _root.Children.Remove(toast); _toast = null; }
    }
}
