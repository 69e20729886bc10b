/*
 * Draws a challenge's day ribbon onto a canvas in layers: the week band, today's disc, the
 * segments between days, the day marks, the ember and then the captions. Later children stack
 * above earlier ones, so this order puts marks over the band and lines. Each redraw clears the
 * canvas and rebuilds everything from the ribbon data. Days are numbered from 1, so Marks[day - 1]
 * is a day's mark and X turns a day number into its horizontal centre. Only the ember view is kept
 * between redraws.
 */
using System;
using System.Linq;
using CalneTo.Core.Challenges;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.App.Shell;
using Windows.Foundation;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace CalneTo.App.Challenges;

/// <summary>
/// Drawn, not laid out: every mark and every line between them is
/// <see cref="Canvas.SetLeft"/>-positioned against the size the card
/// was actually given, so the days fill the width whichever page is
/// showing it and re-fit the moment the window changes.
/// </summary>
internal sealed class RibbonView : Grid
{
    // Pad keeps the first and last days off the card's edges; Line is
    // the height the days sit on; LabelTop is where the captions go;
    // ViewHeight is the height of the whole view.
    private const double Pad = 10, Line = 74, LabelTop = 92, ViewHeight = 116;

    private readonly ChallengeRibbon _ribbon;
    private readonly EmberMood _mood;
    private readonly EmberStage _stage;
    private EmberView? _ember;
    private readonly Canvas _canvas = new();

    public RibbonView(ChallengeRibbon ribbon, EmberMood mood, EmberStage stage, string summary)
    {
        _ribbon = ribbon;
        _mood = mood;
        _stage = stage;
        Height = ViewHeight;
        Children.Add(_canvas);

        AutomationProperties.SetName(this, summary);
        SizeChanged += (_, e) =>
        {
            // Drawing starts only here, so nothing appears until a layout gives a width that
            // differs from the last one by more than half a pixel; height-only changes never
            // redraw.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5)
                Draw(e.NewSize.Width);
        };
    }

    private static Brush B(string key) => Theme.Get(key);

