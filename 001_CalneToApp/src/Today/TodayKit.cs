/*
 * Builds the dashboard's pieces as static factories: callers pass in state they have already
 * worked out (ember stage, week marks, switch mode, counts, text) plus callbacks, and get back a
 * finished element tree to place. Colours come mostly from theme keys through B, with a few fixed
 * hex values painted through FirstRun.Pieces. Clicks are passed straight back through the supplied
 * Action delegates. No state is kept between calls; StreakPill, MainSwitch, Glow and PowerGrid do
 * attach handlers that keep adjusting their own elements after they are returned.
 */
using System.Linq;
using Color = Windows.UI.Color;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace CalneTo.App.Today;

/// <summary>
/// The shop floor. Shared by Today and First Run.
/// </summary>
public static class TodayKit
{
    #region palette — theme or nothing

    /// <summary>
    /// A comma-separated family list, so the second font is used for glyphs the first one lacks.
    /// </summary>
    private const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";

    /// <summary>
    /// Path data for one shield point in GuardMeter, drawn with uniform stretch into a 12x14 box,
    /// so its absolute coordinates only set its proportions.
    /// </summary>
    private const string Shield ="M12 2.5L20 5.6L20 11.7C20 16.5 16.7 20.3 12 21.7C7.3 20.3 4 16.5 4 11.7L4 5.6Z";

