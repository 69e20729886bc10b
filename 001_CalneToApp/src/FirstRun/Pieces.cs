/*
 * Builds, in code, the XAML pieces the first-run screens share: action and link buttons, heading
 * and note text, a confirmation badge, chips, an animated ember with twinkling stars, a four-part
 * progress rail and step dots. Every builder returns a fresh element and holds no state between
 * calls. Fonts, styles and brushes come from the application's resources through Font, Theme.Get
 * and direct resource lookups, so those resources must be loaded before any piece is built.
 * Colours also come from the palette fields and the Hex and Of conversions, and path markup
 * becomes shapes through Geometry. The two animations register per-frame callbacks with
 * Frames.Follow and are skipped when Frames.ReduceMotion is set at build time. Accessible names
 * sit on the outer element, so each piece is announced once.
 */
using System.Numerics;
using CalneTo.Core.FirstRun;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.Core.Languages;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CalneTo.App.FirstRun;

/// <summary>
///     The building pieces the first-run screens share: the calm button and its keycap,
///     the quiet link, the page's words, notes, the confirmation, chips, the bobbing ember
///     with its twinkles, the progress rail and the step dots. Colour and motion come from
///     the core layer; these only speak XAML.
/// </summary>
public static class Pieces
{
    /// <summary>
    /// Path markup strings meant for Geometry; the chip draws them with Stretch.Uniform, so only
    /// their proportions matter and not the absolute box they are plotted in.
    /// </summary>
    public const string FlameShape =
        "M8,0.8 C8.6,3.6 12.8,5.8 12.8,10 C12.8,13 10.6,15.2 8,15.2 C5.4,15.2 3.2,13 3.2,10.2 " +
        "C3.2,8.2 4.2,6.9 5.3,5.9 C5.3,7.6 6,8.7 7.1,9 C6.4,6.2 7.1,3.1 8,0.8 Z";

    /// <summary>
    /// Each circle ends 0.01 short of its start because an arc whose end point equals its start
    /// draws nothing; the inner circle sweeps the other way, so it reads as a hole, and two ribbon
    /// tails hang from a shared point below.
    /// </summary>
    public const string RosetteShape =
        "M8,1 A5,5 0 1 1 7.99,1 Z M8,3.2 A2.8,2.8 0 1 0 8.01,3.2 Z " +
        "M5.2,10.4 L3.6,15.2 L5.9,14.3 L7.1,16 L8,11.4 Z " +
        "M10.8,10.4 L12.4,15.2 L10.1,14.3 L8.9,16 L8,11.4 Z";

    /// <summary>
    /// Two figures: the leaf outline with its short stem, then a thin vein drawn inside it.
    /// </summary>
    public const string LeafShape =
        "M14.5,1.5 C6.5,1.5 2,5.5 2,10.8 C2,12.1 2.4,13.2 3,14.1 L1.8,15.3 L2.8,16 L4,14.9 " +
        "C5.1,15.5 6.3,15.8 7.6,15.8 C12.4,15.8 14.5,10.6 14.5,1.5 Z M4.4,13.7 C6,10.3 8.4,7.8 " +
        "11.4,6 C8.2,8.3 6.2,10.8 5,14.3 Z";

    /// <summary>
    /// The crown with three peaks is one figure; the band beneath it is a second, separated by a
    /// one-unit gap.
    /// </summary>
    public const string CrownShape =
        "M1.5,4.5 L5,8 L8,2.5 L11,8 L14.5,4.5 L13.3,12 L2.7,12 Z M2.7,13 L13.3,13 L13.3,14.8 L2.7,14.8 Z";

    // The brand palette the first-run pages draw from: violet 300/400/500, grape, sun and coral.
    public static readonly Color Brand300 = Hex(0xC8BBFF);
    public static readonly Color Brand400 = Hex(0xB3A1FF);
    public static readonly Color Brand500 = Hex(0xA08CF3);
    /// <summary>
    /// Grape300, Sun500 and Brand500 colour the three twinkles; Brand300 fills the dots of steps
    /// already passed.
    /// </summary>
    public static readonly Color Grape300 = Hex(0xBBA2FA);
    public static readonly Color Sun500 = Hex(0xFFC53D);
    public static readonly Color Coral500 = Hex(0xFF5A5F);

