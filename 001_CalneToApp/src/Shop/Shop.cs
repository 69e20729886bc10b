/*
 * Shows a square product preview that turns pointer input into either a tap or a drag. A drag is
 * passed to a RigTurntable and ends with a release speed taken from the last few pointer samples.
 * A panel places tiles in equal-width columns whose count comes from the available width, using
 * the same column math when measuring and when arranging.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Kip;
using Windows.Foundation;

namespace CalneTo.App.Shop;

/// <summary>Rig の展示。ドラッグで回転し、タップで開く。</summary>
internal sealed class HeroBox : Grid
{
    private readonly RigView _ember;
    private readonly RigTurntable _turntable;
    private readonly Action _tap;
    private Point _start;
    private bool _dragging, _pressed;
    /// <summary>
    /// Keeps up to six (X, tick ms) drag samples, oldest first; End reads the oldest and newest.
    /// </summary>
    private readonly Queue<(double X, long Ms)> _recent = [];

    public HeroBox(RigView ember, RigTurntable turntable, Action tap)
    {
        _ember = ember; _turntable = turntable; _tap = tap;
        ember.HorizontalAlignment = HorizontalAlignment.Left;
        ember.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(ember);
        Background = Theme.Clear;
        AutomationProperties.SetName(this, KipWords.MirrorEmber);
        AutomationProperties.SetHelpText(this, KipWords.MirrorHint);
        SizeChanged += (_, e) => Lay(e.NewSize.Width, e.NewSize.Height);

        PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            _pressed = true; _dragging = false;
            _start = e.GetCurrentPoint(this).Position;
            _recent.Clear();
            CapturePointer(e.Pointer);
            e.Handled = true;
        };
        PointerMoved += (_, e) =>
        {
            if (!_pressed) return;
            var p = e.GetCurrentPoint(this).Position;
            var dx = p.X - _start.X;
            var dy = p.Y - _start.Y;
            // Movement within 6 px of the press point (36 is 6 squared) is ignored, so a small
            // wobble still counts as a tap.
            if (!_dragging && dx * dx + dy * dy < 36) return;
            if (!_dragging) { _dragging = true; _turntable.Began(); }
            // dx is the total offset from the press point, not the change since the last move.
            _turntable.Moved(dx);
            _recent.Enqueue((p.X, Environment.TickCount64));
            while (_recent.Count > 6) _recent.Dequeue();
            _ember.Turned();
        };
        PointerReleased += (_, e) =>
        {
            if (!_pressed) return;
            _pressed = false;
            ReleasePointerCapture(e.Pointer);
            if (_dragging) End(e.GetCurrentPoint(this).Position.X);
            else _tap();
            e.Handled = true;
        };
        PointerCaptureLost += (_, _) =>
        {
            if (!_pressed) return;
            _pressed = false;
            // If capture is lost before release, the drag ends at the last sampled X, or at the
            // start X if there are no samples; a press that never became a drag fires no tap.
            if (_dragging) End(_recent.Count > 0 ? _recent.Last().X : _start.X);
        };
    }

    private void End(double x)
    {
        _dragging = false;
        double pxPerSec = 0;
        if (_recent.Count >= 2)
        {
            var a = _recent.Peek();
            long now = Environment.TickCount64;
            // Speed counts only if the newest sample is under 120 ms old, so a drag held still
            // before release ends at zero; e.g. oldest sample 100 ms ago at X=50 and x=250 gives
            // 200/0.1 = 2000 px/s.
            if (now - a.Ms > 0 && now - _recent.Last().Ms < 120)
                pxPerSec = (x - a.X) / ((now - a.Ms) / 1000.0);
        }
        _turntable.Ended(pxPerSec);
        _ember.Turned();
    }

    private void Lay(double w, double h)
    {
        // The side is the smaller dimension capped at 400, and margins centre it; e.g. 600x300
        // gives s=300, left 150, top 0.
        var s = Math.Min(Math.Min(w, h), 400);
        if (s <= 0) return;
        _ember.Width = _ember.Height = s;
        _ember.Margin = new Thickness((w - s) / 2, (h - s) / 2, 0, 0);
    }
}

/// <summary>親が測った利用可能幅で列数を選ぶ。列方向と行方向のトラック間隔は別々。</summary>
internal sealed class TileGrid : Panel
{
    private const double Min   = 116;
    private const double Across = 14;
    private const double Down   = 16;

    private (int Cols, double W) Layout(double width)
    {
        // Width 376 gives (376+14)/(116+14) = 3 columns and tile (376-28)/3 = 116; below Min, one
        // column fills the whole width.
        var cols = Math.Max(1, (int)Math.Floor((width + Across) / (Min + Across)));
        return (cols, (width - Across * (cols - 1)) / cols);
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        // An unbounded width falls back to 376, which fits three columns.
        var width = double.IsInfinity(available.Width) ? 376 : available.Width;
        var (cols, tile) = Layout(width);
        double y = 0, row = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Windows.Foundation.Size(tile, double.PositiveInfinity));
            row = Math.Max(row, Children[i].DesiredSize.Height);
            // Each row is as tall as its tallest tile; the Down gap goes between rows, never after
            // the last.
            if (i % cols == cols - 1 || i == Children.Count - 1) { y += row + (i < Children.Count - 1 ? Down : 0); row = 0; }
        }
        return new Windows.Foundation.Size(width, y);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
    {
        var (cols, tile) = Layout(final.Width);
        double y = 0, row = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            int c = i % cols;
            row = Math.Max(row, Children[i].DesiredSize.Height);
            // Tiles are top-aligned in their row at their own desired height, stepping across by
            // tile width plus the Across gap.
            Children[i].Arrange(new Windows.Foundation.Rect(c * (tile + Across), y, tile, Children[i].DesiredSize.Height));
            if (c == cols - 1) { y += row + Down; row = 0; }
        }
        return final;
    }
}