    /// <summary> Theme first, frame before theme loads. </summary>
    static Brush B(string key) => Shell.Theme.Get(key);
    /// <summary>
    /// Turns a packed 0xRRGGBB value into a colour through FirstRun.Pieces.Hex; used only for the
    /// few fixed colours that do not come from the theme.
    /// </summary>
    static Color C(uint rgb) => FirstRun.Pieces.Hex(rgb);
    /// <summary>
    /// Reads a font straight from application resources and casts it, so the key must exist there
    /// and hold a FontFamily.
    /// </summary>
    static FontFamily Font(string key) => (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources[key];

    #endregion

    // ═════════════════ the streak pill ═════════════════

    public static FrameworkElement StreakPill(
        Core.Journey.EmberStage? stage, IReadOnlyList<Core.Today.WeekDay> week, bool eve,
        string? help, string label, UIElement time, Action reset, Action open)
    {
        // Flame, then the caller's time element, then the week dots, all inside one button.
        var stack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 10,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        stack.Children.Add(Flame(stage, 18));
        stack.Children.Add(time);

        // Inside the button, not riding beside it — a dot must never be a
        // second button.
        var dots = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        // Only the first seven days are drawn; a shorter list simply draws fewer dots.
        foreach (var day in week.Take(7)) dots.Children.Add(Dot(day));
        stack.Children.Add(dots);

        // The whole flame-time-dots row is one button that calls open; its accessible name is the
        // caller's label, and a tooltip is set only when help is given.
        var button = new Button { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = stack, Padding = new Thickness(0), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, label);
        if (help is not null) Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(button, help);
        button.Click += (_, _) => open();

        var outer = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        outer.Children.Add(button);
        // The round reset button is a sibling of the main button, not nested in it, so its click
        // never also fires open.
        if (reset is not null)
        {
            var done = new Button { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
                Width = 30, Height = 30, Padding = new Thickness(0), CornerRadius = new(15), Background = B("SXLineSoftBrush"),
                Content = new FontIcon { Glyph = "\uE7A7", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    FontFamily = new(Icons), Foreground = B("SXText2Brush") },
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(done, Core.Languages.Lang.T("Reset"));
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(done, Core.Languages.Lang.T("Reset"));
            done.Click += (_, _) => reset();
            outer.Children.Add(done);
        }

        // Eve wears the sun's rim. Leaving a hover restores it rather than
        // the calm line.
        var rim = eve ? "SXSun" : "SXLineSoft";
        // Right padding shrinks from 14 to 5 when the round reset button is present, so that
        // button sits close to the pill's curved edge.
        var pill = new Microsoft.UI.Xaml.Controls.Border
        {
            Height = 40, CornerRadius = new(20), Background = B("SXSurfaceBrush"), BorderThickness = new(1),
            BorderBrush = B("SXLineSoftBrush"),
            Padding = new(13, 0, reset is null ? 14 : 5, 0), Child = outer,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        // The sun rim is applied on Loaded because Shell.Theme.Wash is given the pill itself to
        // read the theme from.
        if (eve) pill.Loaded += (_, _) => pill.BorderBrush = Shell.Theme.Wash(pill, rim, 0.55);
        // Hover always shows a brand wash at 0.35, whether or not it is eve.
        pill.PointerEntered += (_, _) => pill.BorderBrush = Shell.Theme.Wash(pill, "SXBrand", 0.35);
        pill.PointerExited += (_, _) => pill.BorderBrush = eve ? Shell.Theme.Wash(pill, rim, 0.55) : B("SXLineSoftBrush");
        return pill;
    }

    /// <summary> Number beside unit, bottoms meeting. </summary>
    public static UIElement PillTime(int days, int hours, int minutes, bool under)
    {
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        void Unit(int value, string suffix, double gap)
        {
            // Uses the current culture's "N0" format, so large counts get group separators, for
            // example 1234 days shows as "1,234" under en-US.
            var n = Shell.Kit.Fredoka(value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), 17, "SXTextBrush");
            var u = Shell.Kit.Fredoka(suffix, 12, "SXText3Brush");
            u.Margin = new(1, 0, gap, 1);
            u.VerticalAlignment = n.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom;
            row.Children.Add(n); row.Children.Add(u);
        }
        // Under the first mark, only the Day0 word is shown and the numbers are ignored.
        if (under) { row.Children.Add(Shell.Kit.Fredoka(Core.Today.TodayWords.Day0, 17, "SXTextBrush")); return row; }
        // Days appear only when positive, with the singular word at exactly 1; hours and minutes
        // always show, even at 0. For example, 0 days, 3 hours, 7 minutes renders as "3h 7m".
        if (days > 0) Unit(days, days == 1 ? Core.Languages.Lang.T("day") : Core.Languages.Lang.T("days"), 5);
        Unit(hours, Core.Languages.Lang.T("h"), 4);
        Unit(minutes, Core.Languages.Lang.T("m"), 0);
        return row;
    }

    /// <summary>
    /// One 7x7 week dot: filled for Clean and Slip days, ringed for Today and Future, and a
    /// plain line-coloured fill for any other value.
    /// </summary>
    static FrameworkElement Dot(Core.Today.WeekDay day)
    {
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        switch (day)
        {
            case Core.Today.WeekDay.Clean: dot.Fill = B("SXLeafBrush"); break;
            case Core.Today.WeekDay.Slip: dot.Fill = FirstRun.Pieces.Paint(C(0xC8955E)); break;
            case Core.Today.WeekDay.Today: dot.Stroke = B("SXLeafBrush"); dot.StrokeThickness = 1.5; break;
            case Core.Today.WeekDay.Future: dot.Stroke = B("SXDisabledBrush"); dot.StrokeThickness = 1.5; break;
            default: dot.Fill = B("SXLineBrush"); break;
        }
        return dot;
    }

    /// <summary> The staged flame, or a grey ghost before any mark. </summary>
    public static FrameworkElement Flame(Core.Journey.EmberStage? stage, double size)
    {
        var flame = new Microsoft.UI.Xaml.Controls.Grid { Width = size, Height = size + 2,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        // With no stage yet, a fixed 12x15 outline is drawn lifted by 2; it does not scale with
        // size.
        if (stage is not { } s)
        {
            var ghost = FlameShape(12, 15, null, 2); ghost.Stroke = B("SXText3Brush"); ghost.StrokeThickness = 1.6;
            flame.Children.Add(ghost);
            return flame;
        }
        var (o, m, i, tip) = Core.Journey.EmberStages.Palette(s);
        // Each stage grows the flame from 0.55 up to 1.25; stages not listed fall to the largest
        // value.
        var scale = s switch
        {
            Core.Journey.EmberStage.Spark => 0.55, Core.Journey.EmberStage.Flicker => 0.8, Core.Journey.EmberStage.Glow => 0.95, Core.Journey.EmberStage.Flame => 1.0,
            Core.Journey.EmberStage.Blaze => 1.05, Core.Journey.EmberStage.Bonfire => 1.10, Core.Journey.EmberStage.Beacon => 1.15, Core.Journey.EmberStage.Sun => 1.20, _ => 1.25,
        };
        // Maps scale 0.55..1.25 onto 0.62..1.0. For Flame (1.0): 0.62 + 0.38 × 0.45 / 0.7 ≈
        // 0.864. The name is opacity, but the value is only used below as a size factor.
        var opacity = 0.62 + 0.38 * (scale - 0.55) / 0.7;
        var gradient = new LinearGradientBrush { StartPoint = new(0.5, 0), EndPoint = new(0.5, 1) };
        gradient.GradientStops.Add(new() { Color = C(o), Offset = 0 });
        gradient.GradientStops.Add(new() { Color = C(m), Offset = 0.5 });
        gradient.GradientStops.Add(new() { Color = C(i), Offset = 1 });
        // Outer flame: 74% of size wide by full size high, both times the factor. At size 18 for
        // Flame that is about 11.5 x 15.6, with the stage gradient running top to bottom.
        flame.Children.Add(FlameShape(size * 0.74 * opacity, size * opacity, gradient, 0));
        // Inner flame: roughly half the outer one, in the top gradient colour at 0.95 opacity,
        // raised by 6% of the size so it sits inside the outer flame's base.
        flame.Children.Add(FlameShape(size * 0.36 * opacity, size * 0.5 * opacity,
            new SolidColorBrush(C(o)) { Opacity = 0.95 }, size * 0.06 * opacity));
        return flame;
    }

    static Microsoft.UI.Xaml.Shapes.Path FlameShape(double w, double h, Brush? fill, double bottom)
    {
        // Scales a unit-square point to w by h and prints it with the invariant culture, so the
        // path string always uses '.' decimals even where the UI culture uses commas; at most
        // three decimals are kept.
        string P(double x, double y) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{x * w:0.###},{y * h:0.###}");
        var data = $"M{P(0.5, 1)} C{P(0.2, 1)} {P(0.04, 0.86)} {P(0.04, 0.64)} C{P(0.04, 0.38)} {P(0.36, 0.3)} {P(0.44, 0)} "
            + $"C{P(0.5, 0.16)} {P(0.56, 0.34)} {P(0.64, 0.38)} C{P(0.7, 0.34)} {P(0.8, 0.28)} {P(0.82, 0.16)} "
            + $"C{P(0.92, 0.32)} {P(0.96, 0.48)} {P(0.96, 0.64)} C{P(0.96, 0.86)} {P(0.8, 1)} {P(0.5, 1)} Z";
        // The outline starts and ends at the bottom centre (0.5, 1) and runs through cubic curves
        // to a tip near (0.44, 0), with a smaller side tongue at (0.82, 0.16).
        var path = new Microsoft.UI.Xaml.Shapes.Path { Data = FirstRun.Pieces.Geometry(data) };
        path.Fill = fill;
        path.Width = w; path.Height = h; path.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        // Both flames share the grid's bottom edge and are centred horizontally, so the bottom
        // margin alone decides how high a layer sits.
        path.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom; path.Margin = new(0, 0, 0, bottom);
        return path;
    }

    /// <summary> Ellipse 560x392 at y=0.62, truncated at the header. </summary>
    public static FrameworkElement Glow(StageWash wash, FrameworkElement theme)
    {
        // Any wash value other than On, Paused or Strict uses SXWashOff; the others take their "1"
        // variant. The brush found must be a SolidColorBrush for the cast on the next line.
        var key = wash switch { StageWash.On => "SXWash1", StageWash.Paused => "SXWashPaused1", StageWash.Strict => "SXWashStrict1", _ => "SXWashOff" };
        var colour = ((SolidColorBrush)Shell.Theme.Brush(theme, key + "Brush")).Color;
        var radial = new RadialGradientBrush { Center = new(0.5, 0.5), GradientOrigin = new(0.5, 0.5), RadiusX = .5, RadiusY = .5 };
        radial.GradientStops.Add(new() { Color = colour, Offset = 0 });
        // The outer stop keeps the same RGB at alpha 0, so the fade goes to transparent without
        // drifting toward another hue.
        radial.GradientStops.Add(new() { Color = Color.FromArgb(0, colour.R, colour.G, colour.B), Offset = 1 });
        var glow = new Microsoft.UI.Xaml.Shapes.Rectangle { Fill = radial, MaxWidth = 560, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            IsHitTestVisible = false };
        // Neither the root nor the glow takes hit tests, so the glow never catches clicks meant
        // for content layered over it.
        var root = new Microsoft.UI.Xaml.Controls.Grid { IsHitTestVisible = false, Children = { glow } };
        root.SizeChanged += (_, e) =>
        {
            // Worked example for a 600-high root: d = 420, top margin = 372 − 210 = 162, so the
            // ellipse centre sits at 372, which is 62% of the height, and its bottom reaches 97%.
            var d = e.NewSize.Height * .7;              // averaged: the design's 392 of 560
            glow.Height = d;
            // The width is capped at 560, so on wide windows the glow stays a centred 560-wide
            // ellipse.
            glow.Width = System.Math.Min(e.NewSize.Width, 560);
            glow.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
            glow.Margin = new(0, e.NewSize.Height * .62 - d / 2, 0, 0);
        };
        return root;
    }

    public static FrameworkElement Bubble(string text)
    {
        // A caption card with a wrapping body and a left-pointing tail centred on its left edge.
        var body = Shell.Kit.Text(text, "SXCaption", "SXTextBrush");
        body.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
        var card = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineBrush"), BorderThickness = new(2),
            CornerRadius = new(16), Padding = new(12, 10, 12, 10), Child = body,
        };
        // The filled tail is 14 wide with a −12 margin, so it reaches 12 past the card's left edge
        // and its last 2 units lie over the card's 2-wide border, hiding that stretch of border
        // where the tail joins.
        var tail = new Polygon();
        tail.Points.Add(new(14, 0)); tail.Points.Add(new(0, 9)); tail.Points.Add(new(14, 18));
        tail.Fill = B("SXSurfaceBrush"); tail.Width = 14; tail.Height = 18;
        tail.Margin = new(-12, 0, 0, 0);
        tail.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left; tail.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        // The outline tail runs one unit inside the filled shape; the fill, added later, covers
        // its inner half and leaves the outer half as the tail's border.
        var strokeTail = new Polyline();
        strokeTail.Points.Add(new(14, 0)); strokeTail.Points.Add(new(1, 9)); strokeTail.Points.Add(new(14, 18));
        strokeTail.Stroke = B("SXLineBrush"); strokeTail.StrokeThickness = 2; strokeTail.StrokeLineJoin = PenLineJoin.Round;
        strokeTail.Width = 14; strokeTail.Height = 18; strokeTail.Margin = new(-12, 0, 0, 0);
        strokeTail.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left; strokeTail.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        // Child order is the paint order: card, then tail outline, then tail fill on top.
        return new Microsoft.UI.Xaml.Controls.Grid
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Children = { card, strokeTail, tail },
        };
    }

    // ═════════════════ the power tiles ═════════════════

    /// <summary>
    /// The Strictness pill: equal thirds, a sliding thumb, a crown beside
    /// Strict while it is not chosen, the red dot when the seatbelt has
    /// something to say.
    /// </summary>
    public static FrameworkElement MainSwitch(SwitchMode mode, bool crowned, bool alert, bool enabled,
        Action<SwitchMode> select, SwitchMode? from = null)
    {
        // Segment width: the 300-wide root minus the row's 3+3 margins leaves 294, which is three
        // segments of 98.
        const double Width = 98;
        var root = new Microsoft.UI.Xaml.Controls.Grid { Width = 300, Height = 46, CornerRadius = new(14),
            Opacity = enabled ? 1 : .45, IsHitTestVisible = enabled };
        // Lazy: the wash is read from the live theme once the switch is loaded.
        root.Loaded += (_, _) => root.Background = Shell.Theme.Wash(root, "SXText", 0.08);
        // The thumb starts at the previous mode's slot when one is given; segment k begins at 3 +
        // k × 98, so On sits at 101 and Strict at 199. This relies on SwitchMode values 0, 1, 2
        // being Off, On, Strict, which the labels below also assume.
        var slide = new Microsoft.UI.Xaml.Media.TranslateTransform { X = 3 + (int)(from ?? mode) * Width };
        var thumb = new Microsoft.UI.Xaml.Controls.Grid { Width = Width, Height = 40,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            RenderTransform = slide };
        // The thumb is painted in the new mode's colour at once, even while it is still sliding
        // from the old slot.
        thumb.Children.Add(new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new(11),
            Background = new SolidColorBrush(ModePaint(mode).colour) });
        // The alert badge rides on the thumb and follows it; its negative margins let it overhang
        // the thumb's top-right corner.
        if (alert)
            thumb.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Width = 22, Height = 22, CornerRadius = new(11),
                Background = FirstRun.Pieces.Paint(C(0xD93A42)), BorderBrush = B("SXPageBrush"), BorderThickness = new(2),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top,
                Margin = new(0, -8, -6, 0),
                Child = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = "!", FontFamily = Font("SXTextBlackFont"), FontWeight = Microsoft.UI.Text.FontWeights.Black,
                    FontSize = 14, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                    HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                },
            });
        root.Children.Add(thumb);

        // On a real change the thumb slides over 260 on the Std curve. From Off to Strict, p = 0.5
        // gives 3 + (0 + 2 × 0.5) × 98 = 101. With no previous mode, or the same one, it is placed
        // directly.
        if (from is { } was && was != mode)
            FirstRun.Tween.Run(260, Core.FirstRun.Curve.Std,
                p => slide.X = 3 + ((int)was + ((int)mode - (int)was) * p) * Width);
        else
            slide.X = 3 + (int)mode * Width;

        var row = new Microsoft.UI.Xaml.Controls.Grid { Margin = new(3, 0, 3, 0) };
        for (int i = 0; i < 3; i++) row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        var words = new[] { Core.Languages.Lang.T("Off"), Core.Languages.Lang.T("On"), Core.Languages.Lang.T("Strict") };
        for (int i = 0; i < 3; i++)
        {
            var m = (SwitchMode)i;
            var lit = m == mode;
            var stack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            // The crown shows only beside Strict, only when crowned is set, and only while Strict
            // is not the current mode.
            if (m == SwitchMode.Strict && crowned && !lit)
                stack.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
                {
                    Data = FirstRun.Pieces.Geometry("M1.5,4.5 L5,8 L8,2.5 L11,8 L14.5,4.5 L13.3,12 L2.7,12 Z M2.7,13 L13.3,13 L13.3,14.8 L2.7,14.8 Z"),
                    Fill = B("SXCrownBrush"), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Width = 12, Height = 12,
                    VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                });
            // The selected label gets the heavier font and the mode's own ink from ModePaint; the
            // other labels use the muted text brush.
            stack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = words[i], FontFamily = Font(lit ? "SXTextBlackFont" : "SXTextHeavyFont"),
                FontWeight = lit ? Microsoft.UI.Text.FontWeights.Black : Microsoft.UI.Text.FontWeights.ExtraBold,
                FontSize = 15, Foreground = lit ? ModePaint(m).on : B("SXText3Brush"),
            });
            var button = new Button
            {
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
                Content = stack, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
                HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center, Padding = new(0),
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, words[i]);
            // Screen readers hear "Selected" on the current segment and an empty status on the
            // others.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetItemStatus(button, lit ? Core.Languages.Lang.T("Selected") : "");
            // Each button captures its own m, so it reports the segment that was clicked,
            // including a click on the segment that is already selected.
            button.Click += (_, _) => select(m);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(button, i);
            row.Children.Add(button);
        }
        root.Children.Add(row);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(root, "Ember");
        return root;
    }

    /// <summary>
    /// Gives the thumb colour and the lit-label brush for each mode; every value other than Off and
    /// On gets the Strict pair. On takes its colour from the brand brush, which must be a
    /// SolidColorBrush.
    /// </summary>
    internal static (Color colour, Brush on) ModePaint(SwitchMode m) => m switch
    {
        SwitchMode.Off => (C(0xD93A42), new SolidColorBrush(Microsoft.UI.Colors.White)),
        SwitchMode.On => (((SolidColorBrush)B("SXBrandBrush")).Color, B("SXOnBrandBrush")),
        _ => (C(0x251D57), new SolidColorBrush(C(0xFFD76A))),
    };

    // ═════════════════ the banner ═════════════════

    public static FrameworkElement Banner(
        Core.Today.BannerTone tone, string glyph, string title, string line,
        string? action, bool busy, Action onAction)
    {
        // Figma 204:1="buy-banner": coral fg #C86362 / #FFEDEB, sun-ink for
        // the mark. The update banner wears the same coral — a safety call,
        // not brand lime mixed into the coral set. Dyed paint is never engraved.
        var (well, mark, titleBrush, lift, lineBrush) = tone switch
        {
            Core.Today.BannerTone.Lost => (FirstRun.Pieces.Paint(C(0xD94F4F)), (Brush)new SolidColorBrush(Microsoft.UI.Colors.White), B("SXCoralInkBrush"), B("SXCoralTintBrush"), B("SXText2Brush")),
            Core.Today.BannerTone.Info => (FirstRun.Pieces.Paint(C(0x333341)), FirstRun.Pieces.Paint(C(0xFFE3C2)), (Brush)new SolidColorBrush(Microsoft.UI.Colors.White), FirstRun.Pieces.Paint(C(0x24242F)), FirstRun.Pieces.Paint(C(0xA9A9B4))),
            _ => (B("SXBrandBrush"), B("SXOnBrandBrush"), B("SXBrandInkBrush"), B("SXBrandTintBrush"), B("SXText2Brush")),
        };

        // Three columns: the icon well and the optional action size to content, and the text takes
        // all the space between them.
        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new() { Width = Microsoft.UI.Xaml.GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = Microsoft.UI.Xaml.GridLength.Auto });

        grid.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 40, Height = 40, CornerRadius = new(12), Background = well,
            Child = new FontIcon { Glyph = glyph, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = mark, FontFamily = new(Icons) },
        });

        var text = new StackPanel { Spacing = 2, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        // The title is built with the default text brush, then given the tone's title brush right
        // after.
        text.Children.Add(Shell.Kit.Nunito(title, 15, Microsoft.UI.Text.FontWeights.Black, "SXTextBrush", false));
        ((Microsoft.UI.Xaml.Controls.TextBlock)text.Children[0]).Foreground = titleBrush;
        var subtitle = Shell.Kit.Nunito(line, 13, Microsoft.UI.Text.FontWeights.Bold, "SXText2Brush", true);
        subtitle.Foreground = lineBrush;
        text.Children.Add(subtitle);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (action is not null)
        {
            // While busy, the button shows "…" and is disabled, so onAction cannot fire again. The
            // button takes the urgent coral look only for the Lost tone.
            var button = SmallButton(busy ? "…" : action, tone == Core.Today.BannerTone.Lost, onAction);
            button.IsEnabled = !busy;
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(button, 2);
            grid.Children.Add(button);
        }

        return new Microsoft.UI.Xaml.Controls.Border
        {
            Background = lift, CornerRadius = new(20), Padding = new(12), Child = grid,
        };
    }

    /// <summary>
    /// The preview's small pill (H 32 -> 36); urgent — Retry, Restart, Later
    /// — wears the warning coral, not brand lime.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Button SmallButton(string text, bool urge, Action action)
    {
        // The primary style gives the base look; a 36 minimum height sets the pill size.
        var button = new Button
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPrimaryButton"],
            Content = text, MinHeight = 36, Padding = new(16, 6, 16, 6), FontSize = 14, CornerRadius = new(12),
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        // Values set locally here take priority over the style's setters, so the urgent colours
        // replace the primary look.
        if (urge)
        {
            button.Background = FirstRun.Pieces.Paint(C(0xD93A42));
            button.BorderBrush = FirstRun.Pieces.Paint(C(0xA82A31));
            button.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        }
        button.Click += (_, _) => action();
        return button;
    }

    // ═════════════════ the seatbelt ═════════════════

    /// <summary>
    /// Five shield points: filled for the intact ones, ringed in sun for
    /// the Warrior lock, grey for the undone.
    /// </summary>
    public static FrameworkElement GuardMeter(int on, int warriorLocked, string label)
    {
        // Always draws exactly five shields, whatever the counts passed in.
        var meter = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        for (int i = 0; i < 5; i++)
        {
            // Filled wins over the sun ring, and counts go from opposite ends. For on = 2 and
            // warriorLocked = 1, shields 0–1 are filled, shield 4 is ringed in sun and shields 2–3
            // are grey rings. If warriorLocked is 0, the test i >= 5 is never true.
            var tint = i < on ? B("SXLeafBrush") : i >= 5 - warriorLocked ? B("SXSunBrush") : B("SXLineBrush");
            meter.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = FirstRun.Pieces.Geometry(Shield), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Width = 12, Height = 14,
                Fill = i < on ? tint : null, Stroke = tint, StrokeThickness = i < on ? 0 : 1.6,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            });
        }
        // The text label follows the shields and also becomes the meter's accessible name, so the
        // shields themselves are not announced.
        var words = Shell.Kit.Text(label, "SXLabel", "SXTextBrush");
        words.Margin = new(6, 0, 0, 0);
        words.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        meter.Children.Add(words);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(meter, label);
        return meter;
    }

    // One mark word carries four looks: the plain status mark, a note,
    // a "go" prompt, a caution.
    public enum PowerMarkStyle { Plain, Note, Act, Fix }

    /// <summary>
    /// One power tile: a 36dp well with its glyph, the optional status mark
    /// top right, title and line below.
    /// </summary>
    public static FrameworkElement PowerTile(string title, string line, string glyph, string? mark, bool markOn, bool lineLeaf, bool live, PowerMarkStyle style = PowerMarkStyle.Plain)
    {
        // The icon well and the optional mark share one cell: the well aligns left and the mark
        // right.
        var well = new Microsoft.UI.Xaml.Controls.Grid();
        well.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 36, Height = 36, CornerRadius = new(10), HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
            Background = B(live ? "SXLineSoftBrush" : "SXSunkBrush"),
            Child = new FontIcon { Glyph = glyph, FontSize = 17, FontFamily = new(Icons), Foreground = B(live ? "SXText2Brush" : "SXDisabledBrush") },
        });
        // Note is plain text; Act and Fix are tinted chips; Plain goes through Mark and is the
        // only style that uses markOn.
        if (mark is not null)
        {
            FrameworkElement chip = style switch
            {
                PowerMarkStyle.Note => Shell.Kit.Nunito(mark, 12, Microsoft.UI.Text.FontWeights.ExtraBold, "SXText3Brush", false),
                PowerMarkStyle.Act => new Microsoft.UI.Xaml.Controls.Border { Background = B("SXBrandTintBrush"), CornerRadius = new(10), Padding = new(8, 3, 8, 3),
                    Child = Shell.Kit.Nunito(mark, 12, Microsoft.UI.Text.FontWeights.Black, "SXBrandInkBrush", false) },
                PowerMarkStyle.Fix => new Microsoft.UI.Xaml.Controls.Border { Background = B("SXCoralTintBrush"), CornerRadius = new(10), Padding = new(8, 3, 8, 3),
                    Child = Shell.Kit.Nunito(mark, 12, Microsoft.UI.Text.FontWeights.Black, "SXCoralInkBrush", false) },
                _ => Mark(mark, markOn),
            };
            chip.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right;
            chip.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
            well.Children.Add(chip);
        }

        // A live tile shows full-strength title and icon colours; a tile that is not live is
        // dimmed. The title trims to one line, and the body wraps to at most two lines before an
        // ellipsis.
        var heading = Shell.Kit.Text(title, "SXSubtitle", live ? "SXTextBrush" : "SXText2Brush");
        heading.TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis;
        heading.Margin = new(0, 12, 0, 0);
        var body = Shell.Kit.Text(line, "SXBody", lineLeaf ? "SXLeafInkBrush" : "SXText2Brush");
        body.TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap;
        body.MaxLines = 2;
        body.TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis;

        var grid = new Microsoft.UI.Xaml.Controls.Grid();
        // The first row is star-sized, so any extra height from the 146 minimum goes under the
        // icon well and pushes title and body to the tile's bottom.
        grid.RowDefinitions.Add(new() { Height = new(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = Microsoft.UI.Xaml.GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = Microsoft.UI.Xaml.GridLength.Auto });
        Microsoft.UI.Xaml.Controls.Grid.SetRow(well, 0);
        well.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        grid.Children.Add(well);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(heading, 1);
        grid.Children.Add(heading);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(body, 2);
        grid.Children.Add(body);

        var tile = new Microsoft.UI.Xaml.Controls.Border
        {
            MinHeight = 146, CornerRadius = new(18), Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineSoftBrush"),
            BorderThickness = new(1), Padding = new(18, 16, 16, 14), Child = grid,
        };
        // Screen readers hear title, mark (when present) and line as one sentence.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(tile, mark is null ? title + ". " + line : $"{title}. {mark}. {line}");
        return tile;
    }

    /// <summary>
    /// A status mark: when on, a dot with leaf-ink text on no background; when off, a crown with
    /// sun-ink text inside a tinted chip.
    /// </summary>
    static FrameworkElement Mark(string words, bool on)
    {
        var inner = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 5 };
        if (on)
        {
            inner.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 7, Height = 7, Fill = B("SXLeafBrush"), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
            inner.Children.Add(Shell.Kit.Nunito(words, 12, Microsoft.UI.Text.FontWeights.Black, "SXLeafInkBrush", false));
            return inner;
        }
        inner.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = FirstRun.Pieces.Geometry("M1.5,4.5 L5,8 L8,2.5 L11,8 L14.5,4.5 L13.3,12 L2.7,12 Z M2.7,13 L13.3,13 L13.3,14.8 L2.7,14.8 Z"),
            Fill = B("SXSunInkBrush"), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Width = 11, Height = 11,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        });
        inner.Children.Add(Shell.Kit.Nunito(words, 12, Microsoft.UI.Text.FontWeights.Black, "SXSunInkBrush", false));
        return new Microsoft.UI.Xaml.Controls.Border { Background = B("SXSunTintBrush"), CornerRadius = new(10), Padding = new(8, 3, 8, 3), Child = inner };
    }

    public static FrameworkElement PowerGrid(IReadOnlyList<FrameworkElement> tiles)
    {
        // Width to column count, so the move is on the width and not the
        // measure.
        const double Min = 180, Gap = 14;
        // Room needed for n columns: 3 columns need 3 × 180 + 2 × 14 = 568, and 4 columns need
        // 776.
        static bool Fits(int n, double width) => width >= n * Min + (n - 1) * Gap;

        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = Gap, RowSpacing = Gap };
        void Place(double width)
        {
            // Tile counts divisible by 3 but not by 4 (3, 6, 9…) use 3 columns, or 2 when narrower
            // than 568. Every other count, including 12 and 0, uses 4 columns, or 2 when narrower
            // than 776.
            var n = tiles.Count % 4 != 0 && tiles.Count % 3 == 0
                ? Fits(3, width) ? 3 : 2
                : Fits(4, width) ? 4 : 2;
            // Resizes that keep the same column count leave the layout alone, so the grid is
            // rebuilt only when the count changes.
            if (grid.ColumnDefinitions.Count == n && grid.Children.Count == tiles.Count) return;
            // Children are cleared before the same tiles are added back, because a XAML element
            // can have only one parent at a time.
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (int i = 0; i < n; i++) grid.ColumnDefinitions.Add(new() { Width = new(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            // Rows are the ceiling of count over columns: 5 tiles in 4 columns make 2 rows, with
            // the fifth tile alone at row 1, column 0.
            for (int r = 0; r < (tiles.Count + n - 1) / n; r++) grid.RowDefinitions.Add(new() { Height = Microsoft.UI.Xaml.GridLength.Auto });
            for (int i = 0; i < tiles.Count; i++)
            {
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(tiles[i], i % n);
                Microsoft.UI.Xaml.Controls.Grid.SetRow(tiles[i], i / n);
                grid.Children.Add(tiles[i]);
            }
        }
        // The first layout assumes a width of 1040, so the grid has columns before it is ever
        // measured; SizeChanged then corrects it to the real width.
        Place(1040);
        grid.SizeChanged += (_, e) => Place(e.NewSize.Width);
        return grid;
    }
}
