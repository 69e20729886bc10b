/*
 * Draws a horizontal row of plant stages in equal star columns. Each column has a plant in a
 * fixed-height box, a gap for the track and a label. A canvas spanning every column holds the
 * track bar and dots, and Draw rebuilds it from a time value. Draw sets each plant's scale and
 * opacity from how long ago its LitAt moment passed. It fills the bar up to the last reached step,
 * plus the _along fraction while the final step is still ahead. A resize redraws at the last time
 * given, because the track geometry depends on ActualWidth.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.Core.Garden;

namespace CalneTo.App.Garden;

sealed class GrowthLine : Grid {
    const double PlantWidth = 34, DotRoom = 22;

    readonly IReadOnlyList<(PlantStage Stage, string Label, bool Ahead)> _steps;
    readonly double _along;
    readonly double _box;
    readonly List<(FrameworkElement Plant, ScaleTransform Scale)> _plants = [];
    readonly Canvas _track = new() { IsHitTestVisible = false };
    /// <summary>
    /// Starts far past every animation moment, so a resize before the first Draw call shows the
    /// finished state.
    /// </summary>
    double _time = 1e6;

    public GrowthLine(IReadOnlyList<(PlantStage Stage, string Label, bool Ahead)> steps, double along) {
        _steps = steps;
        _along = along;
        // Box height scales with the tallest stage. For example, a tallest height of 20 gives 34 ×
        // 120 / 120 = 34, and no steps gives 34 × 100 / 120 = 28.33, rounded to 28.
        _box = Math.Round(PlantWidth * (100 + (steps.Count == 0 ? 0 : steps.Max(s => PlantStages.Height(s.Stage)))) / 120, MidpointRounding.AwayFromZero);
        int reached = LastReached;
        Children.Add(_track);
        // A column span must be at least 1, even when there are no steps and so no columns.
        SetColumnSpan(_track, Math.Max(steps.Count, 1));
        for (int i = 0; i < steps.Count; i++) {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Negative side margins let a column's content reach 6 px into its neighbours.
            StackPanel column = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(-6, 0, -6, 0) };
            FrameworkElement plant = PlantArt.Framed(steps[i].Stage, PlantWidth, false, false);
            // Pivots at the bottom centre, so a plant grows up from its base.
            ScaleTransform scale = new() { CenterX = PlantWidth / 2, CenterY = plant.Height };
            plant.RenderTransform = scale;
            Grid box = new() { Height = _box, Width = PlantWidth };
            plant.VerticalAlignment = VerticalAlignment.Bottom;
            box.Children.Add(plant);
            column.Children.Add(box);
            column.Children.Add(new Border { Height = DotRoom });
            bool here = i == reached;
            TextBlock name = GardenKit.Nunito(steps[i].Label, here ? 12.5 : 12, here ? FontWeights.Black : FontWeights.ExtraBold, GardenKit.B(here ? "SXLeafInkBrush" : "SXText3Brush"), false);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            column.Children.Add(name);
            SetColumn(column, i);
            Children.Add(column);
            _plants.Add((plant, scale));
        }
        SizeChanged += (_, _) => Draw(_time);
    }

    /// <summary>
    /// Returns the index of the last step that is not Ahead. It returns 0 when no step is reached
    /// or there are no steps, so the first label is then emphasised.
    /// </summary>
    int LastReached {
        get {
            int last = 0;
            for (int i = 0; i < _steps.Count; i++)
                if (!_steps[i].Ahead) last = i;
            return last;
        }
    }

    public void Draw(double time) {
        _time = time;
        int count = _steps.Count;
        int reached = LastReached;
        bool growing = count > 0 && _steps[count - 1].Ahead;
        // For example, reached 2 with _along 0.4 gives a progress of 2.4, so the fill stops 40% of
        // the way from the third dot to the fourth.
        double progress = reached + (growing ? GardenMotion.Clamp(_along) : 0);
        for (int i = 0; i < count; i++) {
            // The ramp runs over 380 time units, starting at this step's LitAt moment.
            double lit = GardenMotion.Clamp((time - PotSheetTimes.LitAt(i)) / 380);
            // Ahead plants stay at full size. Reached plants that are not yet lit wait at 0.86,
            // then pop, and the current step gets an extra 1.08.
            double scale = _steps[i].Ahead ? 1 : lit > 0 ? GardenMotion.Pop(lit) * (i == reached ? 1.08 : 1) : 0.86;
            _plants[i].Scale.ScaleX = _plants[i].Scale.ScaleY = scale;
            // Opacity reaches full during the first 30% of the ramp. For example, lit 0.15 gives
            // 0.3 + 0.7 × 0.5 = 0.65.
            _plants[i].Plant.Opacity = _steps[i].Ahead ? 0.32 : lit > 0 ? 0.3 + 0.7 * GardenMotion.Clamp(lit / 0.3) : 0.3;
        }
        _track.Children.Clear();
        double width = ActualWidth;
        // Before layout the width is 0 and nothing is drawn. The SizeChanged handler redraws once
        // a width exists.
        if (count == 0 || width <= 0) return;
        // Dots sit at column centres. y is the middle of the 22 px gap under the plant box.
        double cell = width / count, y = _box + 11, start = cell / 2, end = cell * (count - 0.5);
        if (count > 1) {
            _track.Children.Add(Bar(start, end, y, GardenKit.B("SXSunkBrush")));
            // The fill waits until time 820, then advances one cell per 120 units, never past
            // progress. For example, time 1000 gives 1.5 cells.
            double filled = Math.Min(Math.Max((time - 820) / 120, 0), progress);
            if (filled > 0) _track.Children.Add(Bar(start, start + cell * filled, y, PlantArt.Paint(0x7DB82Fu, 1)));
        }
        for (int i = 0; i < count; i++) {
            double x = cell * (i + 0.5);
            // Steps still ahead get a hollow ring.
            if (_steps[i].Ahead) {
                _track.Children.Add(Dot(x, y, 7, GardenKit.B("SXSurfaceBrush"), GardenKit.B("SXLineBrush"), 2.5));
            } else {
                double lit = GardenMotion.Clamp((time - PotSheetTimes.LitAt(i)) / 380);
                double r = (i == reached ? 8.5 : 6.5) * (lit > 0 ? GardenMotion.Pop(lit) : 0.85);
                // A surface-coloured disc 3 px wider is added first, so a gap of background
                // separates the dot from the track bar.
                _track.Children.Add(Dot(x, y, r + 3, GardenKit.B("SXSurfaceBrush"), null, 0));
                _track.Children.Add(Dot(x, y, r, lit > 0 ? PlantArt.Paint(0x7DB82Fu, 1) : GardenKit.B("SXSunkBrush"), null, 0));
            }
        }
    }

    static Line Bar(double from, double to, double y, Brush brush) => new() {
        X1 = from, X2 = to, Y1 = y, Y2 = y,
        Stroke = brush, StrokeThickness = 6,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
    };

    /// <summary>
    /// Places the ellipse by its centre, offsetting left and top by r.
    /// </summary>
    static Ellipse Dot(double x, double y, double r, Brush fill, Brush? stroke, double thickness) {
        Ellipse dot = new() { Width = 2 * r, Height = 2 * r, Fill = fill };
        if (stroke is not null) {
            dot.Stroke = stroke;
            dot.StrokeThickness = thickness;
        }
        Canvas.SetLeft(dot, x - r);
        Canvas.SetTop(dot, y - r);
        return dot;
    }
}
