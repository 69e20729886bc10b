/*
 * Draws a day-long band with the night span, a now marker, hour marks and two knobs, and turns
 * pointer drags and arrow keys into new bedtime and wake-up minutes. Update stores the values,
 * sets labels and accessibility text, then runs Paint for theme brushes and Layout for positions,
 * while Move only re-runs Layout during a gesture. A press on the canvas creates a SleepDialGrip
 * that lives until release or cancel, and the caller learns of the result through the drag and
 * release callbacks. The knobs are not hit-testable and exist for focus, keyboard nudges and the
 * grown look while held.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.SleepMode;
using Windows.System;
using Shapes = Microsoft.UI.Xaml.Shapes;
using static CalneTo.Core.SleepMode.NightBandMath;

namespace CalneTo.App.SleepMode;

/// <summary>The drawn night band.</summary>
internal sealed class NightBand : Grid
{
    private readonly Canvas _canvas;
    private readonly Shapes.Rectangle _track;
    private readonly Shapes.Rectangle[] _pieces;
    private readonly Shapes.Rectangle _nowLine;
    private readonly Border _nowLabel;
    private readonly TextBlock _nowText;
    private readonly Grid _sleeper;

    private readonly Button _moon;
    private readonly Button _sun;
    private readonly TextBlock[] _marks;
    /// <summary>
    /// Called with the new minute pair while values change; _onRelease is called once they settle,
    /// and the keyboard path calls both in that order.
    /// </summary>
    private readonly Action<int, int> _onDrag;
    private readonly Action<int, int> _onRelease;

    /// <summary>
    /// Non-null only between a press and its release or cancel; Pressed refuses a second grip while
    /// one exists.
    /// </summary>
    private SleepDialGrip? _grip;
    private bool _hovering;

    public int From { get; private set; }
    public int To { get; private set; }
    public bool On { get; private set; }
    public int? Now { get; private set; }
    public bool Enabled { get; set; }

    /// <summary>
    /// Lays the band's parts on one canvas (track, the night's two possible pieces, the now line
    /// and label, the sleeper, both knobs and five hour marks) and hooks the pointer and size
    /// events. onDrag hears every move of a drag, onRelease where it lands.
    /// </summary>
    public NightBand(Grid sleeper, Action<int, int> onDrag, Action<int, int> onRelease)
    {
        (_sleeper, _onDrag, _onRelease) = (sleeper, onDrag, onRelease);
        _canvas = new Canvas { Height = NightBandMath.Height, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        _track = new Shapes.Rectangle { Height = Track, RadiusX = Track / 2, RadiusY = Track / 2, StrokeThickness = 1 };
        _pieces = [.. Enumerable.Range(0, 2).Select(_ => new Shapes.Rectangle { Height = Track, RadiusX = Track / 2, RadiusY = Track / 2 })];
        _nowLine = new Shapes.Rectangle { Width = 2, Height = TrackY - 34 };
        _nowText = new TextBlock { FontSize = 12 };
        _nowLabel = new Border { CornerRadius = new(10), BorderThickness = new(1), Padding = new(8, 2, 8, 3), Child = _nowText };
        _moon = Knob(SleepPart.Bedtime);
        _sun = Knob(SleepPart.Wake);
        _marks = [.. Enumerable.Range(0, 5).Select(_ => new TextBlock { FontSize = 12, Foreground = Theme.Get("SXText3Brush") })];
        _canvas.Children.Add(_track);
        foreach (var piece in _pieces) _canvas.Children.Add(piece);
        _canvas.Children.Add(_nowLine);
        _canvas.Children.Add(_nowLabel);
        _canvas.Children.Add(_sleeper);
        _canvas.Children.Add(_moon);
        _canvas.Children.Add(_sun);
        foreach (var mark in _marks) _canvas.Children.Add(mark);
        Children.Add(_canvas);
        _canvas.PointerPressed += Pressed;
        _canvas.PointerMoved += Moved;
        _canvas.PointerReleased += Released;
        _canvas.PointerCanceled += Canceled;
        _canvas.PointerCaptureLost += Canceled;
        _canvas.PointerExited += Exited;
        SizeChanged += Resized;
    }

    /// <summary>Takes new values and labels, then repaints and lays out.</summary>
    public void Update(int from, int to, bool on, int? now,
        string nowLabel, IReadOnlyList<string> marks,
        string label, string bedtimeLabel, string wakeLabel, Func<int, string> value)
    {
        (From, To, On, Now) = (from, to, on, now);
        _nowText.Text = nowLabel;
        // Marks beyond the supplied list are blanked rather than left with old text.
        for (var i = 0; i < _marks.Length; i++) _marks[i].Text = i < marks.Count ? marks[i] : "";
        AutomationProperties.SetName(this, label);
        AutomationProperties.SetName(_moon, bedtimeLabel);
        // Screen readers get each knob's current value as item status, formatted by the caller's
        // value function.
        AutomationProperties.SetItemStatus(_moon, value(from));
        AutomationProperties.SetName(_sun, wakeLabel);
        AutomationProperties.SetItemStatus(_sun, value(to));
        ToolTipService.SetToolTip(_moon, bedtimeLabel + ", " + value(from));
        ToolTipService.SetToolTip(_sun, wakeLabel + ", " + value(to));
        Paint();
        Layout();
    }

    /// <summary>Push within gesture; no re-read.</summary>
    public void Move(int from, int to)
    {
        (From, To) = (from, to);
        Layout();
    }

    private void Paint()
    {
        _track.Fill = Theme.Get("SXSunkBrush");
        _track.Stroke = Theme.Get("SXLineSoftBrush");
        foreach (var piece in _pieces)
            piece.Fill = Theme.Get(On ? "SXBrandBrush" : "SXLineBrush");
        _nowLine.Fill = Theme.Wash(this, "SXText3", 0.45);
        _nowLabel.Background = Theme.Get("SXSunkBrush");
        _nowLabel.BorderBrush = Theme.Get("SXLineSoftBrush");
        _nowText.Foreground = Theme.Get("SXText2Brush");
        if (_moon.Content is Border moonBorder) moonBorder.BorderBrush = Theme.Get(On ? "SXBrandBrush" : "SXLineBrush");
    }

    private static void Put(UIElement e, double x, double y)
    {
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(e, x);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(e, y);
    }

    private void Layout()
    {
        var w = ActualWidth;
        // Also leaves the canvas unsized until Resized calls Layout again.
        if (w <= 0) return;   // first pass before size arrives
        _canvas.Width = w;
        _canvas.Height = 212;

        _nowLine.Visibility = _nowLabel.Visibility = Now is null ? Visibility.Collapsed : Visibility.Visible;
        if (Now is { } now)
        {
            var x = X(AfterNoon(now), w);
            Put(_nowLine, x - 1, 34);
            _nowLabel.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = _nowLabel.DesiredSize;
            // The label centre is clamped to between 70 and w minus 70, so near either edge it
            // stops short instead of spilling off the canvas; it is then shifted by half its
            // measured size to centre it on that point and on y 22.
            Put(_nowLabel, Math.Min(Math.Max(x, 70), w - 40 - 30) - size.Width / 2, 22 - size.Height / 2);
        }

        // The track starts at 40 and keeps a 40 margin on the right, never going negative on a
        // tiny width.
        _track.Width = Math.Max(w - 80, 0);
        Put(_track, 40, 136);
        var spans = Pieces(From, To);
        for (var i = 0; i < _pieces.Length; i++)
        {
            // Spare pieces are collapsed, so a night that comes back as fewer spans leaves no
            // stale rectangles.
            if (i >= spans.Count) { _pieces[i].Visibility = Visibility.Collapsed; continue; }
            var from = X(spans[i].Start, w);
            var to = X(spans[i].End, w);
            _pieces[i].Visibility = Visibility.Visible;
            // A floor of 20 keeps a very short span visible and grabbable.
            _pieces[i].Width = Math.Max(to - from, 20);
            Put(_pieces[i], from, 136);
        }

        var middle = X(Middle(From, To), w);
        // Same clamping idea as the now label, between 110 and w minus 110, then moved 70 left so
        // that point becomes the sleeper's middle.
        Put(_sleeper, Math.Min(Math.Max(middle, 110), w - 40 - 70) - 70, 30);

        var ends = Ends(From, To);
        // The 22 offset is half the 44-wide knob, centring each knob on its end.
        Put(_moon, X(ends.From, w) - 22, 124);
        Put(_sun, X(ends.To, w) - 22, 124);

        for (var i = 0; i < _marks.Length; i++)
        {
            // Integer minutes spread evenly over 1440; with five marks this gives 0, 360, 720,
            // 1080 and 1440.
            var t = 1440 * i / (_marks.Length - 1);
            _marks[i].Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = _marks[i].DesiredSize;
            Put(_marks[i], X(t, w) - size.Width / 2, 188 - size.Height / 2);
        }
    }

    /// <summary>A round knob for one end; it takes focus and arrow keys.</summary>
    private Button Knob(SleepPart end)
    {
        var bedtime = end is SleepPart.Bedtime;
        var face = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new(22),
            Background = FirstRun.Pieces.Paint(FirstRun.Pieces.Hex(bedtime ? 0x1B1540u : 0xFFC53Du, 1)),
            BorderBrush = Theme.Get(bedtime ? "SXBrandBrush" : "SXSurfaceBrush"),
            BorderThickness = new(3),
            Child = SleepKit.Glyph(bedtime ? "\uE708" : "\uE706", 18,
                FirstRun.Pieces.Paint(FirstRun.Pieces.Hex(bedtime ? 0xFFD76Au : 0x7A5000u, 1)), true),
        };
        var knob = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Width = 44,
            Height = 44,
            CornerRadius = new(22),
            Content = face,
            // Centered origin, so the press grows from the middle.
            RenderTransformOrigin = new(0.5, 0.5),
            RenderTransform = new ScaleTransform(),
            // The canvas owns the gesture; the knob stays a focus twin.
            IsHitTestVisible = false,
        };

        knob.PreviewKeyDown += (_, e) =>
        {
            // Left and Down go earlier, Right and Up later.
            var toward = e.Key is VirtualKey.Left or VirtualKey.Down
                ? -15 : e.Key is VirtualKey.Right or VirtualKey.Up ? 15 : 0;
            // Other keys fall through untouched so Tab and activation keep working.
            if (toward == 0) return;
            // Arrow keys are marked handled even when disabled, so they never move focus away from
            // the knob.
            e.Handled = true;
            if (!Enabled) return;

            // The nudge goes ahead only when Nudged returns both minutes; otherwise the key press
            // changes nothing.
            if (Nudged(end, From, To, toward) is not ({ } from, { } to)) return;
            Move(from, to);
            _onDrag(from, to);
            _onRelease(from, to);
        };
        return knob;
    }

    /// <summary>Grows the knob or knobs being held.</summary>
    private void Held(SleepPart? part)
    {
        static void Scale(Button knob, bool held)
        {
            var size = (ScaleTransform)knob.RenderTransform;
            // 1.18 around the centred origin; release restores 1.
            size.ScaleX = size.ScaleY = held ? 1.18 : 1;
        }
        Scale(_moon, part is SleepPart.Bedtime or SleepPart.Night);
        Scale(_sun, part is SleepPart.Wake or SleepPart.Night);
    }

    /// <summary>
    /// Monotonic seconds since boot, unaffected by clock changes, used to time-stamp the grip at
    /// press and at landing.
    /// </summary>
    private static double Seconds => Environment.TickCount64 / 1000.0;

    private void Hover(bool grippable)
    {
        // While gripping it always re-applies the resize cursor; otherwise the cursor is rebuilt
        // only when the hover state changes.
        if (_hovering == grippable && _grip is null) return;
        _hovering = grippable;
        ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(
            _grip is not null ? Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast
            : grippable ? Microsoft.UI.Input.InputSystemCursorShape.Hand
            : Microsoft.UI.Input.InputSystemCursorShape.Arrow);
    }

    private void Pressed(object sender, PointerRoutedEventArgs e)
    {
        if (!Enabled || _grip is not null) return;
        var point = e.GetCurrentPoint(_canvas).Position;
        var width = ActualWidth;
        // Presses that miss every grippable part are left unhandled.
        if (PartAt(point.X, point.Y, width, From, To) is not { } part) return;
        // The grip keeps the part, the starting minutes, the minute under the pointer and the
        // press time, so the landing can be worked out later.
        _grip = new(part, From, To, MinuteAtX(point.X, width), Seconds);
        _canvas.CapturePointer(e.Pointer);  // drag outside still lands
        Held(part);
        Hover(true);
        (part is SleepPart.Wake ? _sun : _moon).Focus(FocusState.Pointer);   // Tab can reach what the pointer grabbed
        e.Handled = true;
    }

    private void LetGo(PointerRoutedEventArgs e)
    {
        if (_grip is not { } grip) return;
        // Cleared first, so a release and a cancel for the same gesture run the rest only once.
        _grip = null;
        _canvas.ReleasePointerCaptures();
        Held(null);
        (int From, int To) landing = grip.Landing(Seconds);
        Move(landing.From, landing.To);
        Hover(true);   // still on the band; a knob hover stays
        e.Handled = true;
        _onRelease(landing.From, landing.To);
    }

    private void Resized(object sender, SizeChangedEventArgs e)
    {
        Layout();
    }

    private void Released(object sender, PointerRoutedEventArgs e)
    {
        LetGo(e);
    }

    private void Canceled(object sender, PointerRoutedEventArgs e)
    {
        LetGo(e);
    }

    /// <summary>
    /// During a grip, feeds the pointer's minute to it and follows the window it gives; otherwise
    /// only shows whether the pointer is over a part that can be gripped.
    /// </summary>
    private void Moved(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_canvas).Position;
        if (_grip is not { } grip)
        {
            Hover(Enabled && PartAt(point.X, point.Y, ActualWidth, From, To) is not null);
            return;
        }
        grip.Move(MinuteAtX(point.X, ActualWidth), Seconds);
        Move(grip.NowFrom, grip.NowTo);
        _onDrag(grip.NowFrom, grip.NowTo);
        e.Handled = true;
    }

    private void Exited(object sender, PointerRoutedEventArgs e)
    {
        // During a grip the captured pointer may leave the band, but the resize cursor must stay.
        if (_grip is null) Hover(false);
    }
}
