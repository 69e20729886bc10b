/*
 * Builds the WinUI elements that the journey screens share: a coin chip with an optional goal
 * ring, a swaying plant button, day nodes, step rows joined by a dotted connector, grouped cells,
 * and the Today strip with one mark per step. Every method returns a fresh element tree built in
 * code, and the constants Row, NodeSize, StepGap and KeyHeight tie their geometry together so that
 * nodes, rows, keys and connectors line up. Step draws its marker with Node, CoinChip draws its
 * goal ring with Arc, Strip draws one SlotMark per step, and CellPair wraps its cells in Surface.
 * The only state lives in closures: GardenButton's timer and transforms, and the SizeChanged
 * handler in Step that stretches a connector to the next row.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;

namespace CalneTo.App.Journey;

/// <summary>
/// The shared vocabulary of the glance pages, the journey stack and the
/// Today strip: plain rows, grouped cells, step nodes, and the one reading
/// of "coins" everywhere.
/// </summary>
internal static class PanelKit
{
    /// <summary>
    /// Minimum step row height; Step's 10 px node margin comes from it, since (52 − 32) / 2 = 10
    /// centres the 32 px node in a plain row.
    /// </summary>
    public const double Row = 52;
    /// <summary>
    /// Width of the rail: Step's first column, the connector's x of 16 and every BadgeSurface are
    /// sized from it.
    /// </summary>
    public const double NodeSize = 32;
    /// <summary>
    /// Used as column spacing, padding and font size, so changing it moves Key's font and padding,
    /// Cell's padding and the connector's reach together.
    /// </summary>
    public const double StepGap = 14;
    /// <summary>
    /// Two pixels under NodeSize so that a 2 px stroke on a 30 px shape stays inside the 32 px
    /// rail; it sizes the goal ring, the dashed upcoming node and the strip's slot marks.
    /// </summary>
    public const double KeyHeight = 30;

    static TextBlock Words(string text, double size, global::Windows.UI.Text.FontWeight weight, Brush brush, bool wrap = true)
    {
        // The element is built with a theme brush key and its Foreground is then overwritten, so
        // the brush passed in always wins.
        var t = Kit.Nunito(text, size, weight, "SXTextBrush", wrap);
        t.Foreground = brush;
        return t;
    }

    public static Button CoinChip(CoinsGlance coins, Action openShop)
    {
        // Left padding is 4 with a goal ring and 7 with the bare coin, giving the narrower padding
        // to the wider 30 px ring.
        var inside = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Height = 36,
            Padding = new Thickness(coins.GoalProgress is null ? 7 : 4, 0, 12, 0),
        };

        // A goal rings the coin with its progress; no goal, just the coin.
        if (coins.GoalProgress is double progress)
        {
            // The arc below is centred at (15, 15) with radius 12.5, so its 3.2 px stroke reaches
            // 14.1 px from centre and stays inside this 30 px box.
            var ring = new Grid { Width = KeyHeight, Height = KeyHeight, VerticalAlignment = VerticalAlignment.Center };
            // A track, not absence: the unfilled part of the circle is there,
            // so a goal at 0 reads as "nothing yet", not as no ring at all.
            ring.Children.Add(new Ellipse
            {
                Width = KeyHeight - 1.8,
                Height = KeyHeight - 1.8,
                Stroke = new SolidColorBrush(Microsoft.UI.Colors.White),
                StrokeThickness = 3.2,
            });
            // At 0 the track alone is drawn; Arc clamps anything above 0.9999, so a goal at 1 or
            // beyond shows a ring that is just short of closed.
            if (progress > 0)
                ring.Children.Add(Arc(15, 15, 12.5, progress, JourneyColors.P(0xE0A21A), 3.2));
            // A 20 px coin inside the ring, smaller than the bare 22 px coin so it clears the
            // track.
            var coin = Art.Coin(20);
            coin.HorizontalAlignment = HorizontalAlignment.Center;
            coin.VerticalAlignment = VerticalAlignment.Center;
            ring.Children.Add(coin);
            inside.Children.Add(ring);
        }
        else
        {
            var coin = Art.Coin(22);
            coin.VerticalAlignment = VerticalAlignment.Center;
            inside.Children.Add(coin);
        }

        var words = Kit.Fredoka(KipWords.Number(coins.Balance), 17, "SXSunInkBrush");
        words.VerticalAlignment = VerticalAlignment.Center;
        inside.Children.Add(words);

        // The chip wraps the horizontal panel built above, and its Press handler is handed on to
        // Pressable below.
        var chip = new Art.Lip(double.NaN, 36, 18, JourneyColors.B("SXSunTintBrush"), JourneyColors.SunEdge, 3, null, 2, inside);
        (string Name, int Price)? saving = coins.GoalPrice is { } price
            ? (coins.GoalName ?? "", price) : null;
        // The spoken label comes from KipWords.Chip with the balance and a (name, price) pair that
        // is null whenever GoalPrice is null; a goal with a price but no name passes an empty
        // string.
        var button = Art.Pressable(chip, openShop, KipWords.Chip(coins.Balance, saving), chip.Press);
        // Tag keeps the balance TextBlock, so whoever holds the button can reach that text without
        // walking the tree.
        button.Tag = words;
        ToolTipService.SetToolTip(button, JourneyPanel.Saving(coins));
        return button;
    }

    /// <summary>
    /// A ring segment from the 12 o'clock mark; the fraction stops just
    /// short of a full circle, since an arc cannot be full.
    /// </summary>
    static Microsoft.UI.Xaml.Shapes.Path Arc(double cx, double cy, double r, double fraction, Brush brush, double width)
    {
        // Example: fraction 1.3 becomes 0.9999 and −0.2 becomes 0. At exactly 1 the start and end
        // points would coincide, and an ArcSegment with equal endpoints draws nothing.
        fraction = Math.Clamp(fraction, 0.0, 0.9999);
        // Angles run from the +x axis with y pointing down, so −π/2 is 12 o'clock; fraction 0.25
        // gives angle 0 and an end point at (cx + r, cy), the 3 o'clock mark.
        var angle = -Math.PI / 2 + 2 * Math.PI * fraction;
        var figure = new PathFigure
        {
            StartPoint = new global::Windows.Foundation.Point(cx, cy - r),
        };
        // Two arcs of the same radius join any two points. IsLargeArc picks the longer one past
        // the halfway mark, so fraction 0.75 sweeps three quarters to 9 o'clock instead of the
        // short quarter.
        figure.Segments.Add(new ArcSegment
        {
            Point = new global::Windows.Foundation.Point(cx + r * Math.Cos(angle), cy + r * Math.Sin(angle)),
            Size = new global::Windows.Foundation.Size(r, r),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = fraction > 0.5,
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        // The path takes the same 30 px box as the ring grid, so the arc's coordinates line up
        // with the track drawn under it.
        return new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = geometry,
            Stroke = brush,
            StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = KeyHeight,
            Height = KeyHeight,
        };
    }

    /// <summary>
    /// The visitor's own plant in the Today heading, swaying on a slow
    /// repeating wave. Under reduce motion the angle is left 0 and never moves.
    /// </summary>
    public static Button GardenButton(Action openGarden)
    {
        // The pot art is given this rotation, and the timer below only ever writes its Angle.
        var sway = new RotateTransform();
        var art = Art.Pot(39.5, sway);
        art.HorizontalAlignment = HorizontalAlignment.Center;
        art.VerticalAlignment = VerticalAlignment.Center;

        // Pressed, the pot eases gently to 92%.
        var press = new ScaleTransform { CenterX = 22, CenterY = 22 };
        // The Clear background makes the whole 44 px square take pointer input. The press callback
        // scales about (22, 22), the square's centre, so the pot shrinks toward its middle.
        var button = Art.Pressable(
            new Grid { Width = 44, Height = 44, Background = Theme.Clear, RenderTransform = press, Children = { art } },
            openGarden, JourneyPanel.Copy.OpenGarden,
            down =>
            {
                press.ScaleX = press.ScaleY = down ? 0.92 : 1.0;
            });
        button.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(button, JourneyPanel.Copy.OpenGarden);

        // Under reduce motion no timer is created, which is what leaves the angle at its default
        // of 0.
        if (EmberView.ReduceMotion)
            return button;

        // 16 ms ticks give roughly 60 updates a second.
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        // The clock is started 4600 ms in the past, so the first tick reads about 4600 and the
        // sway begins late in its 6000 ms cycle instead of at 0.
        var since = DateTime.UtcNow.AddMilliseconds(-4600);
        timer.Tick += (_, _) =>
        {
            var elapsed = (DateTime.UtcNow - since).TotalMilliseconds;
            // The cycle is 6000 ms. On wrapping, the clock restarts at now and the overshoot past
            // 6000, at most about one tick, is dropped.
            if (elapsed >= 6000)
            {
                since = DateTime.UtcNow;
                elapsed = 0;
            }
            sway.Angle = Art.WaveAngle(elapsed);
        };
        // The timer only runs while the button is in the visual tree. After a long unload the
        // first tick sees elapsed ≥ 6000 and restarts the cycle.
        button.Loaded += (_, _) => timer.Start();
        button.Unloaded += (_, _) => timer.Stop();
        return button;
    }

    /// <summary>
    /// The node on the path, sized to sit inside the rail. Decoration only.
    /// </summary>
    public static FrameworkElement Node(DayNodeState state, TrailIcon icon)
    {
        // Children stack in add order, so the surfaces go in first and the glyph last, on top. Hit
        // testing is off so the node never takes a pointer.
        var node = new Grid { Width = NodeSize, Height = NodeSize, IsHitTestVisible = false };
        FrameworkElement art;

        // Done, Gold and Golden ignore the icon argument and draw a fixed Check or Sun glyph; the
        // other states draw the icon passed in.
        switch (state)
        {
            case DayNodeState.Done:
                node.Children.Add(BadgeSurface(JourneyColors.B("SXLeafTintBrush"), JourneyColors.P(0x7DB82F)));
                art = Art.Glyph(TrailIcon.Check, 16, 3, JourneyColors.B("SXLeafInkBrush"));
                break;
            case DayNodeState.Next:
                // Inset 5 makes a 42 px wash that overhangs the rail by 5 px on each side through
                // a negative margin; the 32 px tinted badge sits on top of it.
                node.Children.Add(BadgeSurface(JourneyColors.B("SXBrandWashBrush"), null, 5));
                node.Children.Add(BadgeSurface(JourneyColors.B("SXBrandTintBrush"), JourneyColors.P(0xA08CF3)));
                art = Art.Glyph(icon, 16, 2.4, JourneyColors.B("SXBrandInkBrush"));
                break;
            case DayNodeState.Open:
                node.Children.Add(BadgeSurface(JourneyColors.B("SXSurfaceBrush"), JourneyColors.B("SXLineBrush")));
                art = Art.Glyph(icon, 16, 2.4, JourneyColors.B("SXText2Brush"));
                break;
            case DayNodeState.Later:
                // Dashed outline: the far days read as a path, not as homework.
                var dashed = BadgeSurface(null, JourneyColors.B("SXLineBrush"));
                dashed.Width = dashed.Height = KeyHeight; // 30, inside the 32 rail
                // Dash values are in units of stroke thickness, so with the 2 px stroke this gives
                // 4 px dashes and 4 px gaps.
                dashed.StrokeDashArray = [2, 2];
                node.Children.Add(dashed);
                art = Art.Glyph(icon, 16, 2.4, JourneyColors.B("SXDisabledBrush"));
                break;
            case DayNodeState.Gold:
                node.Children.Add(BadgeSurface(JourneyColors.B("SXSunTintBrush"), JourneyColors.SunEdge));
                art = Art.Glyph(TrailIcon.Star, 15, 2.4, JourneyColors.P(0xFFC53D));
                break;
            // Catches Golden and any other value not listed above.
            default: // DayNodeState.Now
                // Inset 6 grows this halo to 44 px, 6 px past the rail on every side, under the 32
                // px filled badge.
                node.Children.Add(BadgeSurface(JourneyColors.P(0xFFC53D, 0.14), null, 6));
                node.Children.Add(BadgeSurface(JourneyColors.P(0xFFC53D), null));
                art = Art.Glyph(TrailIcon.Star, 17, 2.6, JourneyColors.P(0x19171F));
                break;
        }

        art.HorizontalAlignment = HorizontalAlignment.Center;
        art.VerticalAlignment = VerticalAlignment.Center;
        node.Children.Add(art);
        return node;
    }

    /// <summary>A key in the journey language: a discrete shape you press.</summary>
    public static Button Key(string text, bool primary, Action action, string? help)
    {
        // A secondary key gets a 2 px edge on three sides and a primary none; both get a 4 px
        // bottom edge. Padding and font size both come from StepGap, 14.
        var button = new Button
        {
            Style = (Style)Application.Current.Resources[primary ? "SXPrimaryButton" : "SXSecondaryButton"],
            Content = text,
            MinHeight = 34,
            Padding = new Thickness(StepGap, 2, StepGap, 2),
            FontSize = StepGap,
            CornerRadius = new CornerRadius(12),
            BorderThickness = primary ? new Thickness(0, 0, 0, 4) : new Thickness(2, 2, 2, 4),
            VerticalAlignment = VerticalAlignment.Top,
        };
        button.Click += (_, _) => action();
        // Help text is set for automation only when given; the tooltip falls back to the visible
        // text.
        if (help is not null)
            AutomationProperties.SetHelpText(button, help);
        ToolTipService.SetToolTip(button, help ?? text);
        return button;
    }

    /// <summary>A path row: the node on the line, the title and what was asked, the key on the right.</summary>
    public static FrameworkElement Step(DayNodeState state, TrailIcon icon, string? title, string line,
        Brush lineInk, Brush? titleInk, DayLink? link, Button? key)
    {
        // Three columns: the 32 px rail, the text taking the remaining width, and the key at its
        // own width.
        var grid = new Grid
        {
            ColumnSpacing = StepGap,
            // Grows with text scale: the path line between nodes picks its
            // length up too.
            MinHeight = Row,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(NodeSize) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var node = Node(state, icon);
        // Top alignment keeps the node in the first 52 px band even when wrapped text makes the
        // row taller.
        node.VerticalAlignment = VerticalAlignment.Top;
        node.Margin = new Thickness(0, 10, 0, 0); // (Row/2 - NodeSize/2)
        grid.Children.Add(node);

        var words = new StackPanel
        {
            Spacing = 2,
            // No title, the line sits centred on the node; a title lays the
            // words out from the top.
            VerticalAlignment = title is null ? VerticalAlignment.Center : VerticalAlignment.Top,
        };
        if (title is not null)
            words.Children.Add(Words(title, 15, FontWeights.Black, titleInk!));
        // The line always comes after the title, 13 pt under the title's 15 pt.
        words.Children.Add(Words(line, 13, FontWeights.ExtraBold, lineInk));

        // Titled rows get 7 px of air top and bottom; untitled rows hold the row height.
        var textCell = new Grid
        {
            MinHeight = title is null ? Row : 0,
            Padding = new Thickness(0, title is null ? 0 : 7, 0, title is null ? 0 : 7),
        };
        textCell.Children.Add(words);
        // Screen readers hear the title and line as one phrase, e.g. "Day 3, Read", instead of two
        // separate text blocks.
        AutomationProperties.SetName(textCell,
            title is null ? line : $"{title}, {line}");
        Grid.SetColumn(textCell, 1);
        grid.Children.Add(textCell);

        if (key is not null)
        {
            // Keys are at least 34 px tall, so a 9 px top margin puts their middle at 9 + 17 = 26,
            // the same height as the node's centre.
            key.Margin = new Thickness(0, 9, 0, 0);
            Grid.SetColumn(key, 2);
            grid.Children.Add(key);
        }

        // A null link means no connector, as on a row with nothing below it.
        if (link is not null)
        {
            // The dotted line that walks the path from this node down to the next.
            var stroke = new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = NodeSize / 2,
                X2 = NodeSize / 2,
                Y1 = 46,
                Stroke = link == DayLink.Passed ? JourneyColors.P(0x7DB82F) : JourneyColors.PathAhead,
                StrokeThickness = 3.8,
                StrokeDashArray = [0, 40 / 19.0],
                StrokeDashCap = PenLineCap.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false,
            };
            // The span between the two nodes, found once the row has been
            // measured: the gap plus the next node's 10 px top margin, then
            // 4 px short of it.
            var underlay = new Canvas
            {
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Children = { stroke },
            };
            // Y2 = row height + 14 + 10 − 4; for a 52 px row that is 72, while the next node's top
            // lies at 52 + 14 + 10 = 76. The Max keeps Y2 from ever rising above Y1. A Canvas does
            // not clip its children, so the line can run past the bottom of this row.
            grid.SizeChanged += (_, size) => stroke.Y2 = Math.Max(size.NewSize.Height + StepGap + 10 - 4, stroke.Y1);
            // Spanning all columns and aligning left and top puts the canvas origin on the grid's
            // origin, so x = 16 is the node's centre. The stroke starts at y = 46, 4 px below the
            // node's bottom at 10 + 32 = 42. Its dash array is zero-length dashes with round caps,
            // which draw dots, spaced 40/19 × 3.8 = 8 px apart. A Passed link uses its own brush;
            // every other link uses PathAhead.
            Grid.SetColumnSpan(underlay, 3);
            grid.Children.Add(underlay);
        }
        return grid;
    }

    /// <summary>The shared box: surface, hairline edge, the page's own radius.</summary>
    public static Border Surface(UIElement child, Thickness padding) => new()
    {
        Background = JourneyColors.B("SXSurfaceBrush"),
        BorderBrush = JourneyColors.B("SXLineSoftBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(20),
        Padding = padding,
        Child = child,
    };

    // A round badge on the 32 px rail, grown by the inset on every side.
    internal static Ellipse BadgeSurface(Brush? fill, Brush? stroke = null, double inset = 0) => new()
    {
        Width = NodeSize + 2 * inset,
        Height = NodeSize + 2 * inset,
        Fill = fill,
        Stroke = stroke,
        StrokeThickness = stroke is null ? 0 : 2,
        Margin = new Thickness(-inset),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Two equal cells side by side in the same grouped box, a divider
    /// between them.
    /// </summary>
    public static FrameworkElement CellPair(FrameworkElement leading, FrameworkElement? trailing)
    {
        // Without a trailing cell the row has one column and the leading cell fills it.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (trailing is not null)
        {
            // Star, 1 px, star: the two cells split the width equally around a hairline.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        row.Children.Add(leading);
        if (trailing is not null)
        {
            // The 14 px top and bottom margins stop the divider short of the box's edges.
            var divider = new Border
            {
                Background = JourneyColors.B("SXLineSoftBrush"),
                Margin = new Thickness(0, StepGap, 0, StepGap),
            };
            Grid.SetColumn(divider, 1);
            row.Children.Add(divider);
            Grid.SetColumn(trailing, 2);
            row.Children.Add(trailing);
        }
        // Zero padding on the box, so each cell supplies its own padding, as Cell does with
        // StepGap.
        return Surface(row, new Thickness(0));
    }

    /// <summary>
    /// An identity cell: the art, then the word and what it came to, the chevron
    /// when it opens the page.
    /// </summary>
    public static FrameworkElement Cell(string title, string? line, FrameworkElement art, Action? action)
    {
        // Right padding is 12 when a chevron is shown and 14 otherwise.
        var grid = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(StepGap, StepGap, action is null ? StepGap : StepGap - 2, StepGap),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The marker is 28 px wide and 32 px tall, matching NodeSize, so cell art and rail nodes
        // share a height.
        var marker = new Grid { Width = 28, Height = NodeSize, VerticalAlignment = VerticalAlignment.Center };
        art.HorizontalAlignment = HorizontalAlignment.Center;
        art.VerticalAlignment = VerticalAlignment.Center;
        marker.Children.Add(art);
        grid.Children.Add(marker);

        var words = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var heading = Words(title, StepGap, FontWeights.Black, JourneyColors.B("SXTextBrush"));
        // Two lines at most for the heading; the detail below has the same cap.
        heading.MaxLines = 2;
        words.Children.Add(heading);
        if (line is not null)
        {
            var detail = Words(line, 12.5, FontWeights.ExtraBold, JourneyColors.B("SXText3Brush"));
            detail.MaxLines = 2;
            words.Children.Add(detail);
        }
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        // One name serves both outcomes: the pressable's label when there is an action, or the
        // grid's automation name when there is none.
        var name = line is null ? title : $"{title}, {line}";
        if (action is not null)
        {
            var chevron = Art.GlyphOf([Art.ChevronPath], 20, 2.6, JourneyColors.Chevron);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chevron, 2);
            grid.Children.Add(chevron);

            // A hover wash behind the row.
            var wash = new Border { CornerRadius = new CornerRadius(16), Margin = new Thickness(4), IsHitTestVisible = false };
            // The Clear background lets the whole cell take hover and taps. The wash goes in first
            // so it draws behind the content, and its 4 px margin insets it from the edges.
            var layered = new Grid { Background = Theme.Clear };
            layered.Children.Add(wash);
            layered.Children.Add(grid);
            var button = Art.Pressable(layered, action, name, null);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            // Hover fills the wash from Theme.Wash; leaving the cell clears it back to none.
            button.PointerEntered += (_, _) => wash.Background = Theme.Wash(button, "SXBrandWash", 0.55);
            button.PointerExited += (_, _) => wash.Background = null;
            return button;
        }
        AutomationProperties.SetName(grid, name);
        return grid;
    }

    /// <summary>
    /// One strip that changes with the order: the day's next thing in plain
    /// language out front and the state of every step beside it.
    /// </summary>
    public static FrameworkElement Strip(Core.Journey.Strip s, bool coins, Action<Next> open, Action? editCheckIn)
    {
        // The resulting words supply the icon, the shown Title and Line, and a Plain form used
        // only in the spoken label.
        var words = JourneyWords.Strip(s, coins);
        var nudge = s.Next == Next.Golden; // the one moment the strip holds colour: the place asking to be set
        // The same edge brush is passed to both of the card's edge arguments below.
        var edge = nudge ? JourneyColors.SunEdge : JourneyColors.B("SXLineBrush");

        var grid = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(StepGap, 10, StepGap, 10),
            // Two plain lines fill 68 px; more text grows the strip past it.
            MinHeight = 68,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // In the nudge state, the Sun glyph with a 2.6 stroke replaces the step's own icon.
        var icon = Art.Glyph(nudge ? TrailIcon.Star : words.Icon, 24, nudge ? 2.6 : 2.5,
            JourneyColors.P(nudge ? 0x19171Fu : 0x1B1433u));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        var bubble = new Art.Lip(44, 44, StepGap, JourneyColors.P(nudge ? 0xFFC53Du : 0xA08CF3u), JourneyColors.P(nudge ? 0xE0A21Au : 0x5640C2u), 3, null, 2, icon);
        bubble.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(bubble);

        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Words(words.Title, 16, FontWeights.Black, JourneyColors.B("SXTextBrush")));
        var detail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // In coin mode the detail line is led by a 15 px coin.
        if (coins)
        {
            var dot = Art.Coin(15);
            dot.VerticalAlignment = VerticalAlignment.Center;
            detail.Children.Add(dot);
        }
        // Wrapping is off, so the detail line stays on a single line.
        detail.Children.Add(Words(words.Line, 13, FontWeights.ExtraBold,
            JourneyColors.B(nudge ? "SXText2Brush" : "SXText3Brush"), wrap: false));
        text.Children.Add(detail);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Three marks, one per step.
        var slots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        // The mark order is fixed as pledge, check-in, read, the same order the spoken label uses.
        slots.Children.Add(SlotMark(TrailIcon.Pledge, s.Pledge, coins));
        slots.Children.Add(SlotMark(TrailIcon.Moon, s.CheckIn, coins));
        slots.Children.Add(SlotMark(TrailIcon.Book, s.Read, coins));
        Grid.SetColumn(slots, 2);
        grid.Children.Add(slots);

        var card = new Art.Lip(double.NaN, double.NaN, 20, nudge ? JourneyColors.B("SXSunTintBrush") : JourneyColors.B("SXSurfaceBrush"), edge, 4, edge, 2, grid);

        // Voiced as the strip reads, the sentence and every step's state.
        string said = words.Title + ", " + words.Plain + ". " + JourneyWords.SlotSaid(s.Pledge, Lang.T("Pledge")) + ". " + JourneyWords.SlotSaid(s.CheckIn, Lang.T("Check-in")) + ". " + JourneyWords.SlotSaid(s.Read, Lang.T("Read"));
        // The spoken label reads as "Title, Plain. pledge. check-in. read", each step put into
        // words by JourneyWords.SlotSaid. A press passes s.Next to open.
        var pressable = Art.Pressable(card, () => open(s.Next), said, card.Press);
        pressable.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Once tonight's check-in is done, an invisible key over the strip's
        // right side opens it again for editing.
        if (editCheckIn is not null && s.CheckIn == Slot.Done)
        {
            // Arithmetic, before any edge the card adds: with 14 px padding, the three 30 px marks
            // spaced 5 apart take up 14–114 px from the right, the check-in mark 49–79. This 44 px
            // square with a 42 px right margin spans 42–86, so it covers the check-in mark.
            var bow = new Button
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"],
                Width = NodeSize + 12,
                Height = NodeSize + 12,
                Background = Theme.Clear, // a transparent fill, so the whole square takes taps
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, NodeSize + 10, 4),
                IsTabStop = false,
            };
            bow.Click += (_, _) => editCheckIn();
            AutomationProperties.SetName(bow, Lang.T("Edit tonight’s check-in"));
            // Added after the pressable, so the bow sits on top and takes the taps in its square.
            return new Grid { Children = { pressable, bow } };
        }
        return pressable;
    }

    /// <summary>One step's state on the strip: a tinted badge with the step's icon, dashed when skipped.</summary>
    static FrameworkElement SlotMark(TrailIcon icon, Slot state, bool coin)
    {
        // A 30 px square. Later children draw over earlier ones, so the check dot goes last.
        var mark = new Grid { Width = KeyHeight, Height = KeyHeight };

        // A landed step in coin mode shows the coin instead of the badge.
        if (state == Slot.Done && coin)
        {
            // The coin fills the whole 30 px mark in place of the badge and glyph.
            mark.Children.Add(Art.Coin(KeyHeight));
        }
        else
        {
            // Anything other than Done, Next or Open, Later included, gets no fill, the disabled
            // ink and the line-coloured edge.
            (Brush? fill, Brush ink, Brush edge) = state switch
            {
                Slot.Done => (JourneyColors.B("SXLeafTintBrush"), JourneyColors.B("SXLeafInkBrush"), JourneyColors.P(0x7DB82F)),
                Slot.Next => (JourneyColors.B("SXSunTintBrush"), JourneyColors.B("SXSunInkBrush"), JourneyColors.P(0xFFC53D)),
                Slot.Open => (JourneyColors.B("SXSurfaceBrush"), JourneyColors.B("SXSunInkBrush"), JourneyColors.SunEdge),
                _ => ((Brush?)null, JourneyColors.B("SXDisabledBrush"), JourneyColors.B("SXLineBrush")),
            };
            var badge = new Ellipse { Fill = fill, Stroke = edge, StrokeThickness = 2 };
            // Dash values are in stroke units: 4 px dashes and gaps on the 2 px edge.
            if (state == Slot.Later)
                badge.StrokeDashArray = [2, 2];
            mark.Children.Add(badge);

            var glyph = Art.Glyph(icon, 15, 2.6, ink);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            mark.Children.Add(glyph);
        }

        // A small check on a landed step.
        if (state == Slot.Done)
        {
            // Drawn for every landed step, in coin mode too, so the check sits over the coin as
            // well as over the badge.
            var check = Art.Glyph(TrailIcon.Check, 9, 4, new SolidColorBrush(Microsoft.UI.Colors.White));
            check.HorizontalAlignment = HorizontalAlignment.Center;
            check.VerticalAlignment = VerticalAlignment.Center;
            // A surface-coloured 15 px disc under an 11 px dot leaves a 2 px ring around the
            // check. The negative margins push it 4 px right of and 3 px below the mark's corner.
            var dot = new Grid
            {
                Width = 15,
                Height = 15,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -4, -3),
                Children =
                {
                    new Ellipse { Fill = JourneyColors.B("SXSurfaceBrush") },
                    new Ellipse { Width = 11, Height = 11, Fill = JourneyColors.P(0x7DB82F) },
                    check,
                },
            };
            mark.Children.Add(dot);
        }

        // The mark lets pointer input pass through to the strip's pressable beneath it.
        mark.IsHitTestVisible = false;
        return mark;
    }

    /// <summary>
    /// Group separators follow the current culture and no decimals are shown: 12345 reads "12,345"
    /// under en-US.
    /// </summary>
    public static string Number(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
}
