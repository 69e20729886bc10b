/*
 * The schedule sheet's day strip: one bar for the whole day with the schedule's windows painted on
 * it, a white handle at each end of each window, a now line and hour marks under it. Blocked
 * windows are lilac on a plain day; for allowed times the day is lilac and the windows are plain.
 * Dragging a handle moves that end in five-minute steps and hands the changed window to set when
 * let go; a click on a part no window covers hands its minute to add, when adding is allowed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.Guard;
using CalneTo.Core.Policy;
using WindowsShapes = Microsoft.UI.Xaml.Shapes;

namespace CalneTo.App.Apps;

/// <summary>The drawn day with a schedule's windows and their handles.</summary>
internal sealed class DayStrip : Grid
{
    const double Inset = 12, BarY = 30, Bar = 28, Handle = 20, Reach = 14;

    readonly List<DailyWindow> _windows;
    readonly bool _blocks;
    readonly int _now;
    readonly Action<int, DailyWindow> _set;
    readonly Action<int>? _add;
    readonly Canvas _canvas = new() { Height = 84, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
    /// <summary>The window and end being dragged (true for its start), or null between drags.</summary>
    (int Index, bool Start)? _grip;

    /// <summary>
    /// Draws the windows with the total above the bar. set hears a window once its handle is let
    /// go; add, when not null, hears the minute of a click outside every window.
    /// </summary>
    public DayStrip(IReadOnlyList<DailyWindow> windows, bool blocks, int now, string total,
        Action<int, DailyWindow> set, Action<int>? add)
    {
        (_windows, _blocks, _now, _set, _add) = ([.. windows], blocks, now, set, add);
        var label = Kit.Text(total, "SXLabel", "SXText2Brush");
        AutomationProperties.SetName(this, total);
        Children.Add(_canvas);
        Children.Add(label);
        _canvas.PointerPressed += Pressed;
        _canvas.PointerMoved += Moved;
        _canvas.PointerReleased += Released;
        _canvas.PointerCanceled += (_, _) => _grip = null;
        SizeChanged += (_, _) => Draw();
    }

    double X(int minute) => Inset + minute / 1440.0 * Math.Max(ActualWidth - 2 * Inset, 0);

    /// <summary>The minute under x, in five-minute steps, within the day.</summary>
    int MinuteAt(double x)
    {
        var span = Math.Max(ActualWidth - 2 * Inset, 1);
        var minute = (int)Math.Round((x - Inset) / span * 1440 / ScheduleDraft.Step) * ScheduleDraft.Step;
        return Math.Clamp(minute, 0, 1440);
    }

    void Draw()
    {
        _canvas.Children.Clear();
        _canvas.Width = ActualWidth;
        if (ActualWidth <= 0) return;
        string day = _blocks ? "SXSunkBrush" : "SXBrandBrush", marked = _blocks ? "SXBrandBrush" : "SXSunkBrush";
        Add(new WindowsShapes.Rectangle { Width = X(1440) - X(0), Height = Bar, RadiusX = 8, RadiusY = 8, Fill = Theme.Get(day) }, X(0), BarY);
        foreach (var piece in ScheduleDraft.Union(_windows))
            Add(new WindowsShapes.Rectangle { Width = Math.Max(X(piece.To) - X(piece.From), 2), Height = Bar, RadiusX = 6, RadiusY = 6, Fill = Theme.Get(marked) }, X(piece.From), BarY);
        Add(new WindowsShapes.Rectangle { Width = 2, Height = Bar + 8, Fill = Theme.Get("SXTextBrush") }, X(_now) - 1, BarY - 4);
        foreach (var window in _windows)
            foreach (var end in new[] { window.From, window.To == 0 ? 1440 : window.To })
                Add(new WindowsShapes.Ellipse
                {
                    Width = Handle, Height = Handle, Fill = Theme.Get("SXSurfaceBrush"),
                    Stroke = Theme.Get("SXLineBrush"), StrokeThickness = 1,
                }, X(end) - Handle / 2, BarY + (Bar - Handle) / 2);
        for (var hour = 0; hour <= 24; hour += 6)
        {
            var mark = Kit.Text($"{hour:00}:00", "SXCaption", "SXText3Brush");
            Add(mark, Math.Clamp(X(hour * 60) - 18, 0, Math.Max(ActualWidth - 36, 0)), BarY + Bar + 6);
        }
    }

    void Add(UIElement part, double x, double y)
    {
        Canvas.SetLeft(part, x);
        Canvas.SetTop(part, y);
        _canvas.Children.Add(part);
    }

    void Pressed(object sender, PointerRoutedEventArgs e)
    {
        var x = e.GetCurrentPoint(_canvas).Position.X;
        for (var i = 0; i < _windows.Count; i++)
        {
            var w = _windows[i];
            if (Math.Abs(X(w.From) - x) <= Reach) _grip = (i, true);
            else if (Math.Abs(X(w.To == 0 ? 1440 : w.To) - x) <= Reach) _grip = (i, false);
            if (_grip is not null)
            {
                _canvas.CapturePointer(e.Pointer);
                e.Handled = true;
                return;
            }
        }
        var minute = MinuteAt(x) % 1440;
        if (_add is not null && !_windows.Any(w => w.Minutes.Contains(minute)))
        {
            e.Handled = true;
            _add(minute);
        }
    }

    void Moved(object sender, PointerRoutedEventArgs e)
    {
        if (_grip is not { } grip) return;
        var (index, start) = grip;
        var minute = MinuteAt(e.GetCurrentPoint(_canvas).Position.X) % 1440;
        var w = _windows[index];
        _windows[index] = start ? new DailyWindow(minute, w.To) : new DailyWindow(w.From, minute);
        Draw();
        e.Handled = true;
    }

    void Released(object sender, PointerRoutedEventArgs e)
    {
        if (_grip is not { Index: var index }) return;
        _grip = null;
        _canvas.ReleasePointerCaptures();
        e.Handled = true;
        _set(index, _windows[index]);
    }
}
