/*
 * Builds the reusable visual pieces of full-page sheets as fresh WinUI elements, one static
 * factory per piece with no shared state. Text comes from the Kit font helpers, glyphs, coins and
 * pressables from Art, and colours from named brush keys. Decorative pieces are taken out of hit
 * testing or the accessibility tree, so only keys and focus wrappers take input or get announced.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using Windows.Foundation;
using Windows.UI;
using static CalneTo.App.Journey.JourneyColors;
using FontWeight = Windows.UI.Text.FontWeight;
using Path = Microsoft.UI.Xaml.Shapes.Path;
namespace CalneTo.App.Journey;

/// <summary>The shared visual kit for full-page sheets: ring arcs, round keys, the coin pill,
/// the space keycap, the glow behind content, and the page title.</summary>
internal static class SheetKit
{
    /// <summary>
    /// Glyph outlines in SVG path syntax, meant as the glyphPath argument of RoundKey.
    /// </summary>
    public const string CrossPath = "M6.5 6.5l11 11M17.5 6.5l-11 11";
    public const string BackPath = "M14.5 5.5 8 12l6.5 6.5";
    public const string MinusPath = "M6 12h12";
    public const string PlusPath = "M12 6v12M6 12h12";

    /// <summary>
    /// Thin pass-through to Kit.Nunito; the brush is a key name, not a Brush, and wrap defaults to
    /// on.
    /// </summary>
    public static TextBlock Words(string text, double size, FontWeight weight, string brush, bool wrap = true) =>
        Kit.Nunito(text, size, weight, brush, wrap);

    /// <summary>Centre a text and let it wrap within its container, rather than truncating
    /// with an ellipsis.</summary>
    public static TextBlock Centered(TextBlock t)
    {
        t.TextAlignment = TextAlignment.Center;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.TextWrapping = TextWrapping.Wrap;
        t.TextTrimming = TextTrimming.None;
        return t;
    }

    /// <summary>Sheet title: the Fredoka display font, wrapping, announced as a level-1 heading.</summary>
    public static TextBlock Title(string text, double size)
    {
        var t = Kit.Fredoka(text, size, "SXTextBrush");
        t.TextWrapping = TextWrapping.Wrap;
        t.TextTrimming = TextTrimming.None;
        AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level1);
        return t;
    }

    /// <summary>Progress ring arc: an open arc of the given fraction, starting at the top and
    /// running clockwise. The fraction is capped at 0.9999 so a full ring never collapses into
    /// a zero-length arc.</summary>
    public static Path Arc(double size, double width, double fraction, Brush brush)
    {
        // The radius leaves half the stroke width on each side so the stroke stays inside the size
        // box: size 40, width 4 gives radius 18, centre 20, start point (20, 2).
        double radius = (size - width) / 2, centre = size / 2;
        fraction = Math.Clamp(fraction, 0, 0.9999);
        // The angle is measured from the positive x axis with y pointing down, so -π/2 is the top;
        // fraction 0.25 gives angle 0 and end point (38, 20) in the example above.
        double angle = -Math.PI / 2 + 2 * Math.PI * fraction;
        var figure = new PathFigure { StartPoint = new Point(centre, centre - radius) };
        // Two arcs join the same end points, so IsLargeArc picks the longer one past half:
        // fraction 0.75 ends at (2, 20) and must sweep three quarters, not one.
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(centre + radius * Math.Cos(angle), centre + radius * Math.Sin(angle)),
            Size = new Size(radius, radius), SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = fraction > 0.5,
        });
        // Hit testing is off so the ring never takes clicks meant for elements under it.
        return new Path { Data = new PathGeometry { Figures = { figure } }, Stroke = brush,
            StrokeThickness = width, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Width = size, Height = size, IsHitTestVisible = false };
    }

    /// <summary>A round pressable on a sunk disc with one centred glyph. Announced by [name],
    /// which is also its tooltip.</summary>
    public static Button RoundKey(string glyphPath, string name, Action action, double size = 28)
    {
        var face = new Grid { Width = size, Height = size };
        face.Children.Add(new Ellipse { Fill = B("SXSunkBrush") });
        // The glyph is half the key's size, 14 for the default 28, centred on the sunk disc.
        FrameworkElement glyph = Art.GlyphOf([glyphPath], size * 0.5, 2.4, B("SXText2Brush"));
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        face.Children.Add(glyph);
        var key = Art.Pressable(face, action, name, null);
        ToolTipService.SetToolTip(key, name);
        return key;
    }

    /// <summary>The terms row's space keycap: a space-bar glyph on a small bordered chip.
    /// Presentation only, hidden from assistive technology.</summary>
    public static Border SpaceKeycap()
    {
        FrameworkElement glyph = Art.GlyphOf(["M5 10.5v3.5h14v-3.5"], 14, 2.6, B("SXText2Brush"));
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var keycap = new Border
        {
            Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineBrush"), BorderThickness = new(1),
            CornerRadius = new(5), Padding = new(5, 0, 5, 0), MinWidth = 22, Height = 20, VerticalAlignment = VerticalAlignment.Center,
            Child = glyph,
        };
        AutomationProperties.SetAccessibilityView(keycap, AccessibilityView.Raw);
        return keycap;
    }

    /// <summary>Coin before the number: a tinted pill holding a coin and a bold label.
    /// Returns the pill and hands back the label through [words].</summary>
    public static Border CoinPill(string text, out TextBlock words)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement coin = Art.Coin(22);
        coin.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(coin);
        // wrap:false keeps the number on one line so the pill grows to fit it; the label goes out
        // through words so the caller can change its text in place.
        words = Words(text, 14, FontWeights.Black, "SXSunInkBrush", wrap:false);
        words.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(words);
        // CornerRadius 16 is half of MinHeight 32, so at that height both ends are full
        // semicircles; the smaller left padding sits the coin close to the edge.
        return new Border { Background = B("SXSunTintBrush"), CornerRadius = new(16),
            Padding = new(6, 0, 12, 0), HorizontalAlignment = HorizontalAlignment.Center, Child = content,
            MinHeight = 32 };
    }

    /// <summary>Underglow: a radial glow in the brand colour blooming from the base of the
    /// given content. It sits behind the content and the frame clips to its own size.</summary>
    public static Grid EmberGlow(double height, FrameworkElement ember)
    {
        var frame = new Grid { Height = height, HorizontalAlignment = HorizontalAlignment.Stretch };
        // SXBrandBrush must resolve to a SolidColorBrush, since only its colour is taken and
        // re-tinted with new alpha values.
        var c = ((SolidColorBrush)B("SXBrandBrush")).Color;
        // Centre alpha is round(51 × 0.9) = 46, fading to 0 at the rim; the bright point sits at
        // 88% of the 120 height, and the 50-unit shift down pushes the lower part past the frame's
        // bottom.
        frame.Children.Add(new Rectangle
        {
            Width = 300, Height = 120, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false,
            Fill = new RadialGradientBrush { Center = new(0.5, 0.88), GradientOrigin = new(0.5, 0.88), RadiusX = 0.5, RadiusY = 0.5,
                GradientStops =
                {
                    new() { Color = Color.FromArgb((byte)Math.Round(51.0 * 0.9), c.R, c.G, c.B), Offset = 0 },
                    new() { Color = Color.FromArgb(0, c.R, c.G, c.B), Offset = 1 },
                } },
            RenderTransform = new TranslateTransform { Y = 50 },
        });
        ember.HorizontalAlignment = HorizontalAlignment.Center;
        ember.VerticalAlignment = VerticalAlignment.Bottom;
        // Added after the glow so it draws on top of it.
        frame.Children.Add(ember);
        // The clip is rebuilt on every size change because the frame stretches horizontally;
        // without it the shifted glow would paint below the frame.
        frame.SizeChanged += (_, e) => frame.Clip = new RectangleGeometry { Rect = new(0, 0, e.NewSize.Width, e.NewSize.Height) };
        AutomationProperties.SetAccessibilityView(frame, AccessibilityView.Raw);
        return frame;
    }

    /// <summary>
    /// Wraps content in a tab stop with system focus visuals so keyboard users can reach it; name
    /// sets the element Name, not the automation name.
    /// </summary>
    public static ContentControl Focusable(UIElement content, string name) => new()
    {
        Content = content,
        IsTabStop = true, UseSystemFocusVisuals = true, HorizontalAlignment = HorizontalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        Name = name,
    };
}
