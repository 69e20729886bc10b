/*
 * Builds the reward shop's interface in code: every public method returns a fresh element tree,
 * and the caller places it and owns it from then on. Colours come either from the theme by key,
 * through B, or from fixed RGB values, through Fixed. Coin is reused by CoinChip and CaptionLabel,
 * and Dock usually receives buttons made by Sx. A Stage is given art and an already-built dock,
 * and the caller's Action callbacks run on clicks and hovers. Each piece sets its own
 * screen-reader name, item status or live setting, and hides pure decoration.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using static CalneTo.App.FirstRun.Pieces;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CalneTo.App.Shop;

// The kit every room of the shop is built from.
internal static class ShopKit
{
    /// <summary>
    /// A comma-separated family list lets XAML use the first installed font and fall back to the
    /// next, so the glyph constants below still draw when only the second font exists.
    /// </summary>
    public const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";
    public const string LockGlyph  = "\uE72E";
    public const string BackGlyph  = "\uE72B";
    public const string CheckGlyph = "\uE73E";
    public const string CloseGlyph = "\uE711";
    public const string HandGlyph  = "\uEB51";
    public const string MoonGlyph  = "\uE708";
    public const string BookGlyph  = "\uE736";
    public const string StarGlyph  = "\uE734";

    // The room is 430 across at most.
    public const double StageWidth = 430;

    // Where the art stops growing.
    public const double EmberMax = 400;

    /// <summary>
    /// StageRadius rounds the Stage's outer border, and DockHeight is the minimum height of a Dock
    /// card.
    /// </summary>
    public const double StageRadius = 26;
    public const double DockHeight = 84;

    // The size of a place's picture on its tab.
    public const double Thumb = 48;

    /// <summary>
    /// B resolves a brush through the theme by resource key, while Fixed paints a literal RGB value
    /// with an optional opacity that no key lookup can change.
    /// </summary>
    public static Brush B(string key) => Shell.Theme.Get(key);
    public static Brush Fixed(uint rgb, double alpha = 1) => Paint(Hex(rgb, alpha));

    /// <summary>
    /// Glyphs are bold unless told otherwise, and size is the font size, so it also sets the icon's
    /// size.
    /// </summary>
    public static FontIcon Glyph(string glyph, double size, Brush ink, bool bold = true) => new() {
        Glyph = glyph,
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        FontFamily = new FontFamily(Icons),
        Foreground = ink
    };

    // The coin, drawn at any size, so it can sit next to a price or a
    // balance.
    public static FrameworkElement Coin(double size)
    {
        // The coin is drawn once on a 24 by 24 canvas, and the Viewbox at the end scales that
        // whole canvas to the requested size; Coin(12), for example, halves every shape.
        var coin = new Canvas { Width = 24, Height = 24 };
        // Children paint in the order they are added, so this darker disc lies under the face disc
        // added next. It sits 1.4 lower (top 2.5 against 1.1), so only a sliver shows beneath the
        // face.
        var shadow = new Ellipse { Width = 21, Height = 21, Fill = Fixed(0xD08A0E) };
        Canvas.SetLeft(shadow, 1.5);
        Canvas.SetTop(shadow, 2.5);
        coin.Children.Add(shadow);

        // Centre and origin both sit up and to the left of the middle, so the lightest stop falls
        // there. A radius of 0.8 of the box carries the gradient past the disc's edge.
        var metal = new RadialGradientBrush {
            Center = new Point(0.35, 0.30), GradientOrigin = new Point(0.35, 0.30), RadiusX = 0.8, RadiusY = 0.8
        };
        metal.GradientStops.Add(new GradientStop { Color = Hex(0xFFE48A), Offset = 0 });
        metal.GradientStops.Add(new GradientStop { Color = Hex(0xFFC53D), Offset = 0.55 });
        metal.GradientStops.Add(new GradientStop { Color = Hex(0xF0A91C), Offset = 1 });
        var disc = new Ellipse { Width = 21, Height = 21, Fill = metal };
        Canvas.SetLeft(disc, 1.5);
        Canvas.SetTop(disc, 1.1);
        coin.Children.Add(disc);

        // This ring is centred on the face disc: 1.5 + 21/2 = 12 across and 1.1 + 21/2 = 11.6
        // down.
        coin.Children.Add(new Path {
            Data = new EllipseGeometry { Center = new Point(12, 11.6), RadiusX = 7.6, RadiusY = 7.6 },
            Stroke = Fixed(0xE5A01C), StrokeThickness = 1.4
        });
        // Path data strings are turned into geometry by FirstRun.Pieces.Geometry, and each later
        // shape paints over the earlier ones.
        coin.Children.Add(new Path {
            Data = FirstRun.Pieces.Geometry("M8.2,15.4 C8.2,10.6 11,7.8 16,7.6 C16,12.4 13,15.4 8.2,15.4 Z"), Fill = Fixed(0xE09A12)
        });
        coin.Children.Add(Stroke("M8.6,15 C10.4,12.8 12.2,11.2 14.4,9.8", Fixed(0xFFE7A0), 1.1));
        coin.Children.Add(Stroke("M6,8.2 C7,6 9,4.8 11,4.6", Fixed(0xFFFFFF, 0.75), 1.5));

        // The coin takes no hits, so a click passes through to the button that holds it. Its Raw
        // accessibility view keeps it out of the screen-reader tree, because the chip or caption
        // around it carries the words.
        var view = new Viewbox { Width = size, Height = size, Child = coin, IsHitTestVisible = false };
        AutomationProperties.SetAccessibilityView(view, AccessibilityView.Raw);
        return view;
    }

    /// <summary>
    /// This helper makes an unfilled path with round caps at both ends; only Coin uses it.
    /// </summary>
    private static Path Stroke(string data, Brush ink, double width) => new() {
        Data = FirstRun.Pieces.Geometry(data),
        Stroke = ink,
        StrokeThickness = width,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round
    };

    // The wallet as the shop shows it: the coin and the balance.
    //
    // `goal` is the share already earned towards the next thing, between
    // 0 and 1, or null when there is nothing left to buy. When given, it
    // is drawn as an arc around the coin.
    public static Button CoinChip(string balance, string description,
                                  double? goal, Action action)
    {
        // The chip's face is a row: the coin (with a ring when there is a goal), then the balance
        // text.
        var face = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The share is clamped to 0..1 before Arc sees it, so a value of 1.3 draws a full ring and
        // -0.2 draws none.
        if (goal is { } towards)
        {
            const double diameter = 25;
            // The wrap is 30 by 30, five more than the track's diameter of 25. The arc is centred
            // at (15, 15), the same centre the aligned track and coin get.
            var wrap = new Grid { Width = diameter + 5, Height = diameter + 5 };
            wrap.Children.Add(new Ellipse { Width = diameter, Height = diameter,
                Stroke = Fixed(0xFFFFFF), StrokeThickness = 3.2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center });
            // The arc is added after the white track, so the earned part paints over it.
            wrap.Children.Add(new Path {
                Data = Arc((diameter + 5) / 2, (diameter + 5) / 2, 11.9, Math.Clamp(towards, 0, 1)),
                Stroke = Fixed(0xE0A21A), StrokeThickness = 3.2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            });
            // Inside the ring the coin is 20 across; without a goal it is drawn at 22.
            var coinFace = Coin(diameter - 5);
            coinFace.HorizontalAlignment = HorizontalAlignment.Center;
            coinFace.VerticalAlignment = VerticalAlignment.Center;
            wrap.Children.Add(coinFace);
            face.Children.Add(wrap);
        }
        else face.Children.Add(Coin(22));

        var amount = Shell.Kit.Fredoka(balance, 17, "SXSunInkBrush");
        amount.VerticalAlignment = VerticalAlignment.Center;
        face.Children.Add(amount);

        // The face Border sits on the Button, whose Background shows only as a 3-pixel strip under
        // it because of the bottom padding. The left padding is 4 with a ring and 7 without one.
        var chip = new Button {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = new Border {
                Height = 36, CornerRadius = new CornerRadius(18),
                Background = B("SXSunTintBrush"),
                Padding = new Thickness(goal is null ? 7 : 4, 0, 12, 0),
                Child = face
            },
            Background = B("SXSunEdgeBrush"), CornerRadius = new CornerRadius(18),
            Padding = new Thickness(0, 0, 0, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Screen readers hear the description, not the balance digits shown on the face.
        AutomationProperties.SetName(chip, description);
        // Action is invoked on every click with no null check, unlike Sx, so callers must pass
        // one.
        chip.Click += (_, _) => action();
        return chip;
    }

    // The part of a circle that `share` covers, clockwise from the top.
    private static Geometry Arc(double cx, double cy, double r, double share)
    {
        // A share of zero or less gives an empty geometry. From 0.999 up a whole ellipse is
        // returned, because an arc whose end meets its start draws nothing.
        if (share <= 0) return new PathGeometry();
        if (share >= 0.999) return new EllipseGeometry { Center = new Point(cx, cy), RadiusX = r, RadiusY = r };

        // The y axis points down, so the top of the circle is (cx, cy - r). For example, share
        // 0.25 gives rad = π/2 and an end point of (cx + r, cy), the right-hand point of the
        // circle.
        var rad = share * 2 * Math.PI;
        var start = new Point(cx, cy - r);
        var end = new Point(cx + r * Math.Sin(rad), cy - r * Math.Cos(rad));
        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        // IsLargeArc is set above one half, otherwise the shorter of the two possible arcs would
        // be drawn; share 0.75 needs the long way round.
        figure.Segments.Add(new ArcSegment {
            Point = end,
            Size = new Size(r, r),
            IsLargeArc = share > 0.5,
            SweepDirection = SweepDirection.Clockwise
        });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }


    // The look of a button.
    //
    //   Primary    the brand one: what to do next
    //   Secondary  outlined, on the surface colour
    //   Quiet      small and still, no lip
    //   Leaf       green
    //   Ghost      no fill, only the words
    //   Premium    gold: a price
    //   Danger     red
    public enum Look { Primary, Secondary, Quiet, Leaf, Ghost, Premium, Danger }

    // A CalneTo button card. `glyph` (a Segoe font glyph, e.g. an open
    // padlock) is drawn before the words when the button needs one.
    public static Button Sx(string text, Look look, Action action,
                            bool small = false,
                            bool enabled = true, string glyph = null,
                            bool large = false, bool fill = false)
    {
        // If both large and small are set, large decides height and font (54 and 17), while small
        // still decides side padding and corner (14 and 12). A plain button is 46 high, with 16pt
        // text, 20 padding and a 16 corner.
        double height = large ? 54 : small ? 38 : 46;
        double size = large ? 17 : small ? 14 : 16;
        double side = small ? 14 : 20;
        double corner = small ? 12 : 16;

        // Face / lip / ink / outline for each look.
        Brush edge;
        Brush lip;
        Brush ink;
        Brush line;
        // Disabled overrides any look: a sunk face, disabled ink, and neither lip nor outline.
        if (!enabled) { edge = B("SXSunkBrush"); lip = null; ink = B("SXDisabledBrush"); line = null; }
        else switch (look)
        {
            case Look.Primary: edge = B("SXBrandBrush");  lip = B("SXBrandLipBrush");  ink = B("SXOnBrandBrush"); line = null; break;
            case Look.Secondary: edge = B("SXSurfaceBrush"); lip = B("SXLineBrush");
                 ink = B("SXBrandInkBrush"); line = B("SXLineBrush"); break;
            case Look.Leaf: edge = Fixed(0x6A9E25); lip = Fixed(0x3F6B0E); ink = Fixed(0xFFFFFF); line = null; break;
            case Look.Ghost: edge = Shell.Theme.Clear; lip = null; ink = B("SXBrandInkBrush"); line = null; break;
            case Look.Premium: edge = B("SXSunBrush"); lip = B("SXSunLipBrush"); ink = Fixed(0x19171F); line = null; break;
            case Look.Danger: edge = Fixed(0xD93A42); lip = Fixed(0xB42A31); ink = Fixed(0xFFFFFF); line = null; break;
            // Quiet has no case of its own, so it lands here: a sunk face, text ink and no lip.
            default: edge = B("SXSunkBrush"); lip = null; ink = B("SXTextBrush"); line = null; break;
        }

        // The lip is the Button's Background showing through 4 pixels of bottom padding. Looks
        // without a lip get 0, so they have no strip and do not move when pressed.
        double lift = lip is null ? 0 : 4;
        // Long labels wrap and are cut at two lines.
        var title = new TextBlock {
            Text = text,
            FontFamily = (FontFamily)Application.Current.Resources["SXTextBlackFont"],
            FontWeight = FontWeights.Black,
            FontSize = size,
            Foreground = ink,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, MaxLines = 2
        };

        FrameworkElement content = title;
        // When a glyph is given, it goes before the words, one point smaller and in the same ink.
        if (glyph is not null)
            content = new StackPanel {
                Orientation = Orientation.Horizontal, Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { Glyph(glyph, size - 1, ink), title }
            };

        // An outline is 2 wide and appears only for Secondary; every other look has thickness 0.
        var face = new Border {
            Background = edge,
            BorderBrush = line,
            BorderThickness = new Thickness(line is null ? 0 : 2),
            CornerRadius = new CornerRadius(corner),
            MinHeight = height, Padding = new Thickness(side, 0, side, 0), Child = content
        };

        // With no lip, the Background is the theme's clear brush, so nothing shows under the face.
        // Buttons align right unless fill stretches them or the caller changes it.
        var button = new Button {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face,
            Background = lip ?? Shell.Theme.Clear,
            CornerRadius = new CornerRadius(corner),
            Padding = new Thickness(0, 0, 0, lift),
            IsEnabled = enabled,
            HorizontalAlignment = fill ? HorizontalAlignment.Stretch : HorizontalAlignment.Right
        };
        // The automation name is the text alone; the glyph adds nothing to what is read.
        AutomationProperties.SetName(button, text);

        // Dims a little on hover.
        button.PointerEntered += (_, _) => {
            // Hover dims only an enabled button, but leaving always restores full opacity.
            if (button.IsEnabled) face.Opacity = 0.92;
        };
        button.PointerExited += (_, _) => face.Opacity = 1;
        // Pushed down onto its lip while pressed.
        button.PointerPressed += (_, _) => { if (lift > 0) face.RenderTransform = new TranslateTransform { Y = lift }; };
        button.PointerReleased += (_, _) => { face.RenderTransform = null; };
        button.PointerCaptureLost += (_, _) => { face.RenderTransform = null; };
        // A null action is allowed: the button still shows, and clicking it does nothing.
        if (action is not null) button.Click += (_, _) => action();
        return button;
    }

    // -- The stage, and its dock --------------------------------------

    // A room puts its picture on the stage and its choices in the dock
    // at the floor. `hint`, when given, is shown between the two.
    public static Border Stage(FrameworkElement art, FrameworkElement dock,
                               string hint = null, Action<Canvas> glowShown = null)
    {
        // The picture takes every spare pixel; the hint and the dock take
        // what they need.
        var surface = new Grid();
        // Row 0 (star) holds the stage, row 1 the optional hint, row 2 the dock.
        surface.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        surface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        surface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The glow first in this grid, before the art, so a figure lands
        // on its own light.
        var glow = new Canvas { IsHitTestVisible = false };
        // The disc and shadow get their size and place only in SizeChanged below; until the first
        // layout they have no size.
        var disc = new Ellipse();
        var tint = new RadialGradientBrush();
        // The disc's fill fades from an opacity of 0.26 at its centre to fully transparent at its
        // rim.
        tint.GradientStops.Add(new GradientStop { Color = Hex(0xA08CF3, 0.26), Offset = 0 });
        tint.GradientStops.Add(new GradientStop { Color = Hex(0xA08CF3, 0), Offset = 1 });
        disc.Fill = tint;
        // The floor shadow is a fixed 240 by 30, whatever the stage's size.
        var shadow = new Ellipse { Width = 240, Height = 30 };
        var shade = new RadialGradientBrush();
        // This black fades from alpha 0x52 at the centre to none at the rim.
        shade.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0x52, 0, 0, 0), Offset = 0 });
        shade.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0x00, 0, 0, 0), Offset = 1 });
        shadow.Fill = shade;
        glow.Children.Add(disc);
        glow.Children.Add(shadow);

        // The 12-pixel top padding keeps the art off the stage's rounded top edge.
        var stage = new Grid { Padding = new Thickness(0, 12, 0, 0) };
        stage.Children.Add(glow);
        // Any MaxWidth or MaxHeight the caller set on the art is replaced by the 400 cap.
        art.MaxWidth = EmberMax; art.MaxHeight = EmberMax;
        stage.Children.Add(art);
        // For a 400 by 300 stage, extent is min(432, 345) = 345, so the disc's left is 200 - 172.5
        // = 27.5 and its top is 150 - 172.5 = -22.5. The shadow goes to left 80 and top 258 - 15 =
        // 243. The clip is rebuilt on every resize, so any overhang is cut off.
        stage.SizeChanged += (_, e) => {
            var centerX = e.NewSize.Width / 2;
            var extent = Math.Min(e.NewSize.Width * 1.08, e.NewSize.Height * 1.15);
            disc.Width = disc.Height = extent;
            Canvas.SetLeft(disc, centerX - extent / 2);
            Canvas.SetTop(disc, e.NewSize.Height * 0.50 - extent / 2);
            Canvas.SetLeft(shadow, centerX - 120);
            Canvas.SetTop(shadow, e.NewSize.Height * 0.86 - 15);
            // The glow stays inside the stage.
            glow.Clip = new RectangleGeometry {
                Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height)
            };
        };

        // The stage goes in row 0, so the art gets every height not taken by the hint and dock
        // rows.
        Grid.SetRow(stage, 0);
        surface.Children.Add(stage);
        // The callback gets the glow canvas once, while Stage is still being built and before the
        // hint and dock are added.
        glowShown?.Invoke(glow);

        if (hint is not null)
        {
            // Sits under the picture, above the dock, behind an arrow.
            var hintRow = new StackPanel {
                Orientation = Orientation.Horizontal, Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // The arrow's path data is parsed from a string by XamlBindingHelper.ConvertValue and
            // drawn in a 13 by 9 box, with round caps and joins.
            var arrow = new Microsoft.UI.Xaml.Shapes.Path {
                Data = (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Geometry), "M 0,4.5 L 3.5,1 M 0,4.5 L 3.5,8 M 0,4.5 L 13,4.5 M 13,4.5 L 9.5,1 M 13,4.5 L 9.5,8"),
                Stroke = B("SXText3Brush"), StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Width = 13, Height = 9,
                VerticalAlignment = VerticalAlignment.Center
            };
            hintRow.Children.Add(arrow);
            // The hint is a single 12pt line in the same muted ink as the arrow.
            var words = Shell.Kit.Nunito(hint, 12, FontWeights.ExtraBold, "SXText3Brush", false);
            words.VerticalAlignment = VerticalAlignment.Center;
            hintRow.Children.Add(words);
            // Decoration only: screen readers skip it.
            AutomationProperties.SetAccessibilityView(hintRow, AccessibilityView.Raw);
            Grid.SetRow(hintRow, 1);
            surface.Children.Add(hintRow);
        }

        // The dock's margin is always replaced with 14 on the sides and bottom, so a margin the
        // caller set is lost.
        dock.Margin = new Thickness(14, 0, 14, 14);
        Grid.SetRow(dock, 2);
        surface.Children.Add(dock);

        // The whole stage is one card whose corners use StageRadius.
        return new Border {
            Background = B("SXSurfaceBrush"),
            BorderBrush = B("SXLineSoftBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(StageRadius),
            Child = surface
        };
    }

    // The dock: one card, words on the left, this room's choices on the
    // right.
    public static Border Dock(string eyebrow, string title, string line,
                              params Button[] buttons)
    {
        // The eyebrow and the line are optional: null leaves them out of both the layout and the
        // spoken name.
        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        if (eyebrow is not null)
            words.Children.Add(Shell.Kit.Nunito(eyebrow, 12, FontWeights.ExtraBold, "SXBrandInkBrush", false));
        var heading = Shell.Kit.Fredoka(title, 21, "SXTextBrush");
        heading.TextWrapping = TextWrapping.Wrap; heading.MaxLines = 2;
        words.Children.Add(heading);
        if (line is not null)
        {
            var body = Shell.Kit.Nunito(line, 13, FontWeights.ExtraBold, "SXText3Brush", true);
            body.MaxLines = 3;
            words.Children.Add(body);
        }
        // One reading of the room for a screen reader, in a polite live
        // region: the eyebrow, the title and the line, in that order.
        string said = string.Join(", ", new[] { eyebrow, title, line }.OfType<string>());
        // OfType<string> drops the nulls, so a null eyebrow with title "Hat" and line "Ten coins"
        // is read as "Hat, Ten coins".
        AutomationProperties.SetName(words, said);
        AutomationProperties.SetLiveSetting(words, AutomationLiveSetting.Polite);

        // The words column stretches, and the buttons column takes only the width they need.
        var columns = new Grid { ColumnSpacing = 14 };
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        columns.Children.Add(words);

        var actions = new StackPanel {
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Buttons stack top to bottom in the order passed; none passed leaves an empty column.
        foreach (var button in buttons) actions.Children.Add(button);
        Grid.SetColumn(actions, 1);
        columns.Children.Add(actions);

        // MinHeight lets the card grow past DockHeight when the words wrap.
        return new Border {
            Background = B("SXSunkBrush"),
            BorderBrush = B("SXLineSoftBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(20, 14, 14, 14),
            MinHeight = DockHeight,
            Child = columns
        };
    }

    // One place on the row beneath the art. An empty place shows its
    // picture faded.
    public static Button PlaceTab(string title, string wearing, bool empty, bool chosen,
                                  FrameworkElement thumb, Action action)
    {
        // An empty place changes the caller's thumb to an opacity of 0.35; otherwise it is set
        // back to 1.
        thumb.Opacity = empty ? 0.35 : 1;

        // The picture in its own clipped square inside a round, with an
        // outline drawn on top, and the place's word below it.
        var square = new Grid {
            Width = Thumb, Height = Thumb,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The surface-coloured ellipse fills the 48 square behind the picture.
        square.Children.Add(new Ellipse { Fill = B("SXSurfaceBrush") });
        // The rectangle clip holds the thumb to the 48 square, and the Border's corner radius of
        // 24 (half of Thumb) makes that square round.
        var clipped = new Grid {
            Width = Thumb, Height = Thumb,
            Clip = new RectangleGeometry { Rect = new Rect(0, 0, Thumb, Thumb) }
        };
        clipped.Children.Add(thumb);
        square.Children.Add(new Border {
            Width = Thumb, Height = Thumb, CornerRadius = new CornerRadius(24),
            Child = clipped
        });
        // The outline is added last, so it paints over the picture: 2 wide in brand colour when
        // chosen, 1 wide otherwise.
        square.Children.Add(new Ellipse {
            Stroke = chosen ? B("SXBrandBrush") : B("SXLineBrush"),
            StrokeThickness = chosen ? 2.0 : 1.0
        });

        var word = Shell.Kit.Nunito(title, 13, FontWeights.ExtraBold,
                                         chosen ? "SXBrandInkBrush" : "SXText3Brush", false);
        word.HorizontalAlignment = HorizontalAlignment.Center;

        var face = new StackPanel { Spacing = 6, Padding = new Thickness(4, 8, 4, 9) };
        face.Children.Add(square);
        face.Children.Add(word);

        // Only the chosen tab gets a tinted background and a visible border; the others stay
        // clear, so they blend into the row.
        var caption = new Border {
            CornerRadius = new CornerRadius(16),
            Background = chosen ? B("SXBrandWashBrush") : Shell.Theme.Clear,
            BorderBrush = chosen ? Shell.Theme.Wash(face, "SXBrand", 0.5) : Shell.Theme.Clear,
            BorderThickness = new Thickness(1),
            Child = face
        };

        var button = new Button {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = caption,
            CornerRadius = new CornerRadius(16),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Who this place is for and what occupies it, once.
        AutomationProperties.SetName(button, title + ": " + wearing);
        // A chosen tab reports the translated word for "Selected" as its item status; the others
        // report an empty string.
        AutomationProperties.SetItemStatus(button, chosen ? Core.Languages.Lang.T("Selected") : "");
        // A hover tint for the places not chosen.
        if (!chosen)
        {
            // Only tabs not chosen get hover handlers, so hovering never changes the chosen tab's
            // colours or ink.
            button.PointerEntered += (_, _) => { caption.Background = Shell.Theme.Wash(caption, "SXSunk", 0.7); word.Foreground = B("SXTextBrush"); };
            button.PointerExited += (_, _) => { caption.Background = Shell.Theme.Clear; word.Foreground = B("SXText3Brush"); };
        }
        button.Click += (_, _) => action();
        return button;
    }

    // One item on a shelf: its art in a square card, its name and its
    // caption below.
    public static Button Tile(string name, FrameworkElement caption,
                              bool selected, bool dim, string description,
                              FrameworkElement art, Action action, Action<bool> hover)
    {
        // A dimmed item's art has its opacity set to 0.45, or back to 1 otherwise.
        art.Opacity = dim ? 0.45 : 1;

        // A square, with its own card behind the art, which is clipped to
        // the space it is given.
        var square = new SquareBox();
        var artHolder = new Grid();
        artHolder.Children.Add(art);
        // The clip follows every size change, so art bigger than its holder is cut at the holder's
        // edges.
        artHolder.SizeChanged += (_, e) => {
            artHolder.Clip = new RectangleGeometry { Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };
        };
        // A selected item gets a brand wash and a 2-wide brand border; the others get the surface
        // colour and a 1-wide soft border.
        var card = new Border {
            CornerRadius = new CornerRadius(18),
            Background = selected ? B("SXBrandWashBrush") : B("SXSurfaceBrush"),
            BorderBrush = selected ? B("SXBrandBrush") : B("SXLineSoftBrush"),
            BorderThickness = new Thickness(selected ? 2 : 1),
            Child = artHolder
        };
        square.Children.Add(card);

        var wordRow = Shell.Kit.Nunito(name, 13, FontWeights.ExtraBold, "SXTextBrush", false);
        wordRow.Margin = new Thickness(4, 0, 4, 0);
        caption.Margin = new Thickness(4, 0, 4, 0);
        // The caption is fixed at 16 high, so tiles line up whatever their caption holds.
        caption.Height = 16;
        var column = new StackPanel { Spacing = 5 };
        column.Children.Add(square);
        column.Children.Add(wordRow);
        column.Children.Add(caption);

        var button = new Button {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = column,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(18)
        };
        // The description names what is on offer; the item status says
        // whether it is the selected one.
        AutomationProperties.SetName(button, description);
        AutomationProperties.SetItemStatus(button, selected ? Core.Languages.Lang.T("Selected") : "");

        // Lifts off the shelf a little on hover.
        button.PointerEntered += (_, _) => {
            // Hover lifts the square 2 pixels and darkens a border that is not selected, then
            // calls hover(true); leaving undoes both and calls hover(false). Hover is called
            // without a null check.
            square.RenderTransform = new TranslateTransform { Y = -2 };
            if (!selected) card.BorderBrush = B("SXLineBrush");
            hover(true);
        };
        button.PointerExited += (_, _) => {
            square.RenderTransform = null;
            if (!selected) card.BorderBrush = B("SXLineSoftBrush");
            hover(false);
        };
        button.Click += (_, _) => action();
        return button;
    }

    // Under an item: whether it is worn or owned, what it costs, or when
    // it opens.
    public static FrameworkElement CaptionLabel(Core.Kip.Caption caption, string place)
    {
        // Everything on this line is the same 12pt.
        TextBlock Words(string text, string ink) =>
            Shell.Kit.Nunito(text, 12, FontWeights.ExtraBold, ink, false);

        // Every kind builds a single horizontal row of 12pt words, sometimes after a coin or lock.
        var row = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        // On shows only its word, in leaf ink; Price puts a 12-pixel coin before the number.
        switch (caption.Kind)
        {
            case Core.Kip.CaptionKind.On:
                row.Children.Add(Words(Core.Journey.KipWords.On, "SXLeafInkBrush"));
                break;
            case Core.Kip.CaptionKind.Price:
                row.Children.Add(Coin(12));
                row.Children.Add(Words(Core.Journey.KipWords.Number(caption.Value), "SXText3Brush"));
                break;
            case Core.Kip.CaptionKind.Opens:
            // Opens and Gate look the same here: a lock and the day from caption.Value.
            // Only CaptionWords tells them apart for screen readers.
            case Core.Kip.CaptionKind.Gate:
                // A small lock, sized to sit with the words.
                var locked = Glyph(LockGlyph, 9, B("SXText3Brush"));
                locked.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(locked);
                row.Children.Add(Words(Core.Journey.KipWords.Day(caption.Value), "SXText3Brush"));
                break;
            default:
                // The default case covers Yours, Free and Warrior. Free reads differently
                // when place is "colour", and any other kind shows empty text.
                var what = caption.Kind switch {
                    Core.Kip.CaptionKind.Yours => Core.Journey.KipWords.Yours,
                    Core.Kip.CaptionKind.Free => place == "colour" ? Core.Journey.KipWords.HisOwn : Core.Journey.KipWords.Original,
                    Core.Kip.CaptionKind.Warrior => Core.Journey.KipWords.Warrior,
                    _ => ""
                };
                row.Children.Add(Words(what, "SXText3Brush"));
                break;
        }
        return row;
    }

    // The same caption as a sentence, for a screen reader.
    public static string CaptionWords(Core.Kip.Caption caption, string place) => caption.Kind switch {
        Core.Kip.CaptionKind.On => Core.Journey.KipWords.WearingLabel,
        Core.Kip.CaptionKind.Yours => Core.Journey.KipWords.Yours,
        Core.Kip.CaptionKind.Free => place == "colour" ? Core.Journey.KipWords.HisOwn : Core.Journey.KipWords.Original,
        Core.Kip.CaptionKind.Price => Core.Journey.KipWords.Coins(caption.Value),
        Core.Kip.CaptionKind.Opens => Core.Journey.KipWords.OpensAt(caption.Value),
        Core.Kip.CaptionKind.Gate => Core.Journey.KipWords.FreeAtGate(caption.Value),
        _ => Core.Journey.KipWords.ComesWithWarrior
    };

    // A toast: centred at the top, floating, and announced to screen
    // readers.
    public static Border Toast(string text)
    {
        // The toast's text wraps and is centred, and the pill never grows past 520 wide.
        var title = Shell.Kit.Nunito(text, 14, FontWeights.ExtraBold, "SXTextBrush", true);
        title.TextAlignment = TextAlignment.Center;
        // The pill takes no hits, so clicks reach whatever lies under it.
        var pill = new Border {
            Background = B("SXBrandTintBrush"),
            BorderBrush = B("SXBrandBrush"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(16, 12, 16, 12),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            MaxWidth = 520,
            Margin = new Thickness(0, 8, 0, 0),
            Child = title,
            IsHitTestVisible = false
        };
        AutomationProperties.SetName(pill, text);
        // Assertive asks screen readers to announce the toast right away; the spoken name is the
        // same text.
        AutomationProperties.SetLiveSetting(pill, AutomationLiveSetting.Assertive);
        return pill;
    }
}
