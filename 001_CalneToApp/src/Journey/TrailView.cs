/*
 * Builds a vertically scrolling trail of chapter bands, day stones and gap rows, computing every
 * row's top and height once in the constructor and then creating only the rows within 700 px of
 * the viewport whenever the view moves or resizes. Each Realize pass also refreshes the pinned
 * band of the current chapter, the Back to Today button and bubble, friend faces on realized
 * stones, and friend pills at the view edges. A lazily created FriendsStage calls DrawFrame to
 * animate faces, flights and the ember's hop, and sets the line shown at the top. Mouse wheel
 * turns pushed against either end start a short composition animation on one shared property that
 * moves the column and the pinned band together. Place runs once, after the first non-zero height,
 * to scroll to StartAt or Today and raise Settled.
 */
#pragma warning disable WINRT005
using System.Runtime.InteropServices;
using System.Numerics;
using Colors = Microsoft.UI.Colors;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Globalization;
using System.Diagnostics;
using Windows.Foundation;
using Windows.UI;
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Today;
using CalneTo.Core.Journey;
using CalneTo.Core.Journey.Friends;

namespace CalneTo.App.Journey;

/// <summary>The Trail. Rows are virtualized — only rows within 700 px of the
/// viewport are in the tree, so a year of days is nothing.</summary>
internal sealed class TrailView : Grid
{
    /// <summary>
    /// Raised from Watch only when JourneyLayout.TodayPlace gives a new value; 0 hides the Back to
    /// Today button, and the sign picks its chevron (below zero shows a down chevron).
    /// </summary>
    public event Action<int>? PlaceChanged;
    /// <summary>
    /// Rows are drawn at the smaller of this and the scroll viewer's width, so on a wide window the
    /// column is centred and the side strips are offset by half the difference.
    /// </summary>
    public const double MaxColumn = 600;

    /// <summary>
    /// Band rows are the 68 px chapter headers, Day rows hold one stone each, and Gap rows carry
    /// only trail segments after a section.
    /// </summary>
    private enum RowKind { Band, Day, Gap }

    /// <summary>
    /// One fixed row of the trail. Top and Height are trail coordinates set once in the
    /// constructor; Day is null except for Day rows; From is subtracted from segment y values so a
    /// band's segments start at the section's HeaderFrom, while other rows use 0.
    /// </summary>
    private sealed record Slot(RowKind Kind, double Top, double Height,
        JourneyLayout.ChapterSection Section, JourneyLayout.DayRow? Day,
        TrailRowGeo Geo, double From);

    /// <summary>The three actions a friends row needs to turn a tap back into a
    /// decision, so SetFriends takes one argument instead of three.</summary>
    public sealed record FriendDoors(
        Action<TrailFriend> Card,
        Action<int> Stone,
        Action Invite);

