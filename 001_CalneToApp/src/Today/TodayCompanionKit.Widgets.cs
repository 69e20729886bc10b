/*
 * Static factories build ready WinUI elements from data and callbacks, and the caller places them.
 * GuardArc draws five arc paths on a canvas and can pass the lit ones back through a list the
 * caller owns. Burst splits facts into two columns on either side of the centre and builds each
 * chip with Tag. It then starts Play without waiting, so the canvas is returned while every chip
 * is still invisible, and the reveal runs on its own delays and tweens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Today;
using Windows.Foundation;

namespace CalneTo.App.Today;

// The hub's hero controls.
//
//   MeterButton   the level meter wrapped in a plain button with an info
//                 glyph beside it; clicking it opens the level details.
//
//   Bell          the notification bell: a 24px bell glyph in a 36x30 box
//                 and, when there is something unread, a count badge inset
//                 top|right that pops in over 320ms.
//
//   GuardArc      the hero VISUAL — a half-donut of five segments. Lit
//                 segments are leaf green and, when they are tracked, get a
//                 sunk plate beneath; locked ones are tinted with the sun.
public static class TodayCompanionKit
{
    /// <summary>
    /// A comma-separated family list works as a font fallback: the second family is used where the
    /// first is not installed.
    /// </summary>
    const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";

    /// <summary>
    /// `on` only feeds the accessible name. `meter` becomes a child of the row, so it must not
    /// already have a parent, because a XAML element can sit in only one tree.
    /// </summary>
    public static Button MeterButton(FrameworkElement meter, int on, Action open)
    {
        StackPanel row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        row.Children.Add(meter);

        FontIcon info = new FontIcon
        {
            Glyph = "\uE76C",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            FontFamily = new FontFamily(Icons),
            Foreground = Theme.Get("SXText3Brush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(info);

        Button button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = row,
            Padding = new Thickness(6, 4, 6, 4),
            CornerRadius = new CornerRadius(10)
        };
        // Screen readers announce this name instead of trying to read the meter's visuals.
        AutomationProperties.SetName(button, TodayWords.LevelButtonName(on));
        button.Click += (_, _) => open();
        return button;
    }

    public static Button Bell(int? unread, Action open)
    {
        // The 24px glyph is pinned bottom-left, which leaves the top-right corner of the box free
        // for the badge to overlap.
        Grid icon = new Grid { Width = 36, Height = 30 };
        icon.Children.Add(new FontIcon
        {
            Glyph = "\uEA8F",
            FontSize = 19,
            FontFamily = new FontFamily(Icons),
            Foreground = Theme.Get("SXText2Brush"),
            Width = 24, Height = 24,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom
        });

        // When Count returns null, no badge is built and no pop animation runs, so the bell is
        // left bare.
        string badge = InboxBell.Count(unread);
        if (badge is not null)
        {
            // MinWidth 18 with radius 9 gives a circle for one character and a pill that widens
            // for longer text. The 2px page-coloured ring separates the badge from the glyph
            // behind it.
            Border dot = new Border
            {
                MinWidth = 18, Height = 18,
                Padding = new Thickness(5, 0, 5, 0),
                CornerRadius = new CornerRadius(9),
                Background = Theme.Get("SXCoralBrush"),
                BorderBrush = Theme.Get("SXPageBrush"),
                BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = badge,
                    FontFamily = (FontFamily)Application.Current.Resources["SXTextBlackFont"],
                    FontWeight = FontWeights.Black,
                    FontSize = 11,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0)
                }
            };
            icon.Children.Add(dot);

            Microsoft.UI.Xaml.Media.ScaleTransform grow = new Microsoft.UI.Xaml.Media.ScaleTransform();
            dot.RenderTransform = grow;
            // The origin at the centre makes the badge grow from its middle. Math.Max stops the
            // scale from dropping below zero, which would mirror the badge.
            dot.RenderTransformOrigin = new Point(0.5, 0.5);
            Tween.Run(320, Curve.Pop, p => grow.ScaleX = grow.ScaleY = Math.Max(p, 0));
        }

        Button button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = icon,
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The name depends on `unread`, while the tooltip is the same for every count.
        AutomationProperties.SetName(button, InboxBell.Name(unread));
        ToolTipService.SetToolTip(button, InboxBell.Tip);
        button.Click += (_, _) => open();
        return button;
    }

    public static FrameworkElement GuardArc(int on, int warriorLocked,
        double width, double height, List<UIElement>? lit = null)
    {
        Canvas canvas = new Canvas { Width = width, Height = height, IsHitTestVisible = false };
        // The centre sits at the bottom middle, so angles from π to 2π trace the upper half. For
        // example, width 240 and height 130 give r = min(120, 130) - 10 = 110, and the 10px inset
        // leaves room for half of the 16px stroke.
        double cx = width / 2, cy = height;
        double r = Math.Min(width / 2, height) - 10;

        // Builds one open arc from angle a0 to a1. A clockwise sweep in y-down screen coordinates
        // runs over the top, left to right, and each span is well under π, so the small-arc
        // default is right.
        Microsoft.UI.Xaml.Shapes.Path Segment(double a0, double a1, Microsoft.UI.Xaml.Media.Brush ink)
        {
            PathFigure figure = new PathFigure
            {
                StartPoint = new Point(cx + r * Math.Cos(a0), cy + r * Math.Sin(a0)),
                IsClosed = false
            };
            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1)),
                Size = new Size(r, r),
                SweepDirection = SweepDirection.Clockwise
            });
            return new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = new Microsoft.UI.Xaml.Media.PathGeometry { Figures = { figure } },
                Stroke = ink,
                StrokeThickness = 16,
                StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round
            };
        }

        // Each of the five slots spans π/5 rad (36°), and 0.06 rad is trimmed from it, half at
        // each end. Slot 0 therefore runs from π+0.03 to about π+0.598.
        const double gap = 0.06;
        for (int segment = 0; segment < 5; segment++)
        {
            double a0 = Math.PI + segment * Math.PI / 5 + gap / 2;
            double a1 = Math.PI + (segment + 1) * Math.PI / 5 - gap / 2;
            // The lit test comes first, so a segment that is both lit and locked shows as lit.
            // With on=2 and warriorLocked=1, segments 0 and 1 are leaf, 2 and 3 are sunk, and 4 is
            // sun-tinted.
            Microsoft.UI.Xaml.Media.Brush ink = segment < on ? Theme.Get("SXLeafBrush")
                : segment < 5 - warriorLocked ? Theme.Get("SXSunkBrush")
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(((Microsoft.UI.Xaml.Media.SolidColorBrush)Theme.Get("SXSunBrush")).Color)
                {
                    Opacity = 0.55
                };
            if (lit is not null && segment < on)
            {
                // The plate is added before the coloured path because canvas children paint in
                // insertion order, so it draws underneath.
                canvas.Children.Add(Segment(a0, a1, Theme.Get("SXSunkBrush")));
            }
            Microsoft.UI.Xaml.Shapes.Path moon = Segment(a0, a1, ink);
            canvas.Children.Add(moon);
            if (lit is not null && segment < on)
            {
                // Only the leaf-coloured paths go into the caller's list, never the plates. Plates
                // exist only when a list is supplied.
                lit.Add(moon);
            }
        }
        return canvas;
    }

    /// <summary>
    /// The discard arm gives any other enum value a default glyph.
    /// </summary>
    static string FactGlyph(FactGlyph glyph) => glyph switch
    {
        CalneTo.Core.Today.FactGlyph.Flame => "\uECAD",
        CalneTo.Core.Today.FactGlyph.Trophy => "\uE9F9",
        CalneTo.Core.Today.FactGlyph.Shield => "\uEA18",
        _ => "\uE7BF"
    };

    public static Canvas Burst(IReadOnlyList<TodayFact> facts, double box, double boxHeight,
        double ember = 190, double gap = 32, double tagWidth = 132)
    {
        Canvas canvas = new Canvas { Width = box, Height = boxHeight, IsHitTestVisible = false };
        // The Raw view keeps the decorative chips out of the regular accessibility tree.
        AutomationProperties.SetAccessibilityView(canvas, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        // This is the distance from the box centre to each column centre. With the defaults it is
        // 190*0.38 + 32 + 66 = 170.2.
        double offset = ember * 0.38 + gap + tagWidth / 2;

        List<(FrameworkElement, Microsoft.UI.Xaml.Media.CompositeTransform, bool, int)> tags = new();
        foreach (bool left in new[] { true, false })
        {
            StackPanel column = new StackPanel { Spacing = 20, Width = tagWidth };
            // Even-index facts fill the left column and odd ones the right, so the facts alternate
            // sides in order.
            for (int index = left ? 0 : 1; index < facts.Count; index += 2)
            {
                (FrameworkElement tag, Microsoft.UI.Xaml.Media.CompositeTransform move) = Tag(facts[index], left, index);
                tag.HorizontalAlignment = left ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                // The first pair sits flush, and every later chip is pulled 8px toward the centre.
                tag.Margin = index < 2 ? new Thickness(0)
                    : left ? new Thickness(0, 0, 8, 0) : new Thickness(8, 0, 0, 0);
                column.Children.Add(tag);
                tags.Add((tag, move, left, index));
            }
            // A side with no facts is skipped, for example the right side when there is only one
            // fact, so no empty panel is positioned.
            if (column.Children.Count == 0)
            {
                continue;
            }
            double centerX = box / 2 + (left ? -offset : offset);
            // The left column sits 6px above the middle and the right one 6px below, so the two
            // sides are slightly staggered.
            double centerY = boxHeight / 2 + (left ? -6 : 6);
            // The extra 8px goes on the outer side only, where the seal overhangs by 7, so the
            // inner edge stays at centerX ± tagWidth/2. For a 600-wide box with defaults, the left
            // column starts at 129.8 - 66 - 8 = 55.8, is 140 wide and ends at 195.8.
            Canvas.SetLeft(column, centerX - tagWidth / 2 + (left ? -8 : 0));
            column.Width = tagWidth + 8;
            // The column's height is known only after layout, so its top is recomputed on every
            // size change to keep it centred on centerY.
            column.SizeChanged += (_, e) => Canvas.SetTop(column, centerY - e.NewSize.Height / 2);
            canvas.Children.Add(column);
        }
        // Sorting by index makes the reveal alternate left and right in fact order. Play is not
        // awaited, so Burst returns right away with all chips at opacity 0.
        Play(tags.OrderBy(t => t.Item4).Select(t => (t.Item1, t.Item2, t.Item3, t.Item4)).ToList());
        return canvas;
    }

    // A fact chip: bold Fredoka value over a Nunito label, a 4px progress
    // bar when the fact has progress, and an icon seal hanging off the
    // outer corner.
    static (FrameworkElement Root, Microsoft.UI.Xaml.Media.CompositeTransform Transform) Tag(
        TodayFact fact, bool left, int index)
    {
        StackPanel stack = new StackPanel
        {
            Spacing = 1,
            HorizontalAlignment = left ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        TextBlock value = Kit.Fredoka(fact.Value, 17, "SXTextBrush");
        value.TextAlignment = left ? TextAlignment.Right : TextAlignment.Left;
        value.HorizontalAlignment = stack.HorizontalAlignment;
        stack.Children.Add(value);
        // An empty label adds no TextBlock, so the chip shrinks to the value and any bar.
        if (fact.Label.Length > 0)
        {
            TextBlock label = Kit.Nunito(fact.Label, 11.5, FontWeights.Bold, "SXText3Brush", true);
            label.MaxLines = 2;
            label.TextAlignment = value.TextAlignment;
            label.HorizontalAlignment = stack.HorizontalAlignment;
            stack.Children.Add(label);
        }
        if (fact.Progress is double progress)
        {
            Grid bar = new Grid { Height = 4, MinWidth = 64, Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
            bar.Children.Add(new Border { CornerRadius = new CornerRadius(2), Background = Theme.Get("SXBrandTintBrush") });
            Border fill = new Border
            {
                CornerRadius = new CornerRadius(2),
                Background = Theme.Get("SXBrandBrush"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 4
            };
            bar.Children.Add(fill);
            // The fill tracks the bar's laid-out width: a 100px bar at 0.25 gives 25px. The 4px
            // floor keeps a tiny value visible as a rounded dot, and the fill stays 4px wide until
            // the first size change.
            bar.SizeChanged += (_, e) => fill.Width = Math.Max(4, e.NewSize.Width * progress);
            stack.Children.Add(bar);
        }

        Border pill = new Border
        {
            Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(left ? 15 : 11, 8, left ? 11 : 15, 7),
            Child = stack,
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 8)
        };
        Border seal = new Border
        {
            Width = 22, Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Theme.Get("SXBrandTintBrush"),
            BorderBrush = Theme.Get("SXSurfaceBrush"),
            BorderThickness = new Thickness(2),
            HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = left ? new Thickness(-7, -7, 0, 0) : new Thickness(0, -7, -7, 0),
            Child = new FontIcon
            {
                Glyph = FactGlyph(fact.Glyph),
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily(Icons),
                Foreground = Theme.Get("SXBrandInkBrush")
            }
        };
        // The chip starts fully transparent and only becomes visible through Play's fade-in.
        Grid root = new Grid { MaxWidth = 132, Opacity = 0, Children = { pill, seal } };
        Microsoft.UI.Xaml.Media.CompositeTransform move = new Microsoft.UI.Xaml.Media.CompositeTransform();
        root.RenderTransform = move;
        // The origin sits mid-height on the inner edge (the right edge for left chips), so scaling
        // grows out from the side that faces the centre.
        root.RenderTransformOrigin = new Point(left ? 1 : 0, 0.5);
        return (root, move);
    }

    // Reveal: each tag springs into place 90ms behind the last, rests for
    // four seconds, then all of them fade out.
    static async void Play(IReadOnlyList<(FrameworkElement Root, Microsoft.UI.Xaml.Media.CompositeTransform Move, bool Left, int Index)> tags)
    {
        // Reduced motion is read once, so a change during the reveal does not affect this run.
        bool still = Frames.ReduceMotion;
        foreach ((FrameworkElement _, Microsoft.UI.Xaml.Media.CompositeTransform move, bool left, int index) in tags)
        {
            // With reduced motion, chips start at their rest pose. Otherwise they start at 30%
            // scale, 70px toward the centre, and either 30px low (first pair) or 6px high.
            move.ScaleX = move.ScaleY = still ? 1 : 0.3;
            move.TranslateX = still ? 0 : left ? 70 : -70;
            move.TranslateY = still ? 0 : index < 2 ? 30 : -6;
        }
        // Every chip gets its start pose before this 380ms pause, so none of them flashes in its
        // final position.
        await Task.Delay(380);
        foreach ((FrameworkElement tag, Microsoft.UI.Xaml.Media.CompositeTransform move, bool _, int _) in tags)
        {
            // The start values are captured so the tween eases from them to the identity
            // transform. At p=0.5 a scale starting at 0.3 is 0.65, and at p=1 it is 1 with zero
            // translation.
            double fromX = move.TranslateX, fromY = move.TranslateY, fromS = move.ScaleX;
            if (still)
            {
                Tween.Run(200, Curve.Out, p => tag.Opacity = p);
            }
            else
            {
                Tween.Run(420, Curve.Pop, p =>
                {
                    move.TranslateX = fromX * (1 - p);
                    move.TranslateY = fromY * (1 - p);
                    move.ScaleX = move.ScaleY = fromS + (1 - fromS) * p;
                });
                Tween.Run(200, Curve.Out, p => tag.Opacity = p);
            }
            // Only the stagger is awaited, not the tweens, so neighbouring chips animate at the
            // same time, 90ms apart.
            await Task.Delay(90);
        }

        // With four chips, the fade-out starts about 380 + 4*90 + 4000 = 4740ms after Burst. All
        // chips fade together over 350ms and stay in the tree at opacity 0.
        await Task.Delay(4000);
        foreach ((FrameworkElement tag, Microsoft.UI.Xaml.Media.CompositeTransform _, bool _, int _) in tags)
        {
            FrameworkElement fading = tag;
            Tween.Run(350, Curve.Out, p => fading.Opacity = 1 - p);
        }
    }
}