    /// <summary>
    /// rgb packs red, green and blue as 0xRRGGBB, and each byte cast keeps only the low eight bits
    /// of the shift: for 0xC8BBFF, rgb &gt;&gt; 8 is 0xC8BB, which casts to 0xBB. Alpha runs from 0
    /// to 1 and Math.Round rounds to even, so an alpha of 0.5 gives 127.5, which becomes 128.
    /// </summary>
    public static Color Hex(uint rgb, double alpha = 1) =>
        Color.FromArgb((byte)Math.Round(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Converts a core-layer Rgba whose channels run 0 to 1; clamping first makes out-of-range
    /// channels saturate, so 1.2 becomes 255 and -0.1 becomes 0.
    /// </summary>
    public static Color Of(Rgba c) => Color.FromArgb(
        (byte)Math.Round(Math.Clamp(c.A, 0, 1) * 255),
        (byte)Math.Round(Math.Clamp(c.R, 0, 1) * 255),
        (byte)Math.Round(Math.Clamp(c.G, 0, 1) * 255),
        (byte)Math.Round(Math.Clamp(c.B, 0, 1) * 255));

    public static SolidColorBrush Paint(Color c) => new(c);

    /// <summary>
    /// Parses path markup with the same type converter XAML uses for a Path's Data attribute, and
    /// returns a new Geometry on each call.
    /// </summary>
    public static Geometry Geometry(string data) => (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data);

    /// <summary>
    /// Reads the family from the application's resource dictionary, so the typefaces are defined
    /// once in app resources and addressed here by key.
    /// </summary>
    static FontFamily Font(string key) => (FontFamily)Application.Current.Resources[key];

    /// <summary>
    ///     An icon from the system symbol font.
    /// </summary>
    public static FontIcon Glyph(string glyph, double size, Brush brush) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontWeight = FontWeights.Bold,
        FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
        Foreground = brush,
        IsTextScaleFactorEnabled = false,
    };

    /// <summary>
    ///     The enter keycap the calm button wears. It is artwork, never a control or
    ///     something to read, so the screen reader is left with the button's name alone.
    /// </summary>
    public static Border Keycap()
    {
        // SXOnBrand is stored as a Color, not a brush; the cap's fill reuses it at alpha 33 of 255
        // and the glyph uses it at full strength, so the cap follows the button's ink.
        var brand = (Color)Application.Current.Resources["SXOnBrand"];
        var keycap = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 0, 5, 0),
            MinWidth = 22,
            MinHeight = 20,
            Background = Paint(Color.FromArgb(33, brand.R, brand.G, brand.B)),
            Child = new Viewbox
            {
                Height = 10,
                Child = Glyph("\uE751", 10, Paint(brand)), // KeyboardReturn
            },
            IsHitTestVisible = false,
        };
        // Raw view removes the cap from the control and content views that UI Automation clients
        // walk.
        AutomationProperties.SetAccessibilityView(keycap, AccessibilityView.Raw);
        return keycap;
    }

    /// <summary>
    ///     The page's single calm action. The whole button is the target, and the quiet
    ///     keycap on the right says that enter reaches it too.
    /// </summary>
    public static Button MomentButton(string title, Action action, bool returnKey = true)
    {
        // A single-cell grid lets the title centre across the button's whole width while the
        // keycap overlays the right edge of the same cell.
        var label = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
        // The matching 28-pixel margins keep the title centred on the button and make the ellipsis
        // cut in before the text would run under the keycap; without the keycap both margins drop
        // to zero.
        label.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Font("SXTextBlackFont"),
            FontWeight = FontWeights.Black,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(returnKey ? 28 : 0, 0, returnKey ? 28 : 0, 0),
        });
        if (returnKey)
        {
            var hint = Keycap();
            hint.HorizontalAlignment = HorizontalAlignment.Right;
            hint.VerticalAlignment = VerticalAlignment.Center;
            // The negative right margin pulls the cap into the button's 20-pixel padding.
            hint.Margin = new Thickness(0, 0, -6, 0);
            label.Children.Add(hint);
        }

        // HorizontalContentAlignment Stretch makes the label grid span the button, which the
        // centred title and the right-aligned keycap both rely on.
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPrimaryButton"],
            Content = label,
            Width = 320,
            MinHeight = 50,
            Padding = new Thickness(20, 0, 20, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // The content is a grid, so the name is set to the title explicitly. returnKey only shows
        // or hides the keycap; no key handling is added here.
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    ///     A plain words-only button for the secondary way on; it underlines on hover and
    ///     dims while pressed.
    /// </summary>
    public static Button Link(string text, Action action)
    {
        var words = new TextBlock
        {
            Text = text,
            FontFamily = Font("SXTextBlackFont"),
            FontWeight = FontWeights.Black,
            FontSize = 15,
            Foreground = Theme.Get("SXBrandInkBrush"),
            TextAlignment = TextAlignment.Center,
        };
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = words,
            Padding = new Thickness(4, 6, 4, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Hover adds the underline; leaving the button also restores full opacity, so a press that
        // slides off before release does not stay dimmed.
        button.PointerEntered += (_, _) => words.TextDecorations = TextDecorations.Underline;
        button.PointerExited += (_, _) =>
        {
            words.TextDecorations = TextDecorations.None;
            words.Opacity = 1;
        };
        // Registered with handledEventsToo set to true because Button marks pointer press and
        // release as handled itself, so plain += handlers would never run.
        button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => words.Opacity = 0.6), true);
        button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => words.Opacity = 1), true);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    ///     The page's single word: the question, the one line that names this page apart
    ///     from the rest, and, where the page is about a person, that person's name.
    /// </summary>
    public static StackPanel Words(string title, string? line, bool hero = false, string? name = null)
    {
        var question = new TextBlock
        {
            Text = title,
            FontFamily = Font("SXDisplayFont"),
            FontWeight = FontWeights.SemiBold,
            FontSize = hero ? 46 : 40,
            Foreground = Theme.Get("SXTextBrush"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Marking the question as a level-one heading lets screen-reader users jump straight to
        // it.
        AutomationProperties.SetHeadingLevel(question, AutomationHeadingLevel.Level1);
        var words = new StackPanel
        {
            Spacing = hero ? 8 : 6,
            MaxWidth = 600,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { question },
        };
        // The second line names this page apart in soft ink. Where the page is about a
        // person, the line stays invisible to hold its height and the name takes its
        // place, so the question stays put on every page.
        var footnote = new Grid();
        // Both footnote texts share one grid cell and overlap. With a line and a name, the faded
        // line sets the height and the name is centred over it. With a name but no line, nothing
        // is reserved, and with neither the grid stays empty and takes no height.
        if (line != null)
        {
            var brand = Line(line, hero ? 19 : 17);
            brand.Opacity = name == null ? 1 : 0;
            footnote.Children.Add(brand);
        }
        if (name != null)
        {
            footnote.Children.Add(new TextBlock
            {
                Text = name,
                FontFamily = Font("SXDisplayFont"),
                FontWeight = FontWeights.SemiBold,
                FontSize = 24,
                Foreground = Theme.Get("SXBrandInkBrush"),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        words.Children.Add(footnote);
        return words;
    }

    /// <summary>The soft brand line under a page's question.</summary>
    public static TextBlock Line(string text, double size = 17) => new()
    {
        Text = text,
        FontFamily = Font("SXTextFont"),
        FontWeight = FontWeights.Bold,
        FontSize = size,
        Foreground = Theme.Get("SXText2Brush"),
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>A quiet, centred note in small heavy type.</summary>
    public static TextBlock Note(string text, string brush = "SXText3Brush") => new()
    {
        Text = text,
        FontFamily = Font("SXTextHeavyFont"),
        FontWeight = FontWeights.ExtraBold,
        FontSize = 13,
        Foreground = Theme.Get(brush),
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>The affirming confirmation: a tinted check where a button used to be.</summary>
    public static Border Done(string label)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The glyph and the label share SXLeafInkBrush over the SXLeafTintBrush fill below.
        row.Children.Add(Glyph("\uE73E", 14, Theme.Get("SXLeafInkBrush")));
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = Font("SXTextBlackFont"),
            FontWeight = FontWeights.Black,
            FontSize = 16,
            Foreground = Theme.Get("SXLeafInkBrush"),
        });
        // Fixed at 340 by 48, so swapping this badge in for a button keeps the page's layout close
        // to steady.
        return new Border
        {
            Width = 340,
            Height = 48,
            CornerRadius = new CornerRadius(16),
            Background = Theme.Get("SXLeafTintBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = row,
        };
    }

    /// <summary>A labelled chip: a shape in a well tinted in its own hue, beside the word.</summary>
    public static Border Chip(string label, string shape, string hue)
    {
        // hue builds two resource keys: "Leaf", for instance, reads SXLeafInkBrush for the shape
        // and SXLeafTintBrush for its well, so hue must name a pair the theme defines.
        // Stretch.Uniform scales the path into 13 by 13.
        var petal = new Path { Data = Geometry(shape), Fill = Theme.Get("SX" + hue + "InkBrush"), Stretch = Stretch.Uniform, Width = 13, Height = 13 };
        var well = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(8),
            Background = Theme.Get("SX" + hue + "TintBrush"),
            Child = petal,
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(well);
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = Font("SXTextBlackFont"),
            FontWeight = FontWeights.Black,
            FontSize = 13,
            Foreground = Theme.Get("SXTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var surface = new Border
        {
            Height = 38,
            Padding = new Thickness(6, 0, 12, 0),
            CornerRadius = new CornerRadius(12),
            Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineSoftBrush"),
            BorderThickness = new Thickness(1.5),
            Child = row,
        };
        // The chip's accessible name is its label alone; the shape adds nothing to it.
        AutomationProperties.SetName(surface, label);
        return surface;
    }

    /// <summary>
    ///     Lifts the ember up to six pixels and lets it settle, over and over; left still
    ///     under reduced motion.
    /// </summary>
    public static FrameworkElement Bobbing(FrameworkElement ember)
    {
        // The new transform replaces any RenderTransform the ember already had.
        var lift = new TranslateTransform();
        ember.RenderTransform = lift;
        // Negative Y moves up, so a Lift of 1 puts the ember six pixels higher. ReduceMotion is
        // read once here, and an ember built under it never animates.
        if (!Frames.ReduceMotion) Frames.Follow(ember, now => lift.Y = -6 * Bob.Lift(now));
        return ember;
    }

    /// <summary>The small four-point stars around the ember, shimmering in turn.</summary>
    public static Canvas Twinkles(double width, double height)
    {
        // Each spot gives X and Y as fractions of the field, a size in pixels, a colour and a
        // phase offset in the same units as the frame clock.
        var field = new Canvas { Width = width, Height = height, IsHitTestVisible = false };
        (double X, double Y, double Size, Color Color, double Offset)[] spots =
        [
            (0.02, 0.16, 18, Grape300, 0),
            (0.90, 0.02, 24, Sun500, 800),
            (0.86, 0.60, 12, Brand500, 1400),
        ];
        var stars = new List<(UIElement Star, double Offset)>();
        foreach (var spot in spots)
        {
            var star = Star(spot.Size, spot.Color);
            // Centres each star on its point: for a 200-wide field, X 0.90 and size 24 give 180 -
            // 12 = 168. Stars near an edge can spill past the canvas, which does not clip them.
            Canvas.SetLeft(star, width * spot.X - spot.Size / 2);
            Canvas.SetTop(star, height * spot.Y - spot.Size / 2);
            field.Children.Add(star);
            stars.Add((star, spot.Offset));
        }
        if (!Frames.ReduceMotion)
        {
            // start records the first frame's time, so every phase counts from when the field
            // first animates; the -1 sentinel relies on the frame clock never being negative.
            double start = -1;
            Frames.Follow(field, now =>
            {
                if (start < 0) start = now;
                // Subtracting each star's offset staggers the three along one shared curve, so
                // they shimmer in turn instead of together.
                foreach (var (star, offset) in stars)
                    star.Opacity = Sparkle.Alpha(now - start - offset);
            });
        }
        return field;
    }

    public static Path Star(double size, Color color) => new()
    {
        Data = StarGeometry(size),
        Fill = Paint(color),
        Width = size,
        Height = size,
    };

    /// <summary>
    ///     The star's outline: a run of cubic curves plotted on a 24-unit box and scaled,
    ///     so a tiny star keeps its own shape while a big one stays big.
    /// </summary>
    public static PathGeometry StarGeometry(double size, double x = 0, double y = 0)
    {
        // Sparkle.Star is plotted on a 24-unit box, so size 24 gives a scale of 1 and size 12
        // halves every coordinate; x and y shift the whole outline.
        var scale = size / 24;
        var p = Sparkle.Star;
        Point P(int i) => new(x + p[i].X * scale, y + p[i].Y * scale);
        var figure = new PathFigure { StartPoint = P(0), IsClosed = true, IsFilled = true };
        // After the start point, every three points make one cubic curve, and any points left over
        // past the last full group are ignored. Thirteen points, for example, give curves at i =
        // 1, 4, 7 and 10, which makes four curves.
        for (var i = 1; i + 2 < p.Length; i += 3)
            figure.Segments.Add(new BezierSegment { Point1 = P(i), Point2 = P(i + 1), Point3 = P(i + 2) });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>The shared top-left wordmark of the first-run pages.</summary>
    public static TextBlock Wordmark() => new()
    {
        Text = "CalneTo",
        FontFamily = Font("SXDisplayFont"),
        FontWeight = FontWeights.SemiBold,
        FontSize = 20,
        Foreground = Theme.Get("SXBrandInkBrush"),
    };

    /// <summary>
    ///     The progress rail: four quiet bars that fill as each part is done; the one now
    ///     in hand names itself in bold brand ink and the rest wait in quieter ink, each
    ///     beside its marker.
    /// </summary>
    public static StackPanel Progress(int part, double fraction, IReadOnlyList<string> names)
    {
        // part is the zero-based index of the current part, and names must hold at least four
        // entries. The bars and labels sit in separate four-column grids with equal spacing, so
        // each label lines up under its bar.
        var bars = new Grid { ColumnSpacing = 10, Height = 8 };
        var labels = new Grid { ColumnSpacing = 10 };
        for (var i = 0; i < 4; i++)
        {
            bars.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            labels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var done = i < part;
            // Parts before the current one are full and parts after it are empty; only the current
            // part uses fraction, clamped to 0 to 1. With part 2 and fraction 0.4, the fills read
            // 1, 1, 0.4 and 0. A part of 4 or more fills every bar and highlights no label.
            var fill = done ? 1.0 : i > part ? 0 : Math.Clamp(fraction, 0, 1);
            var track = new Grid { CornerRadius = new CornerRadius(4), Background = Theme.Get("SXLineBrush") };
            var lit = new Border
            {
                Background = Theme.Get("SXBrandBrush"),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // Star columns learn their pixel width only at layout, so the lit width is set on each
            // size change from the fill captured for this bar.
            track.SizeChanged += (_, e) => lit.Width = e.NewSize.Width * fill;
            track.Children.Add(lit);
            Grid.SetColumn(track, i);
            bars.Children.Add(track);
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            label.Children.Add(Disc(i, part));
            // Typeface and ink mark state: bold brand ink for the current part, plain text ink for
            // finished parts and softer ink for parts still ahead.
            label.Children.Add(new TextBlock
            {
                Text = names[i],
                FontFamily = Font(i == part ? "SXTextBlackFont" : "SXTextHeavyFont"),
                FontWeight = i == part ? FontWeights.Black : FontWeights.ExtraBold,
                FontSize = 13,
                Foreground = Theme.Get(i == part ? "SXBrandInkBrush" : i < part ? "SXTextBrush" : "SXText2Brush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(label, i);
            labels.Children.Add(label);
        }
        var rail = new StackPanel { Spacing = 7, Width = 600 };
        rail.Children.Add(bars);
        rail.Children.Add(labels);
        // The name counts from one, so part 0 is announced as part 1 of 4.
        AutomationProperties.SetName(rail, Lang.F("Setup progress, part {0} of 4", part + 1));
        return rail;
    }

    /// <summary>One part's marker: a check on the parts behind, the number on the rest.</summary>
    static Grid Disc(int i, int part)
    {
        var disc = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        // Finished parts return early with the disc and glyph alone and no number; the current
        // part gets a filled brand disc and later parts an outlined ring, and both then show their
        // one-based number.
        if (i < part)
        {
            disc.Children.Add(new Ellipse { Fill = Theme.Get("SXLeafBrush") });
            disc.Children.Add(Glyph("\uE73E", 9, Paint(Colors.White)));
            return disc;
        }
        else if (i == part)
            disc.Children.Add(new Ellipse { Fill = Theme.Get("SXBrandBrush") });
        else
            disc.Children.Add(new Ellipse { Stroke = Theme.Get("SXLineBrush"), StrokeThickness = 1.5 });
        // The digit is formatted for the current culture, and its ink depends on the disc:
        // on-brand ink on the current part's filled disc, soft ink on the outlined ring.
        disc.Children.Add(new TextBlock
        {
            Text = (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture),
            FontFamily = Font("SXDisplayFont"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 11,
            Foreground = Theme.Get(i == part ? "SXOnBrandBrush" : "SXText3Brush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return disc;
    }

    /// <summary>The walkthrough's little pebbles: one for each step, the current one lit.</summary>
    public static StackPanel Dots(int count, int current)
    {
        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The current step is a 26-wide pill and the rest are 10-wide round dots; passed steps use
        // Brand300 and later ones the line brush. A current index outside 0 to count - 1 lights no
        // pill.
        for (var i = 0; i < count; i++)
        {
            dots.Children.Add(new Border
            {
                Width = i == current ? 26 : 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                Background = i == current ? Theme.Get("SXBrandBrush") : i < current ? Paint(Brand300) : Theme.Get("SXLineBrush"),
            });
        }
        // Announces the step counting from one, as in 1 of 5 for current 0 with five steps.
        AutomationProperties.SetName(dots, Lang.F("{0} of {1}", current + 1, count));
        return dots;
    }
}