    /// <summary>
    /// The model is read for layout, words, the stage of the ember and the best flag; nothing here
    /// writes to it.
    /// </summary>
    private readonly JourneyModel _model;
    private readonly Action<Chapter> _openChapter;
    private readonly Action<int> _openStop;
    /// <summary>
    /// Slots are appended in order with each Top equal to the previous Top plus Height, so they
    /// tile the trail without gaps and Find can binary-search them.
    /// </summary>
    private readonly List<Slot> _slots = [];
    /// <summary>
    /// Slot index to the row element currently on _canvas; a key is present only while that row
    /// lies inside the realization window.
    /// </summary>
    private readonly Dictionary<int, FrameworkElement> _shown = [];
    private readonly ScrollViewer _scroll = new()
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        IsTabStop = false, Background = Theme.Clear,
    };
    /// <summary>
    /// Holds the realized rows at their trail Top; its height is the whole trail so the scroll
    /// extent is right even when most rows are absent.
    /// </summary>
    private readonly Canvas _canvas = new();
    /// <summary>
    /// Stacks rows, friend faces, flights and the pin's hit target in one cell, so all four layers
    /// share trail coordinates and scroll together.
    /// </summary>
    private readonly Grid _box = new();
    /// <summary>
    /// Holds only the pinned band's press target; Pin clears and refills it whenever the pinned
    /// section changes.
    /// </summary>
    private readonly Canvas _hits = new();
    private readonly Grid _column = new() { MaxWidth = MaxColumn, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Drawn over the scroll viewer rather than inside it, so it stays at the top; it ignores
    /// input, which is why its press lives in _hits.
    /// </summary>
    private readonly Grid _pinned = new() { MaxWidth = MaxColumn, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
    /// <summary>
    /// Viewport-fixed layer for the ember's bubble; Watch clears and refills it on every pass.
    /// </summary>
    private readonly Canvas _overlay = new() { IsHitTestVisible = false };
    /// <summary>
    /// Stays -1 when the model has no Today stop, which turns GoToToday and Watch into no-ops.
    /// </summary>
    private readonly int _todaySlot = -1;
    private Button? _pinHit;
    private Art.Lip? _pinnedLip;
    /// <summary>
    /// Slot index of the band currently drawn in _pinned; -1 forces the next Pin call to rebuild
    /// it.
    /// </summary>
    private int _pinnedSection = -1;
    /// <summary>
    /// Starts at -1 so the first positive width always counts as a change and builds the rows.
    /// </summary>
    private double _width = -1;
    /// <summary>Where the trail opens, if set; otherwise it opens on Today.
    /// <c>init</c> — fixed at construction.</summary>
    public double? StartAt { get; init; }
    private readonly Button _back;
    /// <summary>
    /// Sum of all slot heights, used as the canvas height.
    /// </summary>
    private readonly double _total;
    /// <summary>
    /// Replaced each time the Today row is realized, so it points at the newest ember; Heart and
    /// DrawFrame act on that instance.
    /// </summary>
    private EmberView? _ember;
    private Border? _emberHolder;

    // Friends.
    private TrailFriendsNow? _friends;
    private FriendDoors? _friendDoors;
    /// <summary>
    /// Friend rows sit here, above the stones, at the same Top as their day slot.
    /// </summary>
    private readonly Canvas _friendsLayer = new();
    /// <summary>
    /// Holds the art of stage flights; DrawFlights removes anything no longer in flight.
    /// </summary>
    private readonly Canvas _flights = new() { IsHitTestVisible = false };
    /// <summary>
    /// Viewport-fixed layer for the friend pills above and below the view.
    /// </summary>
    private readonly Canvas _edges = new();
    /// <summary>
    /// Viewport-fixed host for the stage's current line, capped at 560 px and centred.
    /// </summary>
    private readonly Grid _lineHost = new()
    {
        VerticalAlignment = VerticalAlignment.Top,
        HorizontalAlignment = HorizontalAlignment.Center,
        MaxWidth = 560,
        Margin = new Thickness(20, 12, 20, 0),
        IsHitTestVisible = false,
    };

    // What is painted right now, for the pin, the watcher and the edges.
    private readonly Dictionary<int, int> _daySlots = [];
    /// <summary>
    /// Slot index to the friends row built for it; pruned in step with the realization window.
    /// </summary>
    private readonly Dictionary<int, FrameworkElement> _friendRows = [];
    /// <summary>Face hosts keyed by friend id, each tagged with its row's index.</summary>
    private readonly Dictionary<string, FrameworkElement> _faces = new(StringComparer.Ordinal);
    /// <summary>
    /// Content key of the edge pills now shown; null forces Edges to rebuild them.
    /// </summary>
    private string? _edgeKey;
    /// <summary>
    /// Created on first read of Stage, which also wires its Frame and LineChanged events once.
    /// </summary>
    private FriendsStage? _stage;
    /// <summary>The clock is started once, in the constructor.</summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Starts far in the past so the first nudge is never throttled.
    /// </summary>
    private long _nudgedAt = -10_000;
    /// <summary>The last turn of the wheel that still had room to scroll, timed on
    /// the same clock, so it can be answered the moment the scroll lands at an end.</summary>
    private (long At, int Way, double Strength) _lastWheel = (-10_000, 0, 0);

    /// <summary>
    /// The chapter action opens a chapter card or locked stone; the stop action receives a day
    /// number from a medal or chest stone.
    /// </summary>
    public TrailView(JourneyModel model, Action<Chapter> openChapter, Action<int> openStop)
    {
        _model = model; _openChapter = openChapter; _openStop = openStop;

        // Rows are computed once from the model, with a fixed-height slot for each.
        double top = 0;
        // Tops accumulate down the trail: a first band at 0 with height 68, its first day at 68,
        // the next row at 68 plus that day's height, and so on.
        foreach (var section in new JourneyLayout(model).Sections)
        {
            _slots.Add(new(RowKind.Band, top, 68, section, null, section.BandGeo, section.HeaderFrom));
            top += 68;
            foreach (var row in section.Days)
            {
                // Assignment overwrites, so if several days were Today the last one would be used.
                if (row.Node.Stop == Stop.Today)
                    _todaySlot = _slots.Count;
                // Filled for every day at construction, realized or not, which lets GoToDay find
                // rows far outside the view.
                _daySlots[row.Node.Day] = _slots.Count;
                _slots.Add(new(RowKind.Day, top, row.Geo.Height, section, row, row.Geo, 0));
                top += row.Geo.Height;
            }
            if (section.GapAfter is { } gap)
            {
                _slots.Add(new(RowKind.Gap, top, gap.Height, section, null, gap.Geo, 0));
                top += gap.Height;
            }
        }

        _total = top;
        // Setting the height here fixes the scrollable extent before any row exists.
        _canvas.Height = _total;

        var stack = new StackPanel();
        _box.Children.Add(_canvas); _box.Children.Add(_friendsLayer);
        _box.Children.Add(_flights); _box.Children.Add(_hits);
        stack.Children.Add(_box);
        // The closing line under the trail is shown for every chapter except the finale.
        if (model.Chapter != Chapter.Starfire)
        {
            var after = Kit.Nunito(JourneyWords.AfterYear, 14, FontWeights.Bold, "SXText3Brush", true);
            after.TextAlignment = TextAlignment.Center;
            after.HorizontalAlignment = HorizontalAlignment.Center;
            after.Margin = new(24, 24, 24, 0);
            stack.Children.Add(after);
        }
        // A 32 px spacer keeps the last row clear of the bottom edge.
        stack.Children.Add(new Border { Height = 32 });
        _column.Children.Add(stack);
        _scroll.Content = _column;
        // Later children draw on top: trail, pinned band, bubble overlay, edge pills, line, and
        // last the Back to Today button.
        Children.Add(_scroll);
        Children.Add(_pinned);
        Children.Add(_overlay);
        Children.Add(_edges);
        Children.Add(_lineHost);

        var lip = new Art.Lip(52, 48, 24, JourneyColors.P(0xA08CF3), JourneyColors.P(0x5640C2), 4,
            null, 2, null);
        _back = Art.Pressable(lip, () => GoToToday(), JourneyWords.BackToToday, lip.Press);
        _back.HorizontalAlignment = HorizontalAlignment.Right;
        _back.VerticalAlignment = VerticalAlignment.Bottom;
        _back.Margin = new(16);
        // Stays collapsed until Watch reports that Today is out of place.
        _back.Visibility = Visibility.Collapsed;
        ToolTipService.SetToolTip(_back, JourneyWords.BackToToday);
        Children.Add(_back);

        // Every change, including intermediate ones during a scroll, re-realizes rows; only the
        // final one checks whether a wheel pushed the view into an end.
        _scroll.ViewChanged += (_, e) => { Realize(); if (!e.IsIntermediate) Arrived(); };
        // Place waits for a real height, because the scroll target means nothing before the
        // viewport is measured.
        SizeChanged += (_, e) => { Realize(); if (!_placed && e.NewSize.Height > 0) Place(); };
        // The wheel is read on the scroll viewer, including turns it has already
        // handled, and on the strips around the column, which it never sees.
        _scroll.AddHandler(PointerWheelChangedEvent, new PointerEventHandler(OnScrollWheel), handledEventsToo: true);
        // Only turns nobody handled reach this handler, which are turns over the area outside the
        // scroll viewer.
        AddHandler(PointerWheelChangedEvent, new PointerEventHandler(OnStrayWheel), handledEventsToo: false);
        Loaded += (_, _) =>
        {
            // The composition visuals are set up once the control is in the tree; Elastic itself
            // returns at once on later loads.
            Elastic();
        };
        Unloaded += (_, _) =>
        {
            // Stops the bubble timer and resets and stops the stage so no frames arrive while
            // unloaded.
            _sayTimer?.Stop();
            StopFriends();
        };
    }

    /// <summary>Go there now. Called when the size is first known; the move is
    /// queued at low priority so it lands after the first layout pass.</summary>
    private void Place()
    {
        // Set before the queued work runs, so later size changes do not queue a second move.
        _placed = true;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // An explicit StartAt wins and jumps without animation; the best-flag bubble is only
            // offered when opening on Today.
            if (StartAt is { } at) _scroll.ChangeView(null, at, null, disableAnimation: true);
            else
            {
                GoToToday(false);
                if (_model.BestFlag is not null) Say();
            }
            // Ready and Settled both come after the first move is requested, not after any
            // animation ends.
            Ready = true;
            Settled?.Invoke();
        });
    }

    public bool Ready { get; private set; }
    public event Action? Settled;

    /// <summary>The viewport's own offset — the one the pin, the edges and every
    /// realized row are drawn against.</summary>
    public double Offset => _scroll.VerticalOffset;

    /// <summary>
    /// Puts Today's stone centre 240 px below the top of the view: a Today slot at Top 1000 with
    /// centre 60 scrolls to 820, and anything negative is clamped to 0.
    /// </summary>
    public void GoToToday(bool animate = true)
    {
        if (_todaySlot < 0) return;
        var t = _slots[_todaySlot];
        var y = t.Top + t.Geo.Center - 240;
        _scroll.ChangeView(null, Math.Max(0, y), null, !animate || EmberView.ReduceMotion);
    }

    /// <summary>
    /// Called on every view change and resize. It rebuilds all rows when the width changes, drops
    /// rows fully outside the window, adds the missing ones inside it, then updates friends, pin,
    /// Today watch and edge pills in that order, because the later steps read _shown.
    /// </summary>
    private void Realize()
    {
        // Width is zero before the first layout, and nothing can be drawn then.
        double w = Math.Min(MaxColumn, _scroll.ActualWidth);
        if (w <= 0) return;
        // Rows bake in the width, so any change of more than half a pixel throws away every row,
        // the pinned band and the friend layers.
        if (Math.Abs(w - _width) > 0.5)
        {
            _width = w;
            _canvas.Width = w;
            _canvas.Children.Clear(); _shown.Clear();
            _pinnedSection = -1; _pinned.Children.Clear();
            ClearFriends(); // sizes are baked in, so friends rows are rebuilt too
        }

        double offset = _scroll.VerticalOffset, view = _scroll.ViewportHeight;
        // Keeps a 700 px margin on each side; with offset 2000 and a view of 800 the window is
        // 1300 to 3500.
        double from = offset - 700, to = offset + view + 700;

        // Keys are copied first because the loop removes from the dictionary.
        foreach (var i in _shown.Keys.ToList())
        {
            var s = _slots[i];
            if (s.Top + s.Height < from || s.Top > to) { _canvas.Children.Remove(_shown[i]); _shown.Remove(i); }
        }
        // Find skips every slot ending above the window, and the loop stops at the first slot
        // starting below it.
        for (int i = Find(from); i < _slots.Count && _slots[i].Top <= to; i++)
        {
            // A slot Find returns may still end above the window when no later slot exists, so the
            // bottom is checked again.
            if (_shown.ContainsKey(i) || _slots[i].Top + _slots[i].Height < from) continue;
            var element = Row(_slots[i], w);
            Canvas.SetTop(element, _slots[i].Top);
            _canvas.Children.Add(element); _shown[i] = element;
        }
        // Friends come after rows because RealizeFriends only builds over slots already in _shown.
        RealizeFriends(from, to, w);
        Pin(offset, w);
        Watch(offset, view, w);
        Edges(offset, view, w);
    }

    /// <summary>First slot whose bottom is at or below y.</summary>
    private int Find(double y)
    {
        // Binary search over tops that only grow. With slots of heights 68, 100, 100 and y 150 it
        // returns index 1, whose bottom is 168. When every bottom is above y it returns the last
        // index; with no slots it returns 0.
        int lo = 0, hi = _slots.Count - 1;
        while (lo < hi) { int mid = (lo + hi) / 2; if (_slots[mid].Top + _slots[mid].Height < y) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /// <summary>The band of the current chapter clings to the top.</summary>
    private void Pin(double offset, double w)
    {
        // Scans all slots for bands: visible ends as the last band at or above the top of the
        // view, next as the first band below it.
        int visible = -1, next = -1;
        for (int i = 0; i < _slots.Count; i++)
        {
            if (_slots[i].Kind != RowKind.Band) continue;
            if (_slots[i].Top <= offset + 0.5) visible = i;
            else { next = i; break; }
        }
        // With no band at or above the top, the pinned band and its hit target are both hidden.
        if (visible < 0) { _pinned.Visibility = Visibility.Collapsed; if (_pinHit is not null) _pinHit.Visibility = Visibility.Collapsed; return; }
        // The pinned copy is only rebuilt when the current section changes; ordinary scrolling
        // inside a section just moves it.
        if (visible != _pinnedSection)
        {
            _pinnedSection = visible;
            _pinned.Children.Clear();
            var band = new Grid { Height = 68, Background = JourneyColors.B("SXPageBrush"), VerticalAlignment = VerticalAlignment.Top };
            var section = _slots[visible].Section;
            var (lip, label) = BandLip(section, w);
            // The pinned band itself is not hit-testable, so the press lives on a
            // separate target in the scrolled hit layer that sinks this lip.
            lip.Margin = new(16, 8, 0, 0); lip.HorizontalAlignment = HorizontalAlignment.Left; lip.VerticalAlignment = VerticalAlignment.Top;
            _pinnedLip = lip;
            band.Children.Add(lip);
            // Clearing is safe because _hits holds nothing but the pinned band's target.
            _hits.Children.Clear();
            // The target matches the lip's width of w minus 32 and sits 16 px in, mirroring the
            // lip's margin.
            var hit = new Border { Width = w - 32, Height = 60, Background = Theme.Clear };
            // Pressing the target sinks the pinned lip through _pinnedLip, so the visual answers
            // even though the lip itself takes no input.
            _pinHit = Art.Pressable(hit, () => _openChapter(section.Row.Chapter), label, (down) => _pinnedLip?.Press(down));
            Canvas.SetLeft(_pinHit, 16);
            _hits.Children.Add(_pinHit);
            // The page fades into the trail beneath the band.
            var fade = new LinearGradientBrush { StartPoint = new(0.5, 0), EndPoint = new(0.5, 1) };
            // The cast requires the page brush to be a SolidColorBrush; its colour is reused at
            // zero alpha so the fade ends fully transparent.
            var cream = ((SolidColorBrush)JourneyColors.B("SXPageBrush")).Color;
            fade.GradientStops.Add(new() { Color = cream, Offset = 0 });
            fade.GradientStops.Add(new() { Color = Color.FromArgb(0x00, cream.R, cream.G, cream.B), Offset = 1 });
            var column = new StackPanel { Width = w, HorizontalAlignment = HorizontalAlignment.Center };
            column.Children.Add(band);
            column.Children.Add(new Border { Height = 16, Background = fade, IsHitTestVisible = false });
            _pinned.Children.Add(column);
        }
        // The next band pushes it out on the way up.
        double push = next >= 0 ? Math.Min(0, _slots[next].Top - offset - 68) : 0;
        _pinned.RenderTransform = new TranslateTransform { Y = push };
        _pinned.Visibility = Visibility.Visible;
        // The lip and its hit target share one translate.
        if (_pinHit is not null)
        {
            // _hits scrolls with the content, so the target is placed at the scroll offset plus
            // the push plus the lip's 8 px top margin to stay under the pinned lip.
            Canvas.SetTop(_pinHit, offset + push + 8);
            _pinHit.Visibility = Visibility.Visible;
        }
    }

    // Tracks where Today sits against the view, shows Back to Today when it is
    // out of place, and keeps the bubble beside the ember.
    private void Watch(double offset, double view, double w)
    {
        if (_todaySlot < 0) return;
        var t = _slots[_todaySlot];
        // Today's centre in viewport coordinates; negative once it has scrolled above the view.
        double emberY = t.Top + t.Geo.Center - offset;
        // Until Place has run, Today counts as in place, so the Back to Today button cannot appear
        // during the first layout.
        int place = _placed ? JourneyLayout.TodayPlace(emberY, 68, view) : 0;
        if (place != _place)
        {
            _place = place;
            PlaceChanged?.Invoke(place);
            _back.Visibility = place == 0 ? Visibility.Collapsed : Visibility.Visible;
            var mark = Art.Glyph(place < 0 ? TrailIcon.ArrowDown : TrailIcon.ArrowUp, 24, 2.8, JourneyColors.P(0x1B1433));
            mark.HorizontalAlignment = HorizontalAlignment.Center; mark.VerticalAlignment = VerticalAlignment.Center;
            // The chevron is swapped into the button's lip face only when the place changes.
            if (_back.Content is Art.Lip lipInside) lipInside.Face.Child = mark;

        }

        // The bubble is removed and added back every pass so it tracks the ember as the view
        // scrolls.
        _overlay.Children.Clear();
        if (_bubble is null) return;
        var (sx, sy) = TrailLayout.EmberAt(t.Geo, w, TrailKind.Today);
        // Keeps the 176 px bubble at least 10 px from both sides: with w 600 and an ember left of
        // 200 it sits at 125.
        double bx = Math.Min(Math.Max(sx + 51 + 50 - 176, 10), w - 176 - 10);
        // Converts column x to page x; a scroll viewer 800 wide around a 600 px column adds 100.
        double pageX = Math.Max(0, (_scroll.ActualWidth - w) / 2);
        _bubble.Measure(new Size(176, double.PositiveInfinity));
        // The bubble's bottom sits 10 px above the ember's top, and its measured height lifts it
        // from there.
        double bottom = t.Top - offset + sy - 10;
        Canvas.SetLeft(_bubble, pageX + bx); Canvas.SetTop(_bubble, bottom - _bubble.DesiredSize.Height);
        _overlay.Children.Add(_bubble);
    }

    // ——— The bubble beside the ember. ———
    private DispatcherTimer? _sayTimer;
    // The bubble shown beside the ember, if any; it is remeasured on every pass.
    private FrameworkElement? _bubble;
    private bool _placed;
    private int _place;

    /// <summary>Shows the best-flag message beside the ember for four seconds.</summary>
    private void Say()
    {
        // Nothing is shown when there is no best flag.
        if (_model.BestFlag is not { } b) return;
        _bubble = TrailBubble(JourneyWords.WalkedBefore(b));
        // Runs a pass at once so the bubble appears without waiting for a scroll.
        Realize();  // the ember is only in this room if its row is realized
        // A repeat call stops the old timer, so each tap restarts the full four seconds.
        _sayTimer?.Stop();
        _sayTimer = new() { Interval = TimeSpan.FromSeconds(4) };
        _sayTimer.Tick += (_, _) => { _sayTimer?.Stop(); _bubble = null; _overlay.Children.Clear(); };
        _sayTimer.Start();
    }

    /// <summary>
    /// Builds a 176 px wide bubble with a tail near its right side, whose point is at x 126.
    /// </summary>
    private static FrameworkElement TrailBubble(string text)
    {
        var label = Kit.Text(text, "SXCaption", "SXTextBrush");
        label.TextWrapping = TextWrapping.Wrap;
        var bubble = new Border { Background = JourneyColors.B("SXSurfaceBrush"), BorderBrush = JourneyColors.B("SXLineBrush"), BorderThickness = new(2),
            CornerRadius = new(16), Padding = new(12, 10, 12, 10), Child = label };
        var tail = new Canvas { Height = 12, Width = 176 };
        var fill = new Polygon();
        // The fill starts 2 px above the tail's top so it covers the bubble's bottom border there;
        // it is added after the outline so it paints over the outline's top ends and the tail
        // joins the bubble without a seam.
        fill.Points.Add(new(117, -2));
        fill.Points.Add(new(126, 10));
        fill.Points.Add(new(135, -2));
        fill.Fill = JourneyColors.B("SXSurfaceBrush");
        var edge = new Polyline();
        edge.Points.Add(new(117, 0));
        edge.Points.Add(new(126, 10));
        edge.Points.Add(new(135, 0));
        edge.Stroke = JourneyColors.B("SXLineBrush"); edge.StrokeThickness = 2; edge.StrokeLineJoin = PenLineJoin.Round;
        tail.Children.Add(edge); tail.Children.Add(fill);
        var column = new StackPanel { Width = 176, IsHitTestVisible = false,
            Children = { bubble, tail } };
        // The bubble is hidden from the automation tree and takes no input.
        AutomationProperties.SetAccessibilityView(column, AccessibilityView.Raw);
        return column;
    }

    // ——— Rows ———
    private FrameworkElement Row(Slot s, double w)
    {
        // Trail segments go in first so the stone and its decorations draw over them; Gap rows get
        // segments only.
        var canvas = new Canvas { Width = w, Height = s.Height };
        canvas.Children.Add(Segments(s.Geo.Segments, s.From, w, s.Height));
        switch (s.Kind)
        {
            case RowKind.Band:
                canvas.Children.Add(BandButton(s.Section, w));
                break;
            case RowKind.Day:
                DayRow(canvas, s.Day!, w); break;
        }
        return canvas;
    }

    private static FrameworkElement Segments(IReadOnlyList<TrailSegment> segments, double from, double w, double h)
    {
        // Maps a wave value to x: the column centre plus 68 px per unit, so with w 600 a wave of
        // -1 lands at 232.
        double X(double wave) => w / 2 + 68 * wave;
        var canvas = new Canvas { Width = w, Height = h, IsHitTestVisible = false,
            Clip = new RectangleGeometry { Rect = new(0, 0, w, h) } };
        foreach (var segment in segments)
        {
            // Segment y values are shifted by From into the row's own coordinates.
            var figure = new PathFigure { StartPoint = new(X(segment.A), segment.Y0 - from) };
            if (segment.Straight)
                figure.Segments.Add(new LineSegment { Point = new(X(segment.B), segment.Y1 - from) });
            else
            {
                // Both control points sit at mid height, above the start and end x, so the curve
                // leaves and enters vertically.
                var mid = (segment.Y0 + segment.Y1) / 2 - from;
                figure.Segments.Add(new BezierSegment
                {
                    Point1 = new(X(segment.A), mid), Point2 = new(X(segment.B), mid),
                    Point3 = new(X(segment.B), segment.Y1 - from),
                });
            }
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            var path = new Path { Data = geometry, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            // Walked segments are solid and 10 thick; the rest are 7 thick and dashed.
            if (segment.Passed) { path.Stroke = JourneyColors.PathPassed; path.StrokeThickness = 10; }
            else
            {
                path.Stroke = JourneyColors.PathAhead; path.StrokeThickness = 7; path.StrokeDashCap = PenLineCap.Round;
                // Dash lengths are in multiples of the stroke thickness, so this is a 2 px dash
                // and a 14 px gap; round caps grow each dash into a dot.
                path.StrokeDashArray = new() { 2.0 / 7.0, 2.0 };
            }
            canvas.Children.Add(path);
        }
        AutomationProperties.SetAccessibilityView(canvas, AccessibilityView.Raw);
        return canvas;
    }

    /// <summary>The chapter card at the head of each chapter; pressing it opens the chapter.</summary>
    private FrameworkElement BandButton(JourneyLayout.ChapterSection section, double w)
    {
        var row = section.Row;
        var (lip, label) = BandLip(section, w);
        // The chapter is captured from the section's row when the row is built.
        var button = Art.Pressable(lip, () => _openChapter(row.Chapter), label, lip.Press);
        button.Margin = new(16, 8, 0, 0);
        // The wrapper fixes the band row at the full width and 68 px height that the slot
        // reserves.
        return new Grid { Width = w, Height = 68, Children = { button } };
    }

    // The chapter card's lip and its accessible label.
    private (Art.Lip, string) BandLip(JourneyLayout.ChapterSection section, double w)
    {
        var row = section.Row;
        // Goal text and progress come from JourneyWords, the colour from the chapter's number.
        var (goal, progress) = JourneyWords.Band(row, _model);
        var hue = JourneyColors.Hue.Of(Chapters.Number(row.Chapter));
        bool locked = row.State == ChapterState.Locked;
        var content = BandFace(hue, Chapters.Stage(row.Chapter),
            JourneyWords.ChapterName(Chapters.Number(row.Chapter)),
            EmberStages.Title(Chapters.Stage(row.Chapter)), progress, goal, locked, chevron: true);
        // The lip is w minus 32 wide, which the pinned hit target mirrors.
        var lip = new Art.Lip(w - 32, 56, 18, JourneyColors.P(hue.Face), JourneyColors.P(hue.Lip), 4,
            null, 2, content);
        // The accessible label joins chapter name, stage title and goal.
        var label = $"{JourneyWords.ChapterName(Chapters.Number(row.Chapter))}, {EmberStages.Title(Chapters.Stage(row.Chapter))}, {goal}";
        return (lip, label);
    }

    /// <summary>The chapter card's face: the stage's flame, the chapter name and
    /// title, a progress bar (or a lock) with the goal, and an optional chevron.</summary>
    public static FrameworkElement BandFace(JourneyColors.Hue hue, EmberStage stage,
        string chapter, string title, double progress, string goal, bool locked, bool chevron)
    {
        var ink = hue.Ink;
        // Three columns: flame, text block that takes the remaining width, and the optional
        // chevron.
        var grid = new Grid { ColumnSpacing = 10, Padding = new(8, 0, 10, 0), Height = 56 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var flame = TodayKit.Flame(stage, 30);
        flame.HorizontalAlignment = HorizontalAlignment.Center;
        var holder = new Border { Width = 40, Height = 40, CornerRadius = new(13),
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center, Child = flame };
        grid.Children.Add(holder);

        var stack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        head.Children.Add(new TextBlock { Text = chapter.ToUpper(CultureInfo.CurrentCulture), FontSize = 11, FontWeight = FontWeights.Black,
            FontFamily = (FontFamily)Application.Current.Resources["SXTextBlackFont"],
            CharacterSpacing = 80, Opacity = 0.88, Foreground = ink, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 0, 2) });
        head.Children.Add(Kit.Fredoka(title, 17, "SXTextBrush"));
        // Both heading texts take the hue's ink, overriding the brush passed to Kit.Fredoka.
        foreach (var t in head.Children.OfType<TextBlock>()) t.Foreground = ink;
        stack.Children.Add(head);

        // The two columns swap roles: locked gives an auto lock then a star goal, unlocked gives a
        // star progress bar then an auto goal.
        var meter = new Grid { ColumnSpacing = locked ? 5 : 8 };
        meter.ColumnDefinitions.Add(new() { Width = locked ? GridLength.Auto : new(1, GridUnitType.Star) });
        meter.ColumnDefinitions.Add(new() { Width = locked ? new(1, GridUnitType.Star) : GridLength.Auto });
        if (locked)
        {
            var mark = Art.Glyph(TrailIcon.Lock, 13, 2.6, ink);
            mark.VerticalAlignment = VerticalAlignment.Center;
            meter.Children.Add(mark);
        }
        else
        {
            var ruler = new Grid { Height = 6, VerticalAlignment = VerticalAlignment.Center };
            ruler.Children.Add(new Border { CornerRadius = new(3), Background = hue.DarkInk ? JourneyColors.DarkTrack : new SolidColorBrush(Color.FromArgb(0x52, 0xFF, 0xFF, 0xFF)) });
            var fill = new Border { CornerRadius = new(3), Background = ink, HorizontalAlignment = HorizontalAlignment.Left };
            // The fill width follows the bar's width times progress clamped to 0..1; a 200 px bar
            // at 0.35 fills 70 px, and a progress of 1.4 fills it all.
            ruler.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * Math.Clamp(progress, 0, 1);
            ruler.Children.Add(fill);
            meter.Children.Add(ruler);
        }
        var figure = Kit.Nunito(goal, 12, FontWeights.Black, "SXTextBrush", false);
        figure.Foreground = ink; Grid.SetColumn(figure, 1);
        meter.Children.Add(figure);
        stack.Children.Add(meter);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        if (chevron)
        {
            var chev = Art.GlyphOf(new[] { Art.ChevronPath }, 20, 3, ink);
            chev.Opacity = 0.9; chev.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(chev, 2);
            grid.Children.Add(chev);
        }
        return grid;
    }

    private void DayRow(Canvas row, JourneyLayout.DayRow day, double w)
    {
        // Node words supply the kind, captions, day, best flag, coins and description for this
        // day.
        var node = JourneyWords.Node(day.Node, _model);
        var geo = day.Geo;
        // x is the stone's centre, side the way it leans (positive means right), and y the
        // centre height within the row.
        double x = TrailLayout.X(geo, w), side = TrailLayout.Side(geo, w), y = geo.Center;
        var (size, height) = TrailKinds.Face(node.Kind);

        // Only kinds TrailKinds counts as behind get tufts.
        if (TrailKinds.IsBehind(node.Kind)) Tufts(row, node.Day, x, side, y, w);

        if (node.Kind == TrailKind.Today)
        {
            // The halo is 14 px larger than the stone each way and shifted 7 px so it stays
            // centred.
            var halo = new Border { Width = size + 14, Height = height + 14, CornerRadius = new(26),
                BorderBrush = JourneyColors.P(0xC8BBFF), BorderThickness = new(3), IsHitTestVisible = false };
            Canvas.SetLeft(halo, x - size / 2 - 7); Canvas.SetTop(halo, y - height / 2 - 7);
            row.Children.Add(halo);
        }

        // Medal and chest stones open their stop by day; locked and start-here stones open the
        // chapter containing that day; other kinds get no action.
        Action? open = node.Kind is TrailKind.Badge or TrailKind.Chest ? () => _openStop(node.Day)
            : node.Kind is TrailKind.Gate or TrailKind.GateDone ? () => _openChapter(Chapters.Of(node.Day)) : null;

        var stone = Stone(node, open);
        Canvas.SetLeft(stone, x - size / 2); Canvas.SetTop(stone, y - height / 2);
        row.Children.Add(stone);

        Decorate(row, node, x - size / 2, y - height / 2, size);

        // Captions sit beside the stone, away from the line.
        if (node.Caption is { } caption)
        {
            // Room runs from the stone's outer edge to 28 px short of the column edge, capped at
            // 132: with w 600, x 380 and size 64, the right-side room is 160, so 132.
            double room = Math.Min(132, (side > 0 ? w - (x + size / 2) - 28 : x - size / 2 - 28));
            // A right caption starts 14 px past the stone; a left one ends 14 px before it.
            double cx = side > 0 ? x + size / 2 + 14 : x - size / 2 - 14 - room;
            // A stone near the edge can leave negative room, which becomes a zero-width caption.
            var cap = new StackPanel { Spacing = 1, Width = Math.Max(room, 0), IsHitTestVisible = false };
            var align = side > 0 ? TextAlignment.Left : TextAlignment.Right;
            cap.Children.Add(Kit.Nunito(caption, 14, FontWeights.Black, "SXTextBrush", true)); ((TextBlock)cap.Children[^1]).TextAlignment = align;
            if (node.CaptionSub is { } sub)
            {
                // The second line uses the sun ink brush on the best day and the muted brush
                // otherwise.
                var line = Kit.Nunito(sub, 13, FontWeights.ExtraBold, node.Best ? "SXSunInkBrush" : "SXText3Brush", true);
                line.TextAlignment = align; cap.Children.Add(line);
            }
            AutomationProperties.SetAccessibilityView(cap, AccessibilityView.Raw);
            Canvas.SetLeft(cap, cx); Canvas.SetTop(cap, y - 19);
            row.Children.Add(cap);
        }

        if (node.Best)
        {
            // The best-day flag is planted on the stone's inner shoulder.
            var roundish = TrailKinds.IsRound(node.Kind);
            // Round stones put the flag 70% of the radius inward; others put it 9 px inside the
            // edge on the inner side.
            double inboard = roundish ? x - side * 0.7 * (size / 2) : x - side * (size / 2 - 9);
            double spineY = roundish ? y - 0.7 * (height / 2) : y - height / 2 + 5;
            var flag = Art.BestFlag(side > 0);
            Canvas.SetLeft(flag, inboard - 16); Canvas.SetTop(flag, spineY - 39);
            row.Children.Add(flag);
        }

        if (node.Kind == TrailKind.Today)
        {
            var (sx, sy) = TrailLayout.EmberAt(geo, w, node.Kind);
            // A new ember is made each time the Today row is realized, replacing the previous
            // references.
            _ember = new EmberView(96, EmberMood.Neutral, _model.Stage, EmberPose.Idle, EmberWear.None, false,
                1, false);
            AutomationProperties.SetName(_ember, "Ember");
            _emberHolder = new() { Width = 96, Height = 100, Background = Theme.Clear, Child = _ember };
            // Tapping the ember shows the best-flag bubble again, only when there is one.
            _emberHolder.Tapped += (_, _) => { if (_model.BestFlag is not null) Say(); };
            Canvas.SetLeft(_emberHolder, sx); Canvas.SetTop(_emberHolder, sy);
            row.Children.Add(_emberHolder);
        }
    }

    /// <summary>Faint tufts beside a stone, on the outer side of the line.</summary>
    private static void Tufts(Canvas row, int day, double x, double side, double cy, double w)
    {
        void Dot(Brush brush, double r, double px, double py)
        {
            var d = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = brush, IsHitTestVisible = false };
            Canvas.SetLeft(d, px - r); Canvas.SetTop(d, py - r);
            row.Children.Add(d);
        }
        // Tufts sit 58 px outward from the stone centre and 14 px below it.
        double tx = x + side * 58, ty = cy + 14;
        // Tufts too close to either column edge are skipped altogether.
        if (tx <= 22 || tx >= w - 22) return;
        Dot(JourneyColors.TuftA, 9, tx - 7, ty);
        Dot(JourneyColors.TuftB, 11, tx + 5, ty - 3);
        Dot(JourneyColors.TuftA, 5, tx + 1, ty - 7);
        // Odd days get a fourth dot, coloured by whether the day leaves 1 or 3 when divided by 4.
        if (day % 2 == 1) Dot(JourneyColors.P(day % 4 == 1 ? 0xFFC53Du : 0xFFA3A6u), 4, tx + 8, ty - 12);
    }

    /// <summary>A stone: a lipped face in its kind's colours with its label. A stone
    /// with nothing to open still sinks when pressed.</summary>
    private static FrameworkElement Stone(TrailNodeWords node, Action? open)
    {
        var (size, height) = TrailKinds.Face(node.Kind);
        // Round stones and the ember stone sit slightly higher than the rest.
        double lift = TrailKinds.IsRound(node.Kind) || node.Kind == TrailKind.Today ? 5 : 4;
        // The ember stone has a 20 px corner, round kinds a full circle, others 16 px.
        double radius = node.Kind == TrailKind.Today ? 20 : TrailKinds.IsRound(node.Kind) ? size / 2 : 16;
        Brush face, lip;
        Brush? line = null;
        double stroke = 2;
        switch (node.Kind)
        {
            case TrailKind.Past: face = JourneyColors.P(0x7DB82F); lip = JourneyColors.P(0x3F6B0E); break;
            case TrailKind.Golden: face = JourneyColors.P(0xFFC53D); lip = JourneyColors.P(0xE0A21A); break;
            case TrailKind.Future: face = JourneyColors.FutureFace; lip = JourneyColors.FutureLip;
                line = JourneyColors.B("SXLineBrush"); break;
            case TrailKind.Today: face = JourneyColors.P(0xA08CF3); lip = JourneyColors.P(0x5640C2); break;
            case TrailKind.Badge: case TrailKind.Chest:
                face = JourneyColors.B("SXSunTintBrush");
                lip = JourneyColors.SunEdge; line = JourneyColors.P(0xFFDC7A); stroke = 3; break;
            default:     // Locked / StartHere
                // A node with no hue falls back to hue 1.
                var hue = JourneyColors.Hue.Of(node.Hue ?? 1);
                face = JourneyColors.B("SXSurfaceBrush");
                lip = JourneyColors.FutureLip;
                line = node.Kind == TrailKind.GateDone ? JourneyColors.P(0x7DB82F) : JourneyColors.P(hue.Face);
                stroke = 3; break;
        }

        var stone = new Art.Lip(size, height, radius, face, lip, lift, line, stroke, Label(node));
        // A stone with no action is still named for screen readers and sinks on press, but does
        // nothing when released.
        if (open is null)
        {
            AutomationProperties.SetName(stone, node.Description);
            AutomationProperties.SetAccessibilityView(stone, AccessibilityView.Content);
            stone.PointerPressed += (_, _) => stone.Press(true);
            stone.PointerReleased += (_, _) => stone.Press(false);
            stone.PointerExited += (_, _) => stone.Press(false);
            return stone;
        }
        // Stones with an action become pressable buttons named by the node's description.
        return Art.Pressable(stone, open, node.Description, stone.Press);
    }

    private static FrameworkElement Label(TrailNodeWords node)
    {
        FrameworkElement content;
        switch (node.Kind)
        {
            case TrailKind.Past:
            case TrailKind.Golden:
            case TrailKind.Future:
                // Done, reaching and future stones require a number; the colour depends on the
                // kind.
                var numeral = Kit.Fredoka(node.Number!, 18, "SXTextBrush");
                numeral.Foreground = node.Kind == TrailKind.Past ? new SolidColorBrush(Colors.White)
                    : node.Kind == TrailKind.Golden ? JourneyColors.P(0x19171F) : JourneyColors.B("SXText3Brush");
                content = numeral; break;
            case TrailKind.Today:
                var stack = new StackPanel();
                var pos = Kit.Fredoka(node.Number!, 22, "SXTextBrush");
                pos.Foreground = JourneyColors.P(0x1B1433); pos.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Children.Add(pos);
                // The today label is optional and shown uppercase under the number.
                if (node.TodayLabel is { } tl)
                {
                    var t = Kit.Nunito(tl.ToUpper(CultureInfo.CurrentCulture), 10, FontWeights.Black, "SXTextBrush", false);
                    t.Foreground = JourneyColors.P(0x1B1433); t.CharacterSpacing = 60;
                    t.HorizontalAlignment = HorizontalAlignment.Center; t.Margin = new(0, -3, 0, 0);
                    stack.Children.Add(t);
                }
                content = stack; break;
            case TrailKind.Badge:
                content = Art.Glyph(TrailIcon.Star, 27, 2.3, JourneyColors.MedalInk); break;
            case TrailKind.Chest:
                content = Art.Chest(38); break;
            default:
                // Any other kind shows its stage's flame, or an empty grid when there is no stage.
                content = node.Stage is { } stage ? TodayKit.Flame(stage, 36) : new Grid(); break;
        }
        content.HorizontalAlignment = HorizontalAlignment.Center; content.VerticalAlignment = VerticalAlignment.Center;
        // Labels never take input, so presses always reach the stone.
        content.IsHitTestVisible = false;
        return content;
    }

    private static void Decorate(Canvas row, TrailNodeWords node, double left, double top, double size)
    {
        // Aligns the element's right edge with the stone's right edge, then shifts it: left 100,
        // size 64, width 22 and dx 7 place it at 149.
        void Put(FrameworkElement e, double width, double dx, double dy)
        { e.IsHitTestVisible = false; Canvas.SetLeft(e, left + size - width + dx); Canvas.SetTop(e, top + dy); row.Children.Add(e); }

        // The reaching stone wears a sparkle chip on its upper shoulder.
        if (node.Kind == TrailKind.Golden)
        {
            var spark = Art.Glyph(TrailIcon.Sparkle, 13, 2.6, JourneyColors.P(0xE0A21A));
            spark.HorizontalAlignment = HorizontalAlignment.Center; spark.VerticalAlignment = VerticalAlignment.Center;
            Put(new Art.Lip(22, 20, 11, new SolidColorBrush(Colors.White), JourneyColors.P(0xE0A21A), 2,
                null, 2, spark),
                22, 7, -7);
        }
        if (node.Kind == TrailKind.Gate)
        {
            var padlock = Art.Glyph(TrailIcon.Lock, 13, 2.6, JourneyColors.P(0x1B1433));
            padlock.HorizontalAlignment = HorizontalAlignment.Center; padlock.VerticalAlignment = VerticalAlignment.Center;
            Put(new Art.Lip(24, 22, 11, JourneyColors.P(0xA08CF3), JourneyColors.P(0x5640C2), 2,
                null, 2, padlock),
                24,  4, 40);
        }
        // Coins are only drawn on medal, chest and locked stones.
        if (node.Coins is { } coins && node.Kind is TrailKind.Badge or TrailKind.Chest or TrailKind.Gate)
        {
            var tag = CoinTag(coins);
            // The tag is measured first so its desired width is known for right-alignment.
            tag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Put(tag, tag.DesiredSize.Width, 14, 42);
        }
    }

    /// <summary>The coins chip.</summary>
    public static FrameworkElement CoinTag(string text)
    {
        var pill = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2,
            Padding = new(3, 0, 7, 0), Height = 22 };
        var coin = Art.Coin(16); coin.VerticalAlignment = VerticalAlignment.Center;
        pill.Children.Add(coin);
        var label = Kit.Fredoka(text, 13, "SXSunInkBrush"); label.VerticalAlignment = VerticalAlignment.Center;
        pill.Children.Add(label);
        return new Art.Lip(double.NaN, 22, 11, JourneyColors.B("SXSurfaceBrush"), JourneyColors.SunEdge, 2,
            null, 2, pill);
    }

    // ——— Friends ———

    public FriendsStage Stage
    {
        // The first read creates the stage and hooks its events; later reads return the same one.
        get
        {
            if (_stage is not null) return _stage;
            _stage = new();
            _stage.Frame += DrawFrame;
            _stage.LineChanged += ShowLine;
            return _stage;
        }
    }

    /// <summary>The first and last days of the journey's map.</summary>
    private int FirstDay => _model.Nodes.Count > 0 ? _model.Nodes[0].Day : 0;
    /// <summary>
    /// Both are 0 when the model has no nodes.
    /// </summary>
    private int LastDay => _model.Nodes.Count > 0 ? _model.Nodes[^1].Day : 0;

    /// <summary>Whoever is on the trail today. Rows already painted gain their
    /// faces at once; the rest are built when they come into view.</summary>
    public void SetFriends(TrailFriendsNow? friends, FriendDoors doors)
    {
        _friends = friends; _friendDoors = doors;
        // An absent friends set clears the stage's waiting list.
        Stage.Waiting = friends?.Waiting ?? new HashSet<string>();
        // Existing friends rows are dropped so they rebuild from the new data.
        ClearFriends();
        // Before the first width is known there is nothing to paint; the first real pass picks the
        // friends up.
        if (_width > 0) Realize();
    }

    private void ClearFriends()
    {
        // Also resets the edge key so the pills are rebuilt on the next pass.
        _friendsLayer.Children.Clear(); _friendRows.Clear(); _faces.Clear();
        _edges.Children.Clear(); _edgeKey = null;
    }

    /// <summary>
    /// Called on unload; both calls do nothing when no stage exists.
    /// </summary>
    private void StopFriends() { _stage?.Reset(); _stage?.Stop(); }

    private void RealizeFriends(double from, double to, double w)
    {
        // Rows that left the realization window go, together with every face tagged with that
        // row's index.
        foreach (int i in _friendRows.Keys.ToList())
        {
            var s = _slots[i];
            if (s.Top + s.Height >= from && s.Top <= to) continue;
            _friendsLayer.Children.Remove(_friendRows[i]); _friendRows.Remove(i);
            foreach (var id in _faces.Where(p => p.Value.Tag is int and { } r && r == i)
                    .Select(p => p.Key).ToList())
                _faces.Remove(id);
        }
        // Pruning runs even without friends, so rows left from earlier data still go.
        if (_friends is null) return;

        // Builds rows only over realized Day slots; a slot with nothing to show returns null, is
        // not recorded, and is checked again next pass.
        foreach (int i in _shown.Keys)
        {
            if (_friendRows.ContainsKey(i) || _slots[i].Kind != RowKind.Day) continue;
            var row = FriendsRow(i, _slots[i], w);
            if (row is null) continue;
            Canvas.SetTop(row, _slots[i].Top);
            _friendsLayer.Children.Add(row);
            _friendRows[i] = row;
        }
        // New faces get their current pose straight away instead of waiting for the next stage
        // frame.
        DrawFrame();
    }

    private FrameworkElement? FriendsRow(int index, Slot s, double w)
    {
        if (_friends is null || _friendDoors is null || s.Day is not { } day) return null;
        int d = day.Node.Day;
        var kind = TrailKinds.Of(day.Node.Stop);
        var spot = StoneSpot.Of(s.Geo, w, kind);
        var canvas = new Canvas { Width = w, Height = s.Height };

        if (_friends.Stones.TryGetValue(d, out var stone))
        {
            // As many faces as both exist and fit, with Fits asked about 3.
            int way = Math.Min(stone.Shown.Count, spot.Fits(3));
            var shown = stone.Shown.Take(way).ToList();
            // With 5 friends in all, 4 listed and room for 3, three faces show and the tag reads
            // the first name plus 2 more.
            int hidden = stone.All - way;
            // Relies on at least one face being shown.
            var first = shown[0];
            string tag = hidden > 0
                ? FriendsWords.TagMore(first.First, hidden)
                : first.First;
            // The day falls back to the stone's day when the friend's own day is missing.
            string read = stone.All == 1
                ? FriendsWords.OnStoneOne(first.Name, first.Day ?? day.Node.Day)
                : FriendsWords.OnStoneMany(first.Name, stone.All - 1, day.Node.Day);
            // A lone friend opens that friend's card; a crowd opens the stone's list by day.
            void OnStone()
            {
                if (stone.All == 1) _friendDoors!.Card(first);
                else _friendDoors!.Stone(day.Node.Day);
            }
            var minted = new Dictionary<string, FrameworkElement>();
            canvas.Children.Add(FriendsKit.OnStone(spot, shown, tag, read, OnStone, minted));
            // Each face is tagged with its row index so RealizeFriends can drop it later, and is
            // indexed by friend id for DrawFrame.
            foreach (var (id, el) in minted) { el.Tag = index; _faces[id] = el; }
            return canvas;
        }

        // Today invites a friend when no one is around.
        if (day.Node.Stop == Stop.Today && _friends.Lonely)
        {
            canvas.Children.Add(FriendsKit.Ghost(spot, _friendDoors.Invite));
            return canvas;
        }
        return null;
    }

    /// <summary>Where a friend's face sits on its stone, in trail coordinates.</summary>
    public (double X, double Y)? FriendPoint(int day, string id)
    {
        // The day is first mapped to the stone that shows it, and the answer is null unless that
        // stone's row is realized.
        int stoneDay = FriendsLogic.StoneOf(day, FirstDay, LastDay);
        if (!_daySlots.TryGetValue(stoneDay, out int i) || !_shown.ContainsKey(i)
                || _slots[i].Day is not { } d) return null;
        var slot = _slots[i];
        var spot = StoneSpot.Of(slot.Geo, _width, TrailKinds.Of(d.Node.Stop));
        var stone = _friends?.Stones.GetValueOrDefault(stoneDay);
        // At least 1, so Center always gets a valid count even with no friends on the stone.
        int way = Math.Max(stone is null ? 1 : Math.Min(stone.Shown.Count, spot.Fits(3)), 1);
        // An unknown id falls back to the first face rather than vanishing.
        int index = stone is null ? 0
            : Math.Max(stone.Shown.Take(way).ToList().FindIndex(f => f.Id == id), 0);
        var (x, y) = spot.Center(index, way);
        // x is already in column coordinates; y is moved from the row into trail coordinates.
        return (x, slot.Top + y);
    }

    /// <summary>Where the ember stands on the given day. Null when its row isn't
    /// realized.</summary>
    public (double X, double Y)? EmberPoint(int day)
    {
        if (!_daySlots.TryGetValue(day, out int i) || !_shown.ContainsKey(i) || _slots[i].Day is not { } d) return null;
        // Uses the stone kind of that day's stop, so any day's ember position can be asked for,
        // not only Today's.
        var (ex, ey) = TrailLayout.EmberAt(_slots[i].Geo, _width, TrailKinds.Of(d.Node.Stop));
        return (ex, _slots[i].Top + ey);
    }

    /// <summary>The middle of the ember on the given day.</summary>
    public (double X, double Y)? EmberMiddle(int day) =>
        EmberPoint(day) is var (x, y) ? (x + 48, y + 46) : null;

    /// <summary>Top-middle of the scrolled column, just below the pinned band.</summary>
    public (double X, double Y) TopMiddle() => (_width / 2, _scroll.VerticalOffset + 40);

    /// <summary>
    /// Switches the current ember to its wave pose for the given milliseconds, then back to
    /// sitting; the same instance is reset even if a newer ember has since been built.
    /// </summary>
    public async void Heart(int ms)
    {
        if (_ember is not { } ember) return;
        ember.Pose = EmberPose.Wave;
        await Task.Delay(ms);
        ember.Pose = EmberPose.Idle;
    }

    /// <summary>Scrolls the day's stone to the middle of the view.</summary>
    public void GoToDay(int day)
    {
        int stoneDay = FriendsLogic.StoneOf(day, FirstDay, LastDay);
        if (!_daySlots.TryGetValue(stoneDay, out int i)) return;
        var slot = _slots[i];
        // Centres the stone: Top 3000, centre 50 and an 800 px viewport give 2650, clamped to the
        // scrollable range.
        double y = slot.Top + slot.Geo.Center - _scroll.ViewportHeight / 2;
        _scroll.ChangeView(null, Math.Clamp(y, 0, _scroll.ScrollableHeight), null,
            disableAnimation: EmberView.ReduceMotion);
    }

    /// <summary>The nearest friends above and below the view, as pills at its
    /// edges. The key is content alone, so ordinary scrolling never rebuilds them.</summary>
    private void Edges(double offset, double view, double w)
    {
        // Nothing shows before Place has run or when no stone has friends.
        if (_friends is null || _friends.Stones.Count == 0 || !_placed)
        {
            if (_edgeKey is not null) { _edges.Children.Clear(); _edgeKey = null; }
            return;
        }
        double band = 68;
        int most = int.MaxValue, least = int.MinValue;
        // Looks at realized days whose centre is clear of the band area at the top and 40 px of
        // the bottom; most ends as the smallest such day and least as the largest.
        foreach (int i in _shown.Keys)
        {
            if (_slots[i].Day is not { } d) continue;
            double y = _slots[i].Top + _slots[i].Geo.Center - offset;
            if (y < band + 40 || y > view - 40) continue;
            most = Math.Min(most, d.Node.Day); least = Math.Max(least, d.Node.Day);
        }
        // most <= least only holds when at least one day was in view; otherwise both edges are
        // empty.
        var (above, below) = most <= least
            ? FriendsLogic.Edges(_friends.Stones, most, least)
            : ((EdgeFriend?)null, (EdgeFriend?)null);
        // Pills sit 16 px inside the column's left edge in page coordinates.
        double left = Math.Max(0, (_scroll.ActualWidth - w) / 2) + 16;

        void Place(FrameworkElement p, double y)
        {
            Canvas.SetLeft(p, left); Canvas.SetTop(p, y);
            _edges.Children.Add(p);
            if (EmberView.ReduceMotion) return;
            p.Opacity = 0; p.OpacityTransition = new() { Duration = TimeSpan.FromMilliseconds(200) };
            // Opacity is raised on a later dispatcher turn so the transition starts from the 0
            // just set.
            DispatcherQueue.TryEnqueue(() => p.Opacity = 1);
        }

        // Offset is not part of the key, so scrolling only rebuilds when the friends, the column's
        // left or the view height change.
        var key = $"{above?.Day}:{above?.Friend.Id}:{above?.More}|{below?.Day}:{below?.Friend.Id}:{below?.More}|{left}|{view}";
        if (key == _edgeKey) return;
        _edgeKey = key;
        _edges.Children.Clear();
        // The upper pill sits 8 px below the band area, the lower one 8 px above the bottom minus
        // its 37 px allowance.
        if (above is not null) Place(Pill(above, true), band + 8);
        if (below is not null) Place(Pill(below, false), view - 8 - 37);
    }

    private Button Pill(EdgeFriend e, bool up)
    {
        string label = e.More > 0
            ? FriendsWords.EdgeMore(e.Friend.First, e.More, e.Day)
            : FriendsWords.Edge(e.Friend.First, e.Day);
        string caption = up ? FriendsWords.EdgeUp(e.Friend.First, e.Day) : FriendsWords.EdgeDown(e.Friend.First, e.Day);
        // Pressing a pill scrolls its day's stone to the middle.
        return FriendsKit.EdgePill(e.Friend, label, up, caption, () => GoToDay(e.Day));
    }

    /// <summary>Runs on every stage frame: repaint faces, flights and the ember's
    /// step from the stage's current pose.</summary>
    private void DrawFrame()
    {
        if (_stage is not { } stage) return;
        // Every recorded face takes the stage's pose for its id: alpha, lift, scale, turn and
        // glow.
        foreach (var (id, el) in _faces)
        {
            var pose = stage.PoseOf(id);
            el.Opacity = pose.Alpha;
            // Lift and scale are applied only to faces whose transform is a CompositeTransform.
            if (el.RenderTransform is CompositeTransform p)
            {
                p.TranslateY = pose.Dy;
                p.ScaleX = p.ScaleY = pose.Scale;
            }

            // A projection exists only while a face is turning and is removed once the turn is
            // back to 0.
            if (pose.Turn != 0) el.Projection = new PlaneProjection { RotationY = pose.Turn };
            else if (el.Projection is not null) el.Projection = null;
            Glow(el, pose.Glow);
        }

        DrawFlights(stage);

        if (_emberHolder is { } holder)
        {
            if (stage.EmberStep is { } step)
            {
                var (start, span, dx, dy) = step;
                // Progress since the step began, clamped to 0..1 and eased in then out: 0.25 gives
                // 0.125 and 0.75 gives 0.875.
                double t = Math.Clamp((double)(stage.Now - start) / span, 0, 1);
                double eased = t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
                // The holder starts shifted by dx and dy and glides to its own spot, hopping up to
                // 46 px at the midpoint.
                holder.RenderTransform = new TranslateTransform
                {
                    X = dx * (1 - eased),
                    Y = dy * (1 - eased) - 46 * Math.Sin(Math.PI * eased),
                };
                // Returning here keeps the step's transform for this frame; once the stage has no
                // step, the transform is removed.
                return;
            }
            if (holder.RenderTransform is not null) holder.RenderTransform = null;
        }
    }

    /// <summary>A glow behind a face, built once and then only faded.</summary>
    private static void Glow(FrameworkElement holder, double glow)
    {
        // Only Grid hosts can carry a glow; the halo is found again each frame by its tag.
        if (holder is not Grid g) return;
        var halo = g.Children.OfType<Ellipse>().FirstOrDefault(e => e.Tag as string == "glow");
        // A zero or negative glow hides an existing halo but keeps it for reuse.
        if (glow <= 0) { if (halo is not null) halo.Opacity = 0; return; }
        if (halo is null)
        {
            // Built once, at face size: only Opacity changes afterwards.
            halo = FriendsKit.Glow(70.4);
            // The negative margin spreads the halo past the host: 70.4 less 13.2 on each side
            // leaves 44.
            halo.Tag = "glow"; halo.Margin = new(-13.2);
            g.Children.Insert(0, halo);
        }
        halo.Opacity = glow;
    }

    /// <summary>Flights across the trail: the hopping face of a step, and the
    /// trailing sparks of arrivals and departures.</summary>
    private void DrawFlights(FriendsStage stage)
    {
        // Art of every flight drawn this frame is collected so leftovers can be removed at the
        // end.
        var live = new HashSet<FrameworkElement>();
        foreach (var f in stage.Flights)
        {
            // A flight is skipped for the frame when either endpoint is missing, such as a row
            // that is not realized.
            if (f.From() is not var (fx, fy) || f.To() is not var (tx, ty)) continue;
            double p = f.Progress(stage.Now);
            // The same quadratic ease in and out as the ember's step.
            double e = p < 0.5 ? 2 * p * p : 1 - Math.Pow(-2 * p + 2, 2) / 2;
            double dist = Math.Sqrt((tx - fx) * (tx - fx) + (ty - fy) * (ty - fy));
            // My own step always arcs 46 px; arrivals and departures rise 40 plus 0.35 of the
            // distance, so a 200 px flight peaks at 110; other kinds rise 30 plus 0.2 of it.
            double lift = f.Kind == FriendsStage.FlightKind.MyStep ? 46
                        : f.Kind is FriendsStage.FlightKind.SparkIn or FriendsStage.FlightKind.SparkOut ? 40 + dist * 0.35
                        : 30 + dist * 0.2;
            double sin = Math.Sin(Math.PI * e);

            switch (f.Kind)
            {
                case FriendsStage.FlightKind.MyStep when f.Friend is { } doer:
                    // Art is made once per flight and kept on the flight, then only moved.
                    if (f.Art is null)
                    {
                        var face = FriendsKit.Face(doer, 44);
                        face.RenderTransformOrigin = new(0.5, 0.5);
                        face.RenderTransform = new ScaleTransform();
                        f.Art = face; _flights.Children.Add(face);
                    }
                    var s = (ScaleTransform)f.Art!.RenderTransform;
                    // The face stretches sideways and flattens by up to 12% at the top of the arc.
                    s.ScaleX = 1 + 0.12 * sin; s.ScaleY = 1 - 0.12 * sin;
                    // The 22 px shift centres the 44 px face on its path.
                    Canvas.SetLeft(f.Art, fx + (tx - fx) * e - 22);
                    Canvas.SetTop(f.Art, fy + (ty - fy) * e - lift * sin - 22);
                    live.Add(f.Art);
                    break;
                case FriendsStage.FlightKind.SparkIn or FriendsStage.FlightKind.SparkOut:
                    // Three sparks, each a little behind and smaller than the last.
                    if (f.Art is null)
                    {
                        var spread = new Canvas();
                        for (int k = 0; k < 3; k++)
                        {
                            // Sparks shrink from 22 to 17 to 12 px and fade from 1 to 0.7 to 0.4.
                            var spark = FriendsKit.SparkMark(22 - k * 5); spark.Opacity = 1 - k * 0.30;
                            spread.Children.Add(spark);
                        }
                        f.Art = spread; _flights.Children.Add(spread);
                    }
                    var dots = ((Canvas)f.Art).Children;
                    for (int i = 0; i < dots.Count; i++)
                    {
                        // Each spark lags 0.06 of the eased progress behind the one before, held
                        // at 0 until it starts.
                        double q = Math.Max(e - i * 0.06, 0);
                        double end = 22 - i * 5;
                        Canvas.SetLeft(dots[i], fx + (tx - fx) * q - end / 2);
                        Canvas.SetTop(dots[i], fy + (ty - fy) * q - lift * Math.Sin(Math.PI * q) - end / 2);
                    }
                    live.Add(f.Art);
                    break;
            }
        }
        // Walking backwards lets children be removed by index as the loop goes; this also drops
        // art of flights that ended or were skipped.
        for (int i = _flights.Children.Count - 1; i >= 0; i--)
            if (_flights.Children[i] is FrameworkElement el && !live.Contains(el)) _flights.Children.RemoveAt(i);
    }

    /// <summary>Shows the stage's current line at the top of the trail.</summary>
    private void ShowLine()
    {
        // The previous strip always goes; no line leaves the host empty.
        string? line = _stage?.Line;
        _lineHost.Children.Clear();
        if (line is null) return;
        var strip = FriendsKit.Line(line);
        if (!EmberView.ReduceMotion)
        {
            strip.Opacity = 0;
            strip.OpacityTransition = new() { Duration = TimeSpan.FromMilliseconds(220) };
            strip.TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(260) };
            // The strip starts 16 px up and transparent, raised on the z axis.
            strip.Translation = new(0, -16, 24);
            // The final values are set on a later dispatcher turn so the transitions animate from
            // the starting values.
            DispatcherQueue.TryEnqueue(() => { strip.Opacity = 1; strip.Translation = new(0, 0, 24); });
        }
        _lineHost.Children.Add(strip);
    }

    /// <summary>
    /// Length of one give; Nudge also throttles to 70% of it.
    /// </summary>
    private static readonly TimeSpan NudgeTime = TimeSpan.FromMilliseconds(560);

    // ——— The give ———
    private const float NudgeMost = 26f;
    private CompositionPropertySet? _elastic;
    private Compositor? _compositor;

    /// <summary>The scroll column gives when pushed past its end. The column and
    /// the pinned band both ride one composition property, so they move together.</summary>
    private void Elastic()
    {
        // Built only once; later loads reuse the same property set.
        if (_elastic is not null) return;
        try
        {
            var visual = ElementCompositionPreview.GetElementVisual(_column);
            _compositor = visual.Compositor;
            _elastic = _compositor.CreatePropertySet();
            _elastic.InsertScalar("Nudge", 0);
            // Translation must be enabled on the element before an animation can drive its
            // Translation.
            ElementCompositionPreview.SetIsTranslationEnabled(_column, true);
            // The column's vertical translation follows the Nudge scalar, which starts at 0.
            var bind = _compositor.CreateExpressionAnimation("Vector3(0, give.Nudge, 0)");
            bind.SetReferenceParameter("give", _elastic);
            visual.StartAnimation("Translation", bind);

            // The pinned band follows the scroller's overpull and the downward give.
            var manip = ElementCompositionPreview.GetScrollViewerManipulationPropertySet(_scroll);
            ElementCompositionPreview.SetIsTranslationEnabled(_pinned, true);
            var pull = _compositor.CreateExpressionAnimation(
                "Vector3(0, Max(0, scroller.Translation.Y) + Max(0, give.Nudge), 0)");
            pull.SetReferenceParameter("scroller", manip);
            pull.SetReferenceParameter("give", _elastic);
            ElementCompositionPreview.GetElementVisual(_pinned).StartAnimation("Translation", pull);
        }
        catch (COMException) { _elastic = null; }
    }

    /// <summary>Mouse wheel turns on the scroll viewer, including ones it has
    /// already handled.</summary>
    private void OnScrollWheel(object sender, PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(_scroll);
        // Only vertical turns of a mouse wheel count; pen and touch scrolling never trigger the
        // give here.
        if (p.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse || p.Properties.IsHorizontalMouseWheel) return;
        Wheeled(p.Properties.MouseWheelDelta);
    }

    /// <summary>A wheel turn outside the scroll viewer — over the strips beside
    /// the column — scrolls the trail too.</summary>
    private void OnStrayWheel(object sender, PointerRoutedEventArgs e)
    {
        // Turns inside the scroll viewer are left to it and to OnScrollWheel.
        if (Within(e.OriginalSource as DependencyObject, _scroll)) return;
        var p = e.GetCurrentPoint(_scroll);
        if (p.Properties.IsHorizontalMouseWheel) return;
        int delta = p.Properties.MouseWheelDelta;
        // Scrolls by 1.1 px per wheel unit against the delta, so a delta of 120 moves the view 132
        // px up, clamped to the scrollable range.
        double target = Math.Clamp(_scroll.VerticalOffset - delta * 1.1d, 0, _scroll.ScrollableHeight);
        _scroll.ChangeView(null, target, null, disableAnimation: EmberView.ReduceMotion);
        // The give only follows mouse turns, though any device scrolls.
        if (p.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse) Wheeled(delta);
        e.Handled = true;
    }

    private static bool Within(DependencyObject? node, DependencyObject ancestor)
    {
        for (; node is not null; node = VisualTreeHelper.GetParent(node))
            if (ReferenceEquals(node, ancestor)) return true;
        return false;
    }

    /// <summary>
    /// Sorts a turn into one pushing against an end, which gives at once, and one with room left,
    /// which is remembered for Arrived.
    /// </summary>
    private void Wheeled(int delta)
    {
        if (delta == 0) return;
        // A positive delta turns the wheel away and scrolls up, so it meets the top.
        int way = Math.Sign(delta);
        double offset = _scroll.VerticalOffset, extent = _scroll.ScrollableHeight;
        // Within half a pixel of an end counts as there.
        bool atTop = way > 0 && offset <= 0.5;
        bool atBottom = way < 0 && offset >= extent - 0.5;
        if (atTop || atBottom)
        {
            // Already at the end: the turn is spent on the give alone.
            Nudge(way, Math.Abs(delta));
            return;
        }
        // Remembered with its time so the landing of this scroll can still answer it.
        _lastWheel = (_clock.ElapsedMilliseconds, way, Math.Abs(delta));
    }

    /// <summary>When a scroll lands at an end within 700 ms of a wheel turn
    /// toward it, the content gives.</summary>
    private void Arrived()
    {
        var (at, way, strength) = _lastWheel;
        // Only a turn within the last 700 ms counts; the zero direction left by reset or start
        // means no turn.
        if (way == 0 || _clock.ElapsedMilliseconds - at > 700) return;
        double offset = _scroll.VerticalOffset, extent = _scroll.ScrollableHeight;
        // The end must be the one the wheel pushed toward.
        bool atEnd = way > 0 ? offset <= 0.5 : offset >= extent - 0.5;
        if (!atEnd) return;
        // Clearing the turn makes sure one turn gives only once.
        _lastWheel = (-10_000, 0, 0);
        // A turn that first had to scroll gives at 70% strength.
        Nudge(way, strength * 0.7d);
    }

    /// <summary>The give: ±10 … ±26, proportional to how hard the wheel pushed
    /// against the end.</summary>
    private void Nudge(int way, double strength)
    {
        // No give without the composition setup or when motion is reduced.
        if (_elastic is null || _compositor is null || EmberView.ReduceMotion) return;
        long now = _clock.ElapsedMilliseconds;
        // A new give must wait 392 ms, 70% of the 560 ms duration, so a fast run of turns doesn't
        // restart it constantly.
        if (now - _nudgedAt < NudgeTime.TotalMilliseconds * 0.7) return;
        _nudgedAt = now;
        // Travel is 10 plus the strength over 15, capped at 26: a delta of 120 moves 18 px and 240
        // reaches the cap; the sign follows the wheel.
        float travel = way * (float)Math.Min(NudgeMost, 10d + strength / 15d);
        var peak = _compositor.CreateScalarKeyFrameAnimation();
        var ease = _compositor.CreateCubicBezierEasingFunction(new(0.2f, 0.8f), new(0.4f, 1));
        var back = _compositor.CreateCubicBezierEasingFunction(new(0.45f, 0), new(0.3f, 1));
        // Reaches full travel at 22% of the time, swings 12% the other way by 62% (18 px gives
        // -2.16), and settles at 0 at the end.
        peak.InsertKeyFrame(0.22f, travel, ease);
        peak.InsertKeyFrame(0.62f, -travel * 0.12f, back);
        peak.InsertKeyFrame(1, 0, back);
        peak.Duration = NudgeTime;
        _elastic.StartAnimation("Nudge", peak);
    }
}