    private void Draw(double width)
    {
        _canvas.Children.Clear();
        int n = _ribbon.Marks.Count;
        // The canvas is already cleared at this point, so an empty ribbon or a card narrower than
        // 40 leaves it blank rather than showing the old drawing.
        if (n == 0 || width < 40) return;

        // Spreads the days evenly between the pads. For example, width 330 with 11 days gives step
        // 31, so X(1) = 10 and X(11) = 310. A single day is centred instead.
        double step = n > 1 ? (width - 2 * Pad) / (n - 1) : 0;
        double X(int day) => n <= 1 ? width / 2 : Pad + (day - 1) * step;
        // Scales the marks to the spacing, with 32 px treated as full size: a step of 31 gives s ≈
        // 0.97, and 31 days in 330 px gives 0.32, which is raised to 0.35.
        double s = Math.Clamp(step / 32, 0.35, 1);

        // The day marked as today, if the ribbon has one.
        int? today = _ribbon.Marks.Select((m, i) => (m, i))
            .Where(t => t.m == RibbonMark.Today)
            .Select(t => (int?)(t.i + 1)).FirstOrDefault();

        // 1. The band: a quiet wash behind the days it covers, labelled once.
        if (_ribbon.Band is { } band)
        {
            // The wash runs 14*s + 4 beyond the centres of the band's first and last days; r is
            // also its right edge for the label.
            double l = X(band.From) - 14 * s - 4, r = X(band.To) + 14 * s + 4;
            var wash = new Rectangle { Width = r - l, Height = 28, RadiusX = 14, RadiusY = 14 };
            wash.Fill = B("SXSunkBrush"); wash.Opacity = 0.8;
            Put(wash, l, Line - 14);
            var label = Kit.Text(Lang.T("The last week").ToUpperInvariant(), "SXOverline", "SXText3Brush");
            label.TextWrapping = TextWrapping.NoWrap;
            // The label is measured before it is placed, so its right edge can line up with the
            // wash.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Put(label, r - label.DesiredSize.Width, 32);
        }

        // 2. A tinted disc behind today's mark.
        if (today is { } top)
        {
            double d = 52;
            var disc = new Ellipse { Width = d, Height = d };
            disc.Fill = B("SXBrandTintBrush"); disc.Opacity = 0.7;
            // The disc is centred on today's x, sitting 18 above the line.
            Put(disc, X(top) - d / 2, Line - d / 2 - 18);
        }

        // 3. The path between the days. The passed stretches are a
        //    continuous thick leaf line; a missed day reads as
        //    catch-up (dashed), not as failure.
        for (int d = 1; d < n; d++)
        {
            // Segment d joins day d to day d + 1. It counts as passed only if one run covers both
            // days, so a run from 3 to 5 thickens segments 3 and 4.
            bool passed = _ribbon.Runs.Any(r => d >= r.From && d + 1 <= r.To);
            // Marks is zero-based, so Marks[d] is day d + 1: the segment leading into a missed
            // day is the one dashed.
            bool missed = _ribbon.Marks[d] == RibbonMark.Missed;
            var seg = new Line
            {
                X1 = X(d), Y1 = Line, X2 = X(d + 1), Y2 = Line,
                Stroke = passed ? B("SXLeafBrush") : B("SXLineBrush"),
                StrokeThickness = passed ? Math.Max(4 * s, 2) : missed ? 1.5 : 2
            };
            if (missed) seg.StrokeDashArray = new DoubleCollection { 2, 3 };
            _canvas.Children.Add(seg);
        }

        // 4. The days.
        for (int day = 1; day <= n; day++)
        {
            var mark = _ribbon.Marks[day - 1];
            FrameworkElement el = mark switch
            {
                RibbonMark.Kept => Dot(14 * s, B("SXLeafBrush"), null),
                RibbonMark.Seed => Seed(22 * s),
                RibbonMark.Today => Today(24),
                RibbonMark.Missed => Dot(11 * s, B("SXSurfaceBrush"), B("SXDisabledBrush")),
                RibbonMark.Off => Dot(8 * s, B("SXDisabledBrush"), null),
                _ => Dot(8 * s, B("SXLineBrush"), null)
            };
            // Every builder sets Width and Height explicitly, which lets each mark be centred on
            // its day. Today stays 24 however tightly the days are packed.
            Put(el, X(day) - el.Width / 2, Line - el.Height / 2);
        }

        // 5. The ember stands over its day; it is created the first time it is needed.
        if (_ribbon.EmberDay is { } e)
        {
            // Clear has already detached the ember, so the same view can be re-added. The clamp
            // keeps its 48 px width inside the card.
            _ember ??= new EmberView(48, _mood, _stage, default, default, false, 1, false);
            Put(_ember, Math.Clamp(X(e) - 24, 0, Math.Max(width - 48, 0)), 9);
        }

        // 6. Labels: the first and last hang inward from their marks,
        //    the others are centred, all clamped inside the card.
        double reach = double.NegativeInfinity;
        foreach (var label in _ribbon.Labels)
        {
            string ink = label.Tone == RibbonTone.Today ? "SXBrandInkBrush" :
                label.Tone == RibbonTone.Done ? "SXLeafInkBrush" : "SXText2Brush";
            var el = Kit.Nunito(label.Text, 13, FontWeights.Black, ink);
            el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = el.DesiredSize.Width, x = X(label.Day);
            // For example, a first-day label 40 wide at X = 10 starts at 4 and reaches to the
            // right; a last-day label ends 6 past its mark.
            x = label.Day == 1 ? x - 6 : label.Day == n ? x + 6 - w : x - w / 2;
            x = Math.Clamp(x, 0, Math.Max(width - w, 0));
            // Labels are placed in list order, and reach is the right edge of the last one placed.
            // With reach at 44, the next label must start at 52 or beyond, or it is skipped.
            if (x >= reach + 8) // two captions the card cannot both fit just drop the later
            {
                Put(el, x, LabelTop);
                reach = x + w;
            }
        }
    }

    private void Put(FrameworkElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        _canvas.Children.Add(e);
    }

    /// <summary>
    /// The size never drops below 4, and with no edge no stroke is drawn.
    /// </summary>
    private static FrameworkElement Dot(double size, Brush fill, Brush? edge) =>
        new Ellipse { Width = Math.Max(size, 4), Height = Math.Max(size, 4), Fill = fill, Stroke = edge, StrokeThickness = edge is null ? 0 : 1.5 };

    private static FrameworkElement Seed(double size)
    {
        size = Math.Max(size, 8);
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new Ellipse { Fill = B("SXSunTintBrush"), Stroke = B("SXSunEdgeBrush"), StrokeThickness = 1.5 });
        // Below 14 px the sprout glyph is left out and only the tinted disc shows.
        if (size >= 14)
        {
            var glyph = ChallengesKit.Sprout(size * 0.55, B("SXSunInkBrush"));
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(glyph);
        }
        return grid;
    }

    private static FrameworkElement Today(double size)
    {
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new Ellipse { Fill = B("SXSurfaceBrush"), Stroke = B("SXBrandBrush"), StrokeThickness = 3 });
        // The fixed 9 px dot sits centred inside the stretched ring.
        grid.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = B("SXBrandBrush") });
        return grid;
    }
}
