/*
 * Builds the reusable pieces of the help screens as WinUI elements made in code. Each factory
 * returns a finished control wired to an action the caller supplies, with colours fetched by token
 * key through B or taken from the solid Brand colour. Cards, keys and chips share one look: a
 * surface-brush face with a soft hairline, inside a button with a shared style and an accessible
 * name. The stateful pieces keep building and updating apart: RoomChip and LineDots hand back
 * their inner parts or an updater, TimerChip.Set refreshes from room facts, and Arc redraws the
 * countdown ring, which BreathRing reuses.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
using CalneTo.Core.Languages;
using CalneTo.Core.Sos;
using Windows.Foundation;
using Windows.UI.Text;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CalneTo.App.Sos;

/// <summary>
/// Shared building blocks of the help screens: glyphs, keys, chips, cards,
/// the count card, the countdown chip and arcs, the glow backdrop and the
/// progress dots.
/// </summary>
internal static partial class SosKit
{
    // Fluent glyphs.
    public const string Close        = "\uE711";
    public const string BackGlyph    = "\uE76B";
    public const string Phone        = "\uE717";
    public const string Chat         = "\uE8BD";
    public const string Heart        = "\uEB51";
    public const string LockGlyph    = "\uE72E";
    public const string Clock        = "\uE823";
    public const string Pencil       = "\uE70F";
    public const string Plus         = "\uE710";
    public const string Tick         = "\uE73E";
    public const string TickCircle   = "\uEC61";
    public const string Warning      = "\uE783";

    /// <summary>The themed brush for a token key.</summary>
    public static Brush B(string key) => Theme.Get(key);

    /// <summary>The brand fill, a solid colour (arcs, focus).</summary>
    public static Windows.UI.Color Brand => (Windows.UI.Color)Application.Current.Resources["SXBrand"];

    /// <summary>
    /// Uses the Fluent icon font, falling back to the MDL2 font for glyphs the first family lacks.
    /// Text scaling is off, so the icon keeps the given size whatever the system text size is.
    /// </summary>
    public static FontIcon Glyph(string glyph, double size, Brush? ink = null)
    {
        var icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = size,
            FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
            FontWeight = FontWeights.Bold,
            IsTextScaleFactorEnabled = false
        };
        // With no ink, the icon keeps the foreground it inherits from its place in the tree.
        if (ink != null) icon.Foreground = ink;
        return icon;
    }

    /// <summary>The glyph a reason wears, for the pickers that pair them.</summary>
    public static string GlyphOf(SosReason r) => r switch
    {
        SosReason.Relationships => "\uE716",
        SosReason.Focus => "\uE71E",
        SosReason.SelfRespect => "\uE734",
        SosReason.Health => "\uE95E",
        SosReason.Energy => "\uE945",
        SosReason.Family => "\uE80F",
        SosReason.Confidence => "\uE8E1",
        SosReason.Future => "\uE72A",
        SosReason.Freedom => "\uE909",
        _ => "\uE706"
    };

    /// <summary>Centres a text block (the screens lean centre).</summary>
    public static TextBlock Centered(TextBlock text) { text.TextAlignment = TextAlignment.Center; text.HorizontalAlignment = HorizontalAlignment.Center; return text; }

    /// <summary>Body text that wraps instead of clipping at the card edge, with
    /// an optional line height given as a multiple of the size.</summary>
    public static TextBlock Wrapped(string text, double size, FontWeight weight, string brush, double lineHeight = 0)
    {
        var t = Kit.Nunito(text, size, weight, brush, wrap: true);
        // The line height is a multiple of the size: size 15 with lineHeight 1.4 gives a
        // LineHeight of 21. The default 0 leaves the text block's own spacing.
        if (lineHeight > 0) t.LineHeight = size * lineHeight;
        return t;
    }

    /// <summary>A full-width key (primary: the brand fill; secondary: the
    /// surface well; ghost: bare brand ink); glyph and words go in one
    /// content StackPanel.</summary>
    public static Button Key(string text, string? glyph, string kind, Action action, bool fill = true)
    {
        // The glyph sits before the words in a centred row. The words trim with an ellipsis rather
        // than wrapping, so the key stays one line high.
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        if (glyph != null) content.Children.Add(Glyph(glyph, 14));
        content.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Only the exact kind "primary" gets the primary style; every other string gets the
        // secondary style.
        var b = new Button
        {
            Content = content,
            Style = (Style)Application.Current.Resources[kind == "primary" ? "SXPrimaryButton" : "SXSecondaryButton"],
            HorizontalAlignment = fill ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinHeight = 48
        };
        // Ghost and secondary are repainted here. "primary" and any unrecognised kind fall to
        // default, which keeps the template fill and only adds the brand lip border.
        switch (kind)
        {
            case "ghost": b.Background = Theme.Clear; b.BorderThickness = new Thickness(0); b.Foreground = B("SXBrandInkBrush"); break;
            case "secondary": b.Background = B("SXSurfaceBrush"); b.BorderBrush = B("SXLineBrush"); b.Foreground = B("SXTextBrush"); break;
            default: b.BorderBrush = B("SXBrandLipBrush"); break; // primary: the fill is the template's, themed
        }
        // The key is named by its words alone, so assistive tech reads the label rather than the
        // glyph and text inside it.
        AutomationProperties.SetName(b, text);
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>The small round key: a 28px well with a hairline around a
    /// glyph, with a tooltip and an accessible name.</summary>
    public static Button RoundKey(string glyph, string label, Action action)
    {
        // A radius of 14 on a 28px square makes the face a circle. The button gets the same radius
        // so its rounding stays in step with the face.
        var face = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineSoftBrush"),
            BorderThickness = new Thickness(1),
            Child = Glyph(glyph, 10, B("SXText2Brush"))
        };
        var b = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Content = face, CornerRadius = new CornerRadius(14) };
        // Both the tooltip and the accessible name carry the label, because the key shows only a
        // glyph.
        ToolTipService.SetToolTip(b, label);
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>The top-left room chip: a lock mark and the room name on the
    /// surface well; returns the chip, its name and its mark.</summary>
    public static (Border Chip, TextBlock Name, FontIcon Lock) RoomChip()
    {
        var mark = Glyph(LockGlyph, 11, ink: B("SXBrandInkBrush"));
        // The name starts empty. Callers fill Name.Text later and may restyle Lock, which is why
        // both come back alongside the chip.
        var name = Kit.Nunito("", 13, FontWeights.ExtraBold, "SXText2Brush", wrap: false);
        name.VerticalAlignment = VerticalAlignment.Center;
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(mark);
        stack.Children.Add(name);
        // A MinHeight of 30 with a radius of 15 makes a pill whose ends are full half-circles at
        // the minimum height.
        var chip = new Border
        {
            MinHeight = 30, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(15),
            Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineSoftBrush"), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, Child = stack
        };
        return (chip, name, mark);
    }

    /// <summary>A door card: a brand glyph over its label, both centred.</summary>
    public static Button RoomDoor(string glyph, string label, Action action)
    {
        var words = Kit.Nunito(label, 14, FontWeights.Black, "SXTextBrush", wrap: false);
        words.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var icon = Glyph(glyph, 20, B("SXBrandInkBrush"));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(icon);
        stack.Children.Add(words);
        // The label also becomes the card's accessible name, with a radius of 14 and a minimum
        // height of 76.
        return Card(stack, 14, 76, action, label);
    }

    /// <summary>A full-width clickable card on the surface well that washes to
    /// the sunk tone while the pointer is over it.</summary>
    public static Button Card(UIElement content, double radius, double minHeight, Action action, string label)
    {
        var face = new Border
        {
            MinHeight = minHeight, CornerRadius = new CornerRadius(radius),
            Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineSoftBrush"),
            BorderThickness = new Thickness(1), Child = content
        };
        var b = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"], Content = face,
            CornerRadius = new CornerRadius(radius), HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The resting brush is captured once, when the card is built. The pointer handlers then
        // swap between that brush and the sunk brush, so leaving the card brings back the brush
        // from build time.
        var surface = face.Background;
        var wash = Theme.Get("SXSunkBrush");
        b.PointerEntered += (_, _) => face.Background = wash;
        b.PointerExited += (_, _) => face.Background = surface;
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>A reason shown as a row: its glyph in a tinted square beside
    /// its name.</summary>
    public static Border ReasonRow(SosReason r)
    {
        // Returns a plain Border rather than a button, so the row shows a reason without taking
        // clicks or focus. It still gets a name so assistive tech can read it.
        var icon = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(10),
            Background = B("SXBrandTintBrush"), Child = Glyph(GlyphOf(r), 16, B("SXBrandInkBrush"))
        };
        var name = Kit.Fredoka(SosWords.Name(r), 18, "SXTextBrush");
        name.VerticalAlignment = VerticalAlignment.Center;
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(icon);
        stack.Children.Add(name);
        var row = new Border
        {
            MinHeight = 60, Padding = new Thickness(16, 0, 16, 0), CornerRadius = new CornerRadius(14),
            Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineSoftBrush"), BorderThickness = new Thickness(1),
            Child = stack
        };
        AutomationProperties.SetName(row, SosWords.Name(r));
        return row;
    }

    /// <summary>A reason as a pickable chip: glyph, name (two lines at most)
    /// and, when chosen, a ticked circle on the brand tint.</summary>
    public static Button ReasonChip(SosReason r, bool on, Action action)
    {
        // The grid has three columns: a fixed 20px for the glyph, a star column so the name takes
        // the remaining width and wraps, and an Auto column for the tick. The Auto column has no
        // width when the reason is not chosen, because no tick is added.
        var grid = new Grid { ColumnSpacing = 10, VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Glyph(GlyphOf(r), 15, B("SXBrandInkBrush")));
        var name = Wrapped(SosWords.Name(r), 14, FontWeights.Black, "SXTextBrush");
        // Two lines at most keeps a long name from making the chip taller than two rows.
        name.MaxLines = 2;
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        if (on)
        {
            var tick = Glyph(TickCircle, 15, new SolidColorBrush(Brand));
            Grid.SetColumn(tick, 2);
            grid.Children.Add(tick);
        }
        // The chosen look pairs a 1.5px solid Brand border with the brand tint. The unchosen look
        // is the surface with a 1px hairline.
        var face = new Border
        {
            MinHeight = 46, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(12),
            Background = on ? B("SXBrandTintBrush") : B("SXSurfaceBrush"),
            BorderBrush = on ? new SolidColorBrush(Brand) : B("SXLineSoftBrush"),
            BorderThickness = new Thickness(on ? 1.5 : 1),
            Child = grid
        };
        var b = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"], Content = face,
            CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(b, SosWords.Name(r));
        // The chosen state is fixed when the chip is built and nothing here updates it, so showing
        // a different choice needs a new chip.
        if (on) AutomationProperties.SetItemStatus(b, Lang.T("Selected"));
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>The two counts (surface card, radius 14, halves divided by a
    /// thin hairline; each half is an eyebrow over its number, with the +1
    /// halo popping in a beat after the number lands). Whichever count is null
    /// is simply absent; returns null when there is nothing to show, so the
    /// caller collapses the card instead.</summary>
    public static FrameworkElement? CountCard(int? beaten, int? day)
    {
        // Columns are added in the order beaten, rule, day. With both counts present they are
        // star, 1px and star at columns 0, 1 and 2. With only day there is one star column at 0
        // and no rule.
        if (beaten == null && day == null) return null;
        var grid = new Grid();
        var column = 0;
        // Half stacks the eyebrow label over the value, with the same padding for both halves.
        FrameworkElement Half(string label, FrameworkElement value) => new StackPanel
        {
            Spacing = 4, Padding = new Thickness(18, 14, 18, 14),
            Children = { Kit.Nunito(label, 12.5, FontWeights.ExtraBold, "SXText3Brush", wrap: false), value }
        };
        // Add appends a star column, places the half in it and advances the shared column counter,
        // so halves land in the order they are added.
        void Add(FrameworkElement half)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(half, column++);
            grid.Children.Add(half);
        }
        if (beaten is { } n)
        {
            // The halo starts invisible at 20% scale around its centre. Pop depends on this
            // ScaleTransform and this zero opacity as its starting state.
            var halo = new Border
            {
                Height = 22, Padding = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(11),
                Background = B("SXLeafTintBrush"), VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform { ScaleX = 0.2, ScaleY = 0.2 },
                Child = Kit.Nunito("+1", 12.5, FontWeights.Black, "SXLeafInkBrush", wrap: false)
            };
            ((TextBlock)halo.Child).VerticalAlignment = VerticalAlignment.Center;
            // The Raw view keeps the decorative "+1" out of the accessibility tree; the half's own
            // name already carries the count.
            AutomationProperties.SetAccessibilityView(halo, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            // Loaded fires once the halo is in the live tree, so the 600ms delay counts from when
            // the card appears, not from when it is built.
            halo.Loaded += (_, _) => Pop(halo, delayMs: 600);
            var value = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            value.Children.Add(Kit.Fredoka($"{n}", 28, "SXTextBrush"));
            value.Children.Add(halo);
            var half = Half(SosWords.Beaten, value);
            AutomationProperties.SetName(half, $"{SosWords.Beaten}: {n}");
            Add(half);
        }
        if (beaten != null && day != null)
        {
            // The 1px hairline column exists only when both halves are present.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
            var rule = new Border { Background = B("SXLineSoftBrush") };
            Grid.SetColumn(rule, column++);
            grid.Children.Add(rule);
        }
        if (day is { } dayOfSit)
        {
            var half = Half(SosWords.Growing, Kit.Fredoka(SosWords.Day(dayOfSit), 28, "SXTextBrush"));
            AutomationProperties.SetName(half, $"{SosWords.Day(dayOfSit)}, {SosWords.Growing}");
            Add(half);
        }
        return new Border
        {
            CornerRadius = new CornerRadius(14), Background = B("SXSurfaceBrush"),
            BorderBrush = B("SXLineSoftBrush"), BorderThickness = new Thickness(1), Child = grid
        };
    }

    /// <summary>The "+1" entrance: scales up from its centre with a slight
    /// overshoot and fades in after the given delay; under reduce motion it
    /// simply appears still.</summary>
    private static void Pop(FrameworkElement element, double delayMs)
    {
        // With reduced motion, removing the transform shows the element at its natural size.
        if (Frames.ReduceMotion) { element.Opacity = 1; element.RenderTransform = null; return; }
        // BeginTime delays the whole board, and keyframe times count from that start. With a 600ms
        // delay, the element is fully opaque at 800ms, reaches 1.12 scale at 860ms and settles at
        // 1.0 at 1020ms.
        var board = new Storyboard { BeginTime = TimeSpan.FromMilliseconds(delayMs) };
        // Adds one keyframe animation per property, each frame easing out quadratically to its
        // value, aimed at the element through a property path.
        static void Add(Storyboard board, FrameworkElement element, string property,
            (double ms, double value)[] keys)
        {
            var anim = new DoubleAnimationUsingKeyFrames();
            foreach (var (ms, value) in keys)
                anim.KeyFrames.Add(new EasingDoubleKeyFrame
                {
                    KeyTime = TimeSpan.FromMilliseconds(ms), Value = value,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                });
            Storyboard.SetTarget(anim, element);
            Storyboard.SetTargetProperty(anim, property);
            board.Children.Add(anim);
        }
        // This path goes through RenderTransform into a ScaleTransform, so it only resolves if the
        // element carries a ScaleTransform when the board begins.
        Add(board, element, "(UIElement.RenderTransform).(ScaleTransform.ScaleX)",
            [(0, 0.2), (260, 1.12), (420, 1.0)]);
        Add(board, element, "(UIElement.RenderTransform).(ScaleTransform.ScaleY)",
            [(0, 0.2), (260, 1.12), (420, 1.0)]);
        Add(board, element, "(UIElement.Opacity)", [(0, 0), (200, 1)]);
        board.Begin();
    }

    /// <summary>The ember-glow frame: a soft brand flare behind the ember at
    /// the bottom, with the clip reaching 200px past the sides and top so the
    /// flare fades out rather than cutting.</summary>
    public static Grid EmberGlow(double height, EmberView ember)
    {
        // The grid has a fixed height. The flare and then the ember are added, both aligned to the
        // bottom, so the ember draws over the flare.
        var grid = new Grid { Height = height };
        // The gradient is centred 88% of the way down the flare's box, so the brightest point sits
        // near its bottom. It fades from alpha 45 to fully transparent at the rim.
        var flareBrush = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.88), GradientOrigin = new Point(0.5, 0.88),
            RadiusX = 0.5, RadiusY = 0.5
        };
        var c = Brand;
        flareBrush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(45, c.R, c.G, c.B), Offset = 0 });
        flareBrush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0, c.R, c.G, c.B), Offset = 1 });
        // The 300x120 flare hangs 50px below the grid's bottom through its negative margin.
        var flare = new Border
        {
            Width = 300, Height = 120, Background = flareBrush,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, -50)
        };
        AutomationProperties.SetAccessibilityView(flare, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        grid.Children.Add(flare);
        ember.HorizontalAlignment = HorizontalAlignment.Center;
        ember.VerticalAlignment = VerticalAlignment.Bottom;
        grid.Children.Add(ember);
        grid.Clip = null;
        // The clip is rebuilt on every size change. It runs from (-200,-200) with width+400 and
        // height+200, so it reaches 200px past the left, right and top but stops at the bottom
        // edge. For a 360x220 grid it covers x from -200 to 560 and y from -200 to 220.
        grid.SizeChanged += (_, e) => grid.Clip = new RectangleGeometry
        {
            Rect = new Rect(-200, -200, e.NewSize.Width + 400, e.NewSize.Height + 200)
        };
        return grid;
    }

    /// <summary>The always-present help chip: heart glyph and the chip words
    /// on the coral tint, opening the help screen.</summary>
    public static Button Chip(Action open)
    {
        var ink = B("SXCoralInkBrush");
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(Glyph(Heart, 15, ink));
        var words = Kit.Fredoka(SosWords.Chip, 16, "SXCoralInkBrush");
        // CharacterSpacing is measured in thousandths of an em, so 40 adds slight tracking.
        words.CharacterSpacing = 40;
        words.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(words);
        // The border colour depends on Theme.Current, read once here: alpha 71 in the dark theme,
        // opaque otherwise, with the same RGB.
        var edge = Windows.UI.Color.FromArgb(Theme.Current == ElementTheme.Dark ? (byte)71 : (byte)255, 255, 163, 166);
        var face = new Border
        {
            Height = 34, Padding = new Thickness(9, 0, 12, 0), CornerRadius = new CornerRadius(17),
            Background = B("SXCoralTintBrush"), BorderBrush = new SolidColorBrush(edge), BorderThickness = new Thickness(2),
            Child = content
        };
        var b = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Content = face, CornerRadius = new CornerRadius(17), VerticalAlignment = VerticalAlignment.Center };
        // The tooltip shows the screen title, while the accessible name uses the separate chip
        // label.
        ToolTipService.SetToolTip(b, SosWords.Title);
        AutomationProperties.SetName(b, SosWords.ChipLabel);
        b.Click += (_, _) => open();
        return b;
    }

    /// <summary>The countdown chip: a small ring of the time left beside the
    /// clock words; a tap acts only once the time is up.</summary>
    public sealed class TimerChip : Button
    {
        private readonly Path _arc;
        private readonly FontIcon _tick;
        private readonly TextBlock _words;
        /// <summary>
        /// Holds the Released flag from the last Set. It gates both the click and the tab stop, and
        /// stays false until the first Set.
        /// </summary>
        private bool _released;

        /// <summary><paramref name="onDone"/> runs on a tap once the time is up.</summary>
        public TimerChip(Action onDone)
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"];
            // The grey ring and the arc both use a 2.5px stroke. Set draws the arc with an inset
            // of 1.25, half that stroke, so it lies along the centre of the ring's stroke in the
            // 14px well.
            _arc = new Path { StrokeThickness = 2.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Stroke = new SolidColorBrush(Brand) };
            _tick = Glyph(Tick, 7, B("SXBrandInkBrush"));
            _words = Kit.Nunito("", 13, FontWeights.Black, "SXTextBrush", wrap: false);
            var well = new Grid { Width = 14, Height = 14 };
            well.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
                { Stroke = B("SXLineBrush"), StrokeThickness = 2.5 });
            well.Children.Add(_arc);
            _tick.HorizontalAlignment = HorizontalAlignment.Center;
            _tick.VerticalAlignment = VerticalAlignment.Center;
            well.Children.Add(_tick);
            _words.VerticalAlignment = VerticalAlignment.Center;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(well);
            row.Children.Add(_words);
            Content = new Border
            {
                MinHeight = 28, Padding = new Thickness(9, 0, 12, 0), CornerRadius = new CornerRadius(14),
                Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineSoftBrush"), BorderThickness = new Thickness(1),
                Child = row
            };
            CornerRadius = new CornerRadius(14);
            // The flag is checked when the tap happens, so taps during the countdown do nothing.
            Click += (_, _) => { if (_released) onDone(); };
        }

        /// <summary>
        /// The chip runs no timer of its own. It changes only when Set is called with fresh room
        /// facts, and shows empty words and no arc until then.
        /// </summary>
        public void Set(SosRoomFacts facts)
        {
            _released = facts.Released;
            // The chip is not a tab stop while counting, so keyboard users skip a key that cannot
            // act yet.
            IsTabStop = facts.Released;
            _tick.Visibility = facts.Released ? Visibility.Visible : Visibility.Collapsed;
            _words.Text = facts.Released ? SosWords.TimeUp : SosLogic.Clock(facts.RemainingMs);
            // Released forces a full ring; otherwise the fraction comes from SosLogic.TimeLeft.
            Arc(_arc, 14, 1.25, facts.Released ? 1 : SosLogic.TimeLeft(facts.RemainingMs, facts.TotalMs));
            // The accessible name switches between the action offered once time is up and the
            // remaining time.
            AutomationProperties.SetName(this, facts.Released ? SosWords.TimeUpAction : SosWords.TimeLeft(SosLogic.Clock(facts.RemainingMs)));
        }
    }

    /// <summary>The ring's arc: the remaining fraction swept clockwise from
    /// twelve, drawn at the given size with its radius set in by the inset;
    /// the geometry is rebuilt whole on each change.</summary>
    public static void Arc(Path path, double size, double inset, double fraction)
    {
        // Clamping first lets out-of-range fractions fall into the empty or full cases below.
        fraction = Math.Clamp(fraction, 0, 1);
        var x = size / 2;
        var r = x - inset;
        if (fraction <= 0.0005) { path.Data = null; return; } // spent: nothing left to draw
        if (fraction >= 0.9995)
        {
            // Full: one unbroken circle rather than a near-zero seam.
            path.Data = new EllipseGeometry { Center = new Point(x, x), RadiusX = r, RadiusY = r };
            return;
        }
        // The end angle is measured from the positive x axis with y pointing down, so -90 degrees
        // is twelve o'clock. For fraction 0.25, size 14 and inset 1.25: x is 7, r is 5.75 and the
        // angle is 0, so the arc runs clockwise from (7, 1.25) to (12.75, 7). For 0.75 it ends at
        // (1.25, 7).
        var start = (-90.0 + 360.0 * fraction) * Math.PI / 180;
        // The figure is open and unfilled, so only the stroke shows.
        var figure = new PathFigure { StartPoint = new Point(x, x - r), IsClosed = false, IsFilled = false };
        // Past half a turn, IsLargeArc makes the segment take the long way between the same two
        // endpoints.
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(x + r * Math.Cos(start), x + r * Math.Sin(start)),
            Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = fraction > 0.5
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        path.Data = geometry;
    }

    /// <summary>A row of dots where the picked one is drawn wide in the brand
    /// colour; returns the row and its updater so each screen keeps its own
    /// count.</summary>
    public static (StackPanel Row, Action<int> Set) LineDots(int count)
    {
        // The updater closes over these dots and brushes, so each call of LineDots has its own
        // state.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        var on = new Microsoft.UI.Xaml.Media.SolidColorBrush(Brand);
        var off = B("SXLineBrush");
        var dots = new List<Border>();
        for (var i = 0; i < count; i++)
        {
            // Every dot starts narrow and unlit, so no dot shows as picked until Set is called.
            var dot = new Border { Height = 6, Width = 6, CornerRadius = new CornerRadius(3), Background = off };
            dots.Add(dot);
            row.Children.Add(dot);
        }
        // The Raw view keeps the decorative row out of the accessibility tree.
        AutomationProperties.SetAccessibilityView(row, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        // Widens only the dot at the picked index; an index outside 0..count-1 leaves every dot
        // narrow. With count 4, Set(1) gives widths 6, 16, 6, 6.
        void Set(int picked)
        {
            for (var i = 0; i < dots.Count; i++)
            {
                dots[i].Width = i == picked ? 16 : 6;
                dots[i].Background = i == picked ? on : off;
            }
        }
        return (row, Set);
    }
}
