/*
 * Builds every visual piece of the Learn screens as WinUI elements in code. Colours come either
 * from theme brushes looked up by key through B, or from packed RGB values through Fixed and Dyn.
 * The theme-dependent ones pick their value at the moment they are read. Small drawn shapes such
 * as Tick, Crown, Stone, Bead and Link are composed by the larger builders like Trail, PartDots,
 * UpNext and ContentsRow, which return finished elements with their automation names set. Callers
 * pass actions that run on click, and the class keeps no state between calls apart from the
 * handlers each returned element captures.
 */
namespace CalneTo.App.Learn;

using System;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shop;
using CalneTo.Core.Learn;
using CalneTo.Core.Languages;
using Kit = CalneTo.App.Shell.Kit;

// Shared building blocks for the Learn screens: icon glyphs, spacing, themed faces,
// and the small drawn shapes (stones, beads, ticks, crowns) the screens compose.
internal static class LearnKit
{
    // ---- icon fonts and glyphs ----
    public const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";
    /// <summary>
    /// Code points drawn through Glyph. BookGlyph is also the fallback in CourseGlyph, and Art
    /// swaps it for the drawn Book outline.
    /// </summary>
    public const string BookGlyph = "\uE736";
    public const string CheckGlyph = "\uE73E";
    public const string ArrowGlyph = "\uE72A";
    public const string RefreshGlyph = "\uE72C";
    public const string ChevronGlyph = "\uE76C";
    public const string ClockGlyph = "\uE823";
    public const string PartsGlyph = "\uE8FD";
    public const string SidebarGlyph = "\uE90C";
    public const string BackGlyph = "\uE72B";
    public const string ExternalGlyph = "\uE8A7";
    public const string PlayGlyph = "\uF5B0";

    // ---- rhythm -- every step a multiple; no stray sizes in Learn ----
    public const double Xxs = 4;
    /// <summary>
    /// Each step is a whole number of Xxs steps: 8, 12, 16, 24 and 32 are 2, 3, 4, 6 and 8 steps of
    /// 4. L and Xl also size the 24 icon box and the 32 back button.
    /// </summary>
    public const double Xs = 8;
    public const double S = 12;
    public const double M = 16;
    public const double L = 24;
    public const double Xl = 32;

    // ---- reading measures ----
    public const double Readable = 720;
    /// <summary>
    /// Fixed widths in device-independent pixels. Gutter also pads the up-next card and rounds the
    /// top corners of the reply panel.
    /// </summary>
    public const double Gutter = 28;
    public const double Shelf = 820;
    public const double SideColumn = 280;
    public const double CourseMap = 1000;
    public const double CourseCard = 340;
    public const double EmberEmpty = 140;

    // Breakpoints live here so every screen resolves the same room from the same width.
    public enum Room { Compact, Regular, Wide }

    /// <summary>
    /// Lower bounds are inclusive: 699 is Compact, 700 through 1039 are Regular, and 1040 upward is
    /// Wide. Zero or negative widths fall into Compact.
    /// </summary>
    public static Room WidthOf(double page) =>
        page < 700 ? Room.Compact : page < 1040 ? Room.Regular : Room.Wide;

    // ---- token resolvers; every object draws straight from the palette ----
    public static Brush B(string key) => Shell.Theme.Get(key);
    /// <summary>
    /// Turns a packed RGB value and an opacity into a brush through FirstRun.Pieces. Unlike B, the
    /// colour does not come from the theme palette.
    /// </summary>
    public static Brush Fixed(uint rgb, double alpha = 1) => FirstRun.Pieces.Paint(FirstRun.Pieces.Hex(rgb, alpha));

    // A fixed colour per theme: the dark value in the dark theme, the light one otherwise.
    static Brush Dyn(uint light, uint dark) =>
        Fixed(Shell.Theme.Current == ElementTheme.Dark ? dark : light);

    /// <summary>
    /// These are properties, not cached fields. Each read builds a new brush from
    /// Shell.Theme.Current at that moment, so the light or dark choice is made when the element is
    /// built.
    /// </summary>
    public static Brush StoneLip => Dyn(0xD3D0DE, 0x18181B);
    public static Brush NextLip => Dyn(0xC8BBFF, 0x1A1730);
    public static Brush WidePanel => Dyn(0xF7F6FA, 0x222125);
    public static Brush Rule => Fixed(0xB3A1FF);
    public static Brush Reply => Dyn(0x2A1F66, 0xEDEBF2);

    // The brand colour at a given opacity.
    public static Brush BrandAt(double opacity) => Fixed(0xA08CF3, opacity);

    // ---- text, styled the one way ----
    public static TextBlock Nunito(string text, double size, Windows.UI.Text.FontWeight weight, string brush, bool wrap = true, double? line = null)
    {
        // The optional line sets LineHeight only when given. Otherwise the block stays exactly as
        // Kit.Nunito returned it.
        var block = Kit.Nunito(text, size, weight, brush, wrap);
        if (line is { } value) block.LineHeight = value;
        return block;
    }

    /// <summary>
    /// Forces wrapping on the block Kit.Text returns, whatever style name is passed.
    /// </summary>
    public static TextBlock Styled(string text, string style, string brush)
    {
        var block = Kit.Text(text, style, brush);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// Replaces the foreground of the block Kit.Overline returns, defaulting to tertiary text, and
    /// makes it wrap.
    /// </summary>
    public static TextBlock Overline(string text, string brush = "SXText3Brush")
    {
        var block = Kit.Overline(text);
        block.Foreground = B(brush);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// Marks the block as a level-two heading in the automation tree, so assistive tools list it
    /// among the page's headings.
    /// </summary>
    public static TextBlock Heading(string text, string style = "SXHeadline")
    {
        var block = Styled(text, style, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(block, AutomationHeadingLevel.Level2);
        return block;
    }

    /// <summary>
    /// Passes straight through to ShopKit, with bold defaulting to true.
    /// </summary>
    public static FontIcon Glyph(string glyph, double size, Brush ink, bool bold = true) =>
        ShopKit.Glyph(glyph, size, ink, bold);

    // A shop button, left-aligned unless it should fill its row.
    public static Button Sx(string text, ShopKit.Look look, Action action, bool small = false, bool enabled = true,
        string? glyph = null, bool large = false, bool fill = false)
    {
        // Only the alignment is adjusted here. With fill, both the button and its Border content
        // stretch, so the face spans the row. Without it, the button sits at the left at its
        // natural width.
        var button = ShopKit.Sx(text, look, action, small, enabled, glyph, large);
        button.HorizontalAlignment = fill ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        if (fill && button.Content is Border face)
            face.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    // ---- the crown, outlined or filled ----
    public static FrameworkElement Crown(double size, Brush ink, bool filled = false)
    {
        // The geometry fits a box of about 16 units, and Stretch.Uniform scales it to size without
        // distorting it.
        var shape = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = FirstRun.Pieces.Geometry(FirstRun.Pieces.CrownShape),
            Stretch = Stretch.Uniform,
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Outlined crowns get a stroke that thins with size but never goes below 1.2. At size 17
        // it is about 1.55; at 13 the scaled 1.18 is raised to 1.2.
        if (filled) shape.Fill = ink;
        else
        {
            shape.Stroke = ink;
            shape.StrokeThickness = Math.Max(size / 11, 1.2);
            shape.StrokeLineJoin = PenLineJoin.Round;
        }
        // Raw view keeps the shape out of the content view of the automation tree; the
        // neighbouring text carries the meaning.
        AutomationProperties.SetAccessibilityView(shape, AccessibilityView.Raw);
        return shape;
    }

    // ---- a one-pixel rule ----
    public static Border Hairline(string brush = "SXLineSoftBrush") => new()
    {
        Height = 1,
        Background = B(brush),
    };

    // ---- a plain clickable surface that dims while pressed ----
    public static Button Plain(UIElement content, Action action, string? name = null)
    {
        // Relies on an SXPlainButton style being present in application resources; the same key is
        // used by BackButton and Choice.
        var button = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        if (name is not null) AutomationProperties.SetName(button, name);
        // The dimming is undone on release, on lost capture and on pointer exit. A press that is
        // dragged off or interrupted therefore does not leave the button at 0.6.
        button.PointerPressed += (_, _) => button.Opacity = 0.6;
        button.PointerReleased += (_, _) => button.Opacity = 1;
        button.PointerCaptureLost += (_, _) => button.Opacity = 1;
        button.PointerExited += (_, _) => button.Opacity = 1;
        button.Click += (_, _) => action();
        return button;
    }

    // The page header's back button, with a light wash on hover.
    public static Button BackButton(Action back)
    {
        // A 32 square with a 16 corner radius, which draws as a circle.
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Width = Xl,
            Height = Xl,
            CornerRadius = new CornerRadius(M),
            Content = Glyph(BackGlyph, 14, B("SXText2Brush")),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, Lang.T("Back"));
        // The tooltip only names the shortcut. Nothing in this method binds Alt+Left; the click
        // runs back.
        ToolTipService.SetToolTip(button, $"{Lang.T("Back")} (Alt+Left)");
        // The hover wash comes from Shell.Theme.Wash at six percent of SXText, and leaving
        // restores the theme's clear brush.
        button.PointerEntered += (_, _) => button.Background = Shell.Theme.Wash(button, "SXText", 0.06);
        button.PointerExited += (_, _) => button.Background = Shell.Theme.Clear;
        button.Click += (_, _) => back();
        return button;
    }

    // ---- the shell's card with Learn's padding ----
    public static Border Card(UIElement content, double padding)
    {
        // Only the padding is overridden on the card Kit.Card returns. Learn passes 0 where inner
        // rows carry their own padding, so hairlines can reach the edges.
        var card = Kit.Card(content);
        card.Padding = new Thickness(padding);
        return card;
    }

    // A card in the selected state: brand lip beneath, brand border around a brand tint.
    public static Border SelectedCard(UIElement content, double padding, double radius) => new()
    {
        Background = B("SXBrandLipBrush"),
        CornerRadius = new CornerRadius(radius),
        Padding = new Thickness(0, 0, 0, 4),
        Child = new Border
        {
            Background = B("SXBrandTintBrush"),
            BorderBrush = B("SXBrandBrush"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(radius),
            Padding = new Thickness(padding),
            Child = content,
        },
    };

    // ---- course faces ----
    // tone -> (tint, ink) brush keys; unknown tones fall back to sky.
    public static (string Tint, string Ink) Tone(string? name)
    {
        // Names are trimmed and lowercased, so " Leaf " matches leaf. Null, empty and unknown
        // names all give the sky pair. Grape and night share the brand pair, and ink uses the sunk
        // and secondary-text brushes.
        return (name?.Trim().ToLowerInvariant()) switch
        {
            "grape" or "night" => ("SXBrandTintBrush", "SXBrandInkBrush"),
            "leaf" => ("SXLeafTintBrush", "SXLeafInkBrush"),
            "sun" => ("SXSunTintBrush", "SXSunInkBrush"),
            "coral" => ("SXCoralTintBrush", "SXCoralInkBrush"),
            "ink" => ("SXSunkBrush", "SXText2Brush"),
            _ => ("SXSkyTintBrush", "SXSkyInkBrush"),
        };
    }

    // icon key -> glyph; unknown keys fall back to the book.
    public static string CourseGlyph(string? key) => (key?.Trim().ToLowerInvariant()) switch
    {
        "heart" => "\uEB51",
        "users" => "\uE716",
        "moon" => "\uE708",
        "shield" => "\uEA18",
        "star" => "\uE734",
        "compass" => "\uE707",
        _ => BookGlyph,
    };

    // The check mark, drawn in a 24 box and scaled to size.
    public static FrameworkElement Tick(double size, Brush ink) =>
        new Viewbox
        {
            Width = size,
            Height = size,
            Child = new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = FirstRun.Pieces.Geometry("M5,12.6 L9.8,17.2 L19,7.4"),
                Stroke = ink,
                StrokeThickness = 3.2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = L,
                Height = L,
            },
        };

    // An open book outline in a 24 box.
    public static FrameworkElement Book(Brush ink) => new Microsoft.UI.Xaml.Shapes.Path
    {
        Data = FirstRun.Pieces.Geometry("M12,6.6 C9.8,4.9 6.4,4.5 2.8,5 L2.8,18.4 C6.4,17.9 9.8,18.4 12,20 C14.2,18.4 17.6,17.9 21.2,18.4 L21.2,5 C17.6,4.5 14.2,4.9 12,6.6 Z M12,6.6 L12,19.6"),
        Stroke = ink,
        StrokeThickness = 2.1,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        Width = L,
        Height = L,
    };

    // The art face's corner radius: rounder on small stickers.
    public static double Corner(double side) => side > 64 ? side * 0.18 : side * 0.27;

    // A sticker: the tone's tint with the icon's glyph, covered by the artwork once it
    // loads (the glyph is then collapsed).
    public static FrameworkElement Art(System.Collections.Generic.IEnumerable<Uri> urls, string? iconKey, string? tone, double side, double? radius = null)
    {
        // The face stacks two children in a Grid: the tone-tinted mark first, then the Image above
        // it. When the icon resolves to BookGlyph, the drawn Book outline replaces the font glyph.
        // Either mark is scaled by a Viewbox to half the side, so side 60 gives a 30 mark.
        var (tint, ink) = Tone(tone);
        var face = new Grid { Width = side, Height = side, Background = B(tint) };
        var icon = CourseGlyph(iconKey);
        var glyph = new Viewbox
        {
            Width = side * 0.5,
            Height = side * 0.5,
            Child = icon == BookGlyph ? Book(B(ink)) : Glyph(icon, 20, B(ink)),
        };
        face.Children.Add(glyph);
        var art = new Image
        {
            Stretch = Stretch.UniformToFill,
            Width = side,
            Height = side,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Added after the glyph so the image paints over it once it has a source.
        face.Children.Add(art);
        // Without an explicit radius, Corner(side) is used: side 60 gives 16.2 (0.27 of the side),
        // and side 100 gives 18 (0.18).
        var sticker = new Border { Width = side, Height = side, CornerRadius = new CornerRadius(radius ?? Corner(side)), Child = face };
        AutomationProperties.SetAccessibilityView(sticker, AccessibilityView.Raw);
        // Null entries are dropped with OfType before the candidates go to LearnPictures.Show in
        // the order given. The callback collapses the glyph so it no longer sits behind the art.
        LearnPictures.Show(art, [.. urls.OfType<Uri>()], () => glyph.Visibility = Visibility.Collapsed);
        return sticker;
    }

    /// <summary>
    /// A single candidate, the course's own artwork, over the course's tone and icon.
    /// </summary>
    public static FrameworkElement CourseArt(CourseRow course, double side) =>
        Art([LearnArt.Course(course.Key)], course.IconKey, course.Tone, side);

    /// <summary>
    /// Tries the lesson's art first, then its course's. Tint and glyph come from the course passed
    /// in and fall back to sky and book when it is null.
    /// </summary>
    public static FrameworkElement LessonArt(LessonRow lesson, CourseRow? course, double side) =>
        Art([LearnArt.Lesson(lesson.Slug), LearnArt.Course(lesson.Course)], course?.IconKey, course?.Tone, side);

    // ---- a lesson's banner: its own art first, then the course's; hidden until one loads ----
    public static FrameworkElement Banner(LessonFacts facts, double height)
    {
        // UniformToFill crops the picture so it covers the full width at the fixed height.
        Image image = new()
        {
            Stretch = Stretch.UniformToFill,
            Height = height,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Starts collapsed so an empty rounded box takes no room. Only the callback given to
        // LearnPictures.Show makes it visible.
        var frame = new Border
        {
            CornerRadius = new CornerRadius(20),
            Height = height,
            Child = image,
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAccessibilityView(frame, AccessibilityView.Raw);
        // The lesson URL comes first. When the lesson has no course key, the second slot is null
        // and OfType removes it, leaving one candidate.
        Uri?[] chain = [LearnArt.Lesson(facts.Slug), facts.CourseKey is { } courseKey ? LearnArt.Course(courseKey) : null];
        LearnPictures.Show(image, [.. chain.OfType<Uri>()], () => frame.Visibility = Visibility.Visible);
        return frame;
    }

    // ---- stones: a face over a lip; the next stone gets a halo and ring ----
    static double LipOf(double side) => Math.Max(Math.Round(side * 0.08), 3);

    /// <summary>
    /// The grid is side plus lip tall. The lip is the same circle shifted down by lip, and the face
    /// covers all of it except a sliver at the bottom. For side 44, lip is max(round(3.52), 3),
    /// which is 4, so the grid is 48 tall.
    /// </summary>
    public static FrameworkElement Stone(LessonStone state, int number, double side, bool highlighted = false)
    {
        var lip = LipOf(side);
        var stone = new Grid { Width = side, Height = side + lip };
        if (state == LessonStone.Next || highlighted)
        {
            // A zero-size canvas at the top-left lets the glow overflow the stone without
            // enlarging its layout. The glow is 1.32 times the side, offset by -0.16 of the side.
            // For side 44 that is 58.08 wide at -7.04, so its centre lands on the face's centre at
            // 22.
            var halo = new Canvas { Width = 0, Height = 0, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            var glow = new Ellipse { Width = side * 1.32, Height = side * 1.32, Fill = BrandAt(0.16) };
            Canvas.SetLeft(glow, -side * 0.16);
            Canvas.SetTop(glow, -side * 0.16);
            halo.Children.Add(glow);
            stone.Children.Add(halo);
        }
        // Read and Next have their own face and lip. Upcoming and every other state share the grey
        // pair.
        var (face, lower) = state switch
        {
            LessonStone.Read => (B("SXBrandBrush"), B("SXBrandLipBrush")),
            LessonStone.Next => (B("SXBrandTintBrush"), NextLip),
            _ => (B("SXLineSoftBrush"), StoneLip),
        };
        stone.Children.Add(new Ellipse { Width = side, Height = side, Fill = lower, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, lip, 0, 0) });
        stone.Children.Add(new Ellipse { Width = side, Height = side, Fill = face, VerticalAlignment = VerticalAlignment.Top });
        // The ring around the Next stone is at least 2.5 thick; at side 44 the scaled 2.2 is
        // raised to 2.5.
        if (state == LessonStone.Next)
            stone.Children.Add(new Ellipse { Width = side, Height = side, Stroke = B("SXBrandBrush"), StrokeThickness = Math.Max(side * 0.05, 2.5), VerticalAlignment = VerticalAlignment.Top });
        // Upcoming stones show their one-based number. Any state other than Read, Next or Upcoming
        // shows an outlined crown.
        FrameworkElement mark = state switch
        {
            LessonStone.Read => Tick(side * 0.56, B("SXOnBrandBrush")),
            LessonStone.Next => Play(side * 0.25, B("SXBrandInkBrush"), side * 0.03),
            LessonStone.Upcoming => Number(number, side * 0.36, "SXText3Brush"),
            _ => Crown(side * 0.36, B("SXText3Brush")),
        };
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        // The mark sits in a side-square box aligned to the top, so it centres on the face rather
        // than on face plus lip.
        var offset = new Grid { Width = side, Height = side, VerticalAlignment = VerticalAlignment.Top };
        offset.Children.Add(mark);
        stone.Children.Add(offset);
        // The stone is hidden from automation; callers such as Trail name the whole row instead.
        AutomationProperties.SetAccessibilityView(stone, AccessibilityView.Raw);
        return stone;
    }

    // A rounded play triangle, nudged right to sit optically centred.
    static FrameworkElement Play(double height, Brush ink, double nudge) => new Microsoft.UI.Xaml.Shapes.Path
    {
        Fill = ink,
        Stroke = ink,
        StrokeThickness = height * 0.12,
        StrokeLineJoin = PenLineJoin.Round,
        Data = FirstRun.Pieces.Geometry($"M0,0 L{(height * 0.88).ToString(CultureInfo.InvariantCulture)},{(height / 2).ToString(CultureInfo.InvariantCulture)} L0,{height.ToString(CultureInfo.InvariantCulture)} Z"),
        RenderTransform = new TranslateTransform { X = nudge },
    };

    /// <summary>
    /// Digits follow the current culture. Only path geometry strings, as in Play, use the invariant
    /// culture, so a comma decimal separator cannot break the path syntax.
    /// </summary>
    public static TextBlock Number(int n, double size, string brush)
    {
        var block = Kit.Fredoka(n.ToString(CultureInfo.CurrentCulture), size, brush);
        block.TextAlignment = TextAlignment.Center;
        return block;
    }

    // ---- progress beads ----
    public static FrameworkElement Bead(LessonBead kind, double side)
    {
        // Outlined beads use a fifth of the side as stroke, at least 1.8: side 10 gives 2, and
        // side 8 gives 1.8.
        var width = Math.Max(side * 0.2, 1.8);
        var bead = new Ellipse { Width = side, Height = side };
        switch (kind)
        {
            // Read is a filled brand disc; Started and NotYet are rings in the brand and disabled
            // brushes.
            case LessonBead.Read:
                bead.Fill = B("SXBrandBrush");
                break;
            case LessonBead.Started:
                bead.Stroke = B("SXBrandBrush");
                bead.StrokeThickness = width;
                break;
            case LessonBead.NotYet:
                bead.Stroke = B("SXDisabledBrush");
                bead.StrokeThickness = width;
                break;
            // Every other kind gets a dotted ring. XAML dash lengths are multiples of the stroke
            // thickness, so 0.1 / width makes each dash about 0.1 pixel long. Round caps turn each
            // dash into a dot as wide as the stroke, with gaps of 1.4 thicknesses.
            default:
                bead.Stroke = B("SXDisabledBrush");
                bead.StrokeThickness = width;
                bead.StrokeDashArray = new DoubleCollection { 0.1 / width, 1.4 };
                bead.StrokeDashCap = PenLineCap.Round;
                break;
        }
        return bead;
    }

    /// <summary>
    /// Beads run left to right in list order, spaced 0.6 of the side apart (6 at side 10). The
    /// description becomes the row's automation name, since the beads themselves have none.
    /// </summary>
    public static FrameworkElement Beads(System.Collections.Generic.IReadOnlyList<LessonBead> beads, double side, string description)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = side * 0.6, VerticalAlignment = VerticalAlignment.Center };
        foreach (var kind in beads) row.Children.Add(Bead(kind, side));
        AutomationProperties.SetName(row, description);
        return row;
    }

    /// <summary>
    /// Each entry is a 10 bead beside its non-wrapping words, centred vertically and placed in a
    /// FlowPanel.
    /// </summary>
    public static FrameworkElement Legend(System.Collections.Generic.IReadOnlyList<(LessonBead Kind, string Words)> entries)
    {
        var row = new FlowPanel(18, 8);
        foreach (var (kind, words) in entries)
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var mark = Bead(kind, 10);
            mark.VerticalAlignment = VerticalAlignment.Center;
            item.Children.Add(mark);
            item.Children.Add(Nunito(words, 13, FontWeights.ExtraBold, "SXText3Brush", wrap: false));
            row.Children.Add(item);
        }
        return row;
    }

    // A thread between two items: solid when walked, dotted otherwise; the line
    // stretches with the width its span is given.
    static FrameworkElement Link(bool solid, double width, double min, double max)
    {
        // The line starts at width / 2 and runs at half the span's height. With round caps, its
        // ink therefore begins at the left edge and stays centred in a box width + 2 tall.
        var line = new Microsoft.UI.Xaml.Shapes.Line
        {
            X1 = width / 2,
            Y1 = (width + 2) /2,
            Y2 = (width + 2) / 2,
            StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stroke = solid ? B("SXBrandBrush") : B("SXLineBrush"),
            Height = width + 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Unwalked threads are dotted the same way as beads, with gaps of 2.6 thicknesses.
        if (!solid)
        {
            line.StrokeDashArray = new DoubleCollection { 0.1 / width, 2.6 };
            line.StrokeDashCap = PenLineCap.Round;
        }
        var span = new Grid
        {
            MinWidth = min,
            MaxWidth = max,
            Height = width + 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { line },
        };
        // The end point follows the span's actual width, pulled in by half the stroke so the round
        // cap ends at the right edge. A 4-thick thread in a 50 span runs from 2 to 48. It never
        // goes below width / 2, so a zero-width span draws only a cap.
        span.SizeChanged += (_, e) => line.X2 = Math.Max(e.NewSize.Width - width /2, width / 2);
        return span;
    }

    /// <summary>
    /// Puts a link between each pair of neighbours, so n items give n - 1 links, and link(i) joins
    /// item i to item i + 1. An empty list gives an empty ChainPanel.
    /// </summary>
    static Panel Chain(System.Collections.Generic.IReadOnlyList<FrameworkElement> items, Func<int, FrameworkElement> link)
    {
        var row = new ChainPanel();
        for (var i = 0; i < items.Count; i++)
        {
            row.Children.Add(items[i]);
            if (i < items.Count - 1) row.Children.Add(link(i));
        }
        return row;
    }

    // ---- part progress: one dot per part, the last a diamond when it is a check;
    //      parts from lockedFrom on are drawn dotted ----
    public static FrameworkElement PartDots(int steps, int done, int? current, bool checkLast, int? lockedFrom, string description)
    {
        // A negative step count draws nothing. The current part takes precedence over done and
        // locked, done beats locked, and anything else is a flat grey dot.
        var items = new System.Collections.Generic.List<FrameworkElement>();
        for (var i = 0; i < Math.Max(steps, 0); i++)
        {
            // Only the final part can become a diamond, and only when checkLast is set.
            var diamond = checkLast && i == steps - 1;
            // With lockedFrom 3 and five steps, parts 3 and 4 are dotted unless they are already
            // done or current; a null lockedFrom locks nothing.
            var locked = lockedFrom is { } from && i >= from;
            Microsoft.UI.Xaml.Shapes.Shape shape = diamond ? Diamond() : new Ellipse();
            var cell = new Grid { Width = 16, Height = 16 };
            // A null current never equals i, so no part gets the ring.
            if (i == current)
            {
                // The current part is a 12 outline with a 3 stroke, slightly larger than the 10
                // resting dots. Every shape sits in a 16 cell, so the row height never changes.
                shape.Width = shape.Height = 12;
                shape.Stroke = B("SXBrandBrush");
                shape.StrokeThickness = 3;
            }
            else
            {
                shape.Width = shape.Height = 10;
                if (i < done)
                {
                    shape.Fill = B("SXBrandBrush");
                }
                else if (locked)
                {
                    shape.Stroke = B("SXDisabledBrush");
                    shape.StrokeThickness = 2;
                    // With a 2 stroke, the 0.05 dash is 0.1 pixel and the gap is 3 pixels.
                    shape.StrokeDashArray = new DoubleCollection { 0.05, 1.5 };
                    shape.StrokeDashCap = PenLineCap.Round;
                }
                else
                {
                    shape.Fill = B("SXLineBrush");
                }
            }
            cell.Children.Add(shape);
            items.Add(cell);
        }
        // A link is solid when it leaves a done part. With five steps and two done, links 0 and 1
        // are solid and links 2 and 3 are dotted. Links are 2 thick and between 4 and 22 wide.
        var row = Chain(items, i => Link(i < done, 2, 4, 22));
        row.Height = 16;
        AutomationProperties.SetName(row, description);
        return row;
    }

    /// <summary>
    /// A diamond in a 10 square, stretched to whatever size PartDots gives it.
    /// </summary>
    static Microsoft.UI.Xaml.Shapes.Path Diamond() => new()
    {
        Data = FirstRun.Pieces.Geometry("M5,0 L10,5 L5,10 L0,5 Z"),
        Stretch = Stretch.Fill,
    };

    // ---- the course path: every stone joined by threads, the next stone labelled above ----
    public static FrameworkElement Trail(CourseTrail trail)
    {
        // Walked has one entry per stone: Read, Read, Next, Upcoming gives true, true, false, false.
        // The last stone's entry is always false and is never read, since Chain asks for only n -
        // 1 links.
        var walked = Walked(trail.Stones);
        var teased = trail.Stones.Contains(LessonStone.Next);
        var row = Chain(
            trail.Stones.Select((state, i) =>
            {
                // Stones are 44 wide and numbered from one. Highlight adds the halo to a stone
                // that is not Next.
                FrameworkElement stone = Stone(state, i + 1, 44, i == trail.Highlight);
                if (state != LessonStone.Next) return stone;
                var stack = new Grid { Children = { stone } };
                // The caption sits on a zero-height canvas 26 above the stone, so it takes no
                // layout room. Its left offset, (44 - width) / 2, centres it over the stone. The
                // offset is recomputed on load and on resize, because the width is known only
                // after measuring.
                var words = new Canvas { Width = 44, Height = 0, VerticalAlignment = VerticalAlignment.Top };
                var caption = Overline(trail.NextLabel, "SXBrandInkBrush");
                caption.TextWrapping = TextWrapping.NoWrap;
                caption.Loaded += (_, _) => Canvas.SetLeft(caption, (44 - caption.ActualWidth) / 2);
                caption.SizeChanged += (_, _) => Canvas.SetLeft(caption, (44 - caption.ActualWidth) / 2);
                Canvas.SetTop(caption, -26);
                words.Children.Add(caption);
                stack.Children.Add(words);
                return stack;
            }).ToList(),
            i =>
            {
                // Trail threads are 4 thick and 10 to 72 wide, with 4 on each side so they do not
                // touch the stones.
                var link = Link(walked[i], 4, 10, 72);
                link.Margin = new Thickness(4, 0, 4, 0);
                link.MinWidth = 10;
                link.MaxWidth = 72;
                return link;
            });
        row.HorizontalAlignment = HorizontalAlignment.Left;
        // The top margin reserves the 26 that the Next caption hangs above the row. Trails without
        // a Next stone need none.
        row.Margin = new Thickness(0, teased ? 26 : 0, 0, 0);
        AutomationProperties.SetName(row, trail.Description);
        return row;
    }

    // A thread is walked when it leaves a done stone toward a done or next one.
    public static bool[] Walked(System.Collections.Generic.IReadOnlyList<LessonStone> states) =>
        states.Select((s, i) => i + 1 < states.Count && s == LessonStone.Read &&
            states[i + 1] is LessonStone.Read or LessonStone.Next).ToArray();

    /// <summary>
    /// Cycles every four indexes: 0 gives 0.5, 1 gives 1, 2 gives 0.5, 3 gives 0, then it repeats,
    /// so 5 gives 1. A negative index leaves a negative remainder in C#, which falls to 0.5.
    /// </summary>
    public static double Share(int index) => (index % 4) switch
    {
        1 => 1,
        3 => 0,
        _ => 0.5,
    };

    // A soft S-curve between two points, dashed when not yet walked.
    public static Microsoft.UI.Xaml.Shapes.Path Road(Windows.Foundation.Point a, Windows.Foundation.Point b, bool solid, double width)
    {
        // Both control points sit at the vertical midpoint, one above a and one above b, so the
        // curve leaves a and reaches b vertically. From (0,0) to (100,80), the controls are (0,40)
        // and (100,40).
        var middle = (a.Y + b.Y) / 2;
        var figure = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = a };
        figure.Segments.Add(new Microsoft.UI.Xaml.Media.BezierSegment
        {
            Point1 = new Windows.Foundation.Point(a.X, middle),
            Point2 = new Windows.Foundation.Point(b.X, middle),
            Point3 = b,
        });
        var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
        geometry.Figures.Add(figure);
        var road = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = geometry,
            StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Stroke = solid ? B("SXBrandBrush") : B("SXLineBrush"),
        };
        // Dotted the same way as Link, with gaps of 2.8 thicknesses.
        if (!solid)
        {
            road.StrokeDashArray = new DoubleCollection { 0.1 / width, 2.8 };
            road.StrokeDashCap = PenLineCap.Round;
        }
        return road;
    }

    // A progress ring: an arc from the top, swept clockwise by the fraction.
    public static FrameworkElement Ring(double fraction, double side)
    {
        var line = side * 0.16;
        var radius = (side - line) / 2;
        var ring = new Grid { Width = side, Height = side };
        ring.Children.Add(new Ellipse { Width = side - line, Height = side - line, Stroke = B("SXLineBrush"), StrokeThickness = line });
        // The fraction is clamped to 0–1; zero or less draws only the track.
        var part = Math.Clamp(fraction, 0, 1);
        if (part > 0)
        {
            var centre = side / 2;
            // The angle is in radians from twelve o'clock. Taking off 0.0001 keeps a full ring
            // from ending exactly where it starts, which would make the arc have no length. On a
            // 24 ring, 0.25 puts the tip at (20.16, 12), at three o'clock.
            var sweep = (part * 2 * Math.PI) - 0.0001;
            var tip = new Windows.Foundation.Point(centre + ((radius - line / 2) * Math.Sin(sweep)), centre - ((radius - line / 2) * Math.Cos(sweep)));
            var figure = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = new Windows.Foundation.Point(centre, centre - (radius - line / 2)) };
            // IsLargeArc takes the long way round past one half, so 0.75 sweeps 270 degrees rather
            // than the 90-degree arc to the same point.
            figure.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment
            {
                Point = tip,
                Size = new Windows.Foundation.Size(radius - line / 2, radius - line / 2),
                SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise,
                IsLargeArc = part > 0.5,
            });
            var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
            geometry.Figures.Add(figure);
            ring.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = geometry,
                Stroke = B("SXBrandBrush"),
                StrokeThickness = line,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
        }
        return ring;
    }

    // The up-next card: art beside the lead lesson and its start button; when a lesson
    // is in progress and can be resumed, a resume row follows under a hairline.
    public static FrameworkElement UpNext(UpNextCard card, FrameworkElement art, Action onStart, Action? onResume)
    {
        // The right column stacks the eyebrow, the lead title as a heading, an optional body
        // capped at three lines, and the action row.
        var words = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Nunito(card.Eyebrow, 15, FontWeights.Black, "SXBrandInkBrush"));
        words.Children.Add(Heading(card.Lead.Title, "SXHeadline"));
        // A null or empty line adds nothing.
        if (card.Line is { Length: > 0 } line)
        {
            var body = Styled(line, "SXBody", "SXText2Brush");
            body.MaxLines = 3;
            body.TextTrimming = TextTrimming.CharacterEllipsis;
            words.Children.Add(body);
        }
        // The start button keeps its natural width in the first column, and the optional meta
        // caption fills the rest.
        var actions = new Grid { ColumnSpacing = 18, Margin = new Thickness(0, 4, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.Children.Add(Sx(card.Action, ShopKit.Look.Primary, onStart, glyph: PlayGlyph));
        if (card.Meta is { } meta)
        {
            var caption = Styled(meta, "SXCaption", "SXText3Brush");
            caption.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(caption, 1);
            actions.Children.Add(caption);
        }
        words.Children.Add(actions);
        // Art and words share a row: the art keeps its own width and the words take the remainder.
        // The row is padded 32 left and right and 28 top and bottom.
        var places = new Grid { ColumnSpacing = Gutter, Padding = new Thickness(Xl, Gutter, Xl, Gutter) };
        places.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        places.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        art.VerticalAlignment = VerticalAlignment.Center;
        places.Children.Add(art);
        Grid.SetColumn(words, 1);
        places.Children.Add(words);
        var rows = new StackPanel();
        rows.Children.Add(places);
        // The resume row needs both an in-progress citation and a resume action. If either is
        // missing, the card ends after the first row.
        if (card.Inside is { } citation && onResume is not null)
        {
            rows.Children.Add(Hairline());
            // Four columns: a 24 progress ring, the eyebrow above a title of at most two lines, a
            // count, and the action word. The whole row becomes one Plain button, named by the
            // citation's description.
            var detour = new Grid
            {
                ColumnSpacing = S,
                Padding = new Thickness(Xl, 13, Xl, 13),
                Background = Shell.Theme.Clear,
            };
            detour.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            detour.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            detour.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            detour.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var ring = Ring(citation.Fraction, L);
            ring.VerticalAlignment = VerticalAlignment.Center;
            detour.Children.Add(ring);
            var resumeWords = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
            resumeWords.Children.Add(Overline(citation.Eyebrow));
            var title = Styled(citation.Lesson.Title, "SXLabel", "SXTextBrush");
            title.MaxLines = 2;
            resumeWords.Children.Add(title);
            Grid.SetColumn(resumeWords, 1);
            detour.Children.Add(resumeWords);
            var count = Styled(citation.Detail, "SXCaption", "SXText3Brush");
            count.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(count, 2);
            detour.Children.Add(count);
            var verb = Styled(citation.Action, "SXLabel", "SXBrandInkBrush");
            verb.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(verb, 3);
            detour.Children.Add(verb);
            rows.Children.Add(Plain(detour, onResume, citation.Description));
        }
        // Zero padding, because both rows carry their own; this lets the hairline run edge to
        // edge.
        return Card(rows, 0);
    }

    // A contents row: number, course art, title and line, beads, and a chevron.
    public static FrameworkElement ContentsRow(ContentsRow row, Action open)
    {
        // Five columns: a fixed 52 number slot, 60 art, the title and line taking the rest, the
        // beads, and a chevron.
        var content = new Grid
        {
            ColumnSpacing = 22,
            Padding = new Thickness(4, 18, 4, 18),
            Background = Shell.Theme.Clear,
        };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The number is in brand ink once the course is started, and in the disabled brush before
        // that.
        var number = Kit.Fredoka(row.Number, 34, row.Started ? "SXBrandInkBrush" : "SXDisabledBrush");
        number.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(number);
        var art = CourseArt(row.Course, 60);
        art.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(art, 1);
        content.Children.Add(art);
        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Styled(row.Course.Title, "SXSubtitle", "SXTextBrush"));
        // An empty line is skipped. Longer text is cut to two lines with an ellipsis.
        if (row.Line.Length > 0)
        {
            var line = Styled(row.Line, "SXBody", "SXText3Brush");
            line.MaxLines = 2;
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            words.Children.Add(line);
        }
        Grid.SetColumn(words, 2);
        content.Children.Add(words);
        var beads = Beads(row.Beads, 10, row.BeadsDescription);
        Grid.SetColumn(beads, 3);
        content.Children.Add(beads);
        var mark = Glyph(ChevronGlyph, 13, B("SXText3Brush")); // chevron
        mark.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(mark, 4);
        content.Children.Add(mark);
        // Each row carries a hairline above it, so a list gets a rule between neighbours and one
        // above the first row.
        return Plain(new StackPanel { Children = { Hairline(), content } }, open, row.Description);
    }

    // A quiet one-line offer: an outlined crown beside a caption.
    public static FrameworkElement QuietOffer(string text)
    {
        // The crown keeps its 17 size in an auto column; the caption wraps in the remaining width.
        var row = new Grid
        {
            ColumnSpacing = 10,
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(Crown(17, B("SXSunInkBrush")));
        var add = Styled(text, "SXCaption", "SXText2Brush");
        add.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(add, 1);
        row.Children.Add(add);
        return row;
    }

    /// <summary>
    /// Section titles are plain overlines in tertiary text.
    /// </summary>
    public static FrameworkElement Section(string title) => Overline(title);

    // ---- the offline banner: a no-network icon, one line, and a retry button ----
    public static FrameworkElement OfflineBanner(string text, string retry, bool busy, Action onRetry)
    {
        // Icon, message and retry button sit in three columns; the message takes the remaining
        // width and wraps.
        var row = new Grid
        {
            ColumnSpacing = 10,
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(NoWifi(20, B("SXText2Brush")));
        var message = Nunito(text, 14, FontWeights.ExtraBold, "SXText2Brush");
        message.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(message, 1);
        row.Children.Add(message);
        // The button is disabled while busy. Since enabled is set only here, the banner must be
        // built again with busy false to enable it.
        var again = Sx(retry, ShopKit.Look.Secondary, onRetry, enabled: !busy);
        Grid.SetColumn(again, 2);
        row.Children.Add(again);
        var bar = new Border
        {
            Background = B("SXSunkBrush"),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(14, 10, 10, 10),
            Child = row,
        };
        // A polite live region whose name is the message text, so readers can announce it without
        // interrupting.
        AutomationProperties.SetLiveSetting(bar, AutomationLiveSetting.Polite);
        AutomationProperties.SetName(bar, text);
        return bar;
    }

    // Wi-Fi arcs struck through.
    static FrameworkElement NoWifi(double size, Brush ink) => new Microsoft.UI.Xaml.Shapes.Path
    {
        Data = FirstRun.Pieces.Geometry("M3,9.5 A13,13 0 0 1 21,9.5 M6.2,13 A8.4,8.4 0 0 1 17.8,13 M9.4,16.4 A3.8,3.8 0 0 1 14.6,16.4 M12,20 L12,20.2 M4,3.5 L20,20.5"),
        Stroke = ink,
        StrokeThickness = 2,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        Stretch = Stretch.Uniform,
        Width = size,
        Height = size,
        VerticalAlignment = VerticalAlignment.Center,
    };

    // ---- the loading placeholder: a square and bars, then a card of placeholder rows ----
    public static FrameworkElement Ghost(string label)
    {
        // A pill placeholder. Two star columns split the width into fraction and 1 - fraction, and
        // the fill occupies only the first, so 0.7 covers 70 percent. The radius is half the
        // height, which rounds the ends fully.
        FrameworkElement Bar(double fraction, double height)
        {
            var row = new Grid { Height = height };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
            row.Children.Add(new Border { Background = B("SXSunkBrush"), CornerRadius = new CornerRadius(height / 2) });
            return row;
        }
        // The head stands in for art beside title lines: a 92 rounded square next to three bars.
        var stack = new StackPanel();
        var head = new Grid { ColumnSpacing = 14, Margin = new Thickness(0, 4, 0, 0) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(new Border { Width = 92, Height = 92, CornerRadius = new CornerRadius(28), Background = B("SXSunkBrush") });
        var lines = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        lines.Children.Add(Bar(0.9, 20));
        lines.Children.Add(Bar(0.7, 20));
        lines.Children.Add(Bar(0.55, 12));
        Grid.SetColumn(lines, 1);
        head.Children.Add(lines);
        stack.Children.Add(head);
        // A short bar stands in for a section title, followed by a card of four placeholder rows
        // whose first bar widths come from widths.
        stack.Children.Add(new Border { Width = 96, Height = 12, CornerRadius = new CornerRadius(6), Background = B("SXSunkBrush"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 30, 0, 12) });
        var rows = new StackPanel { Padding = new Thickness(M, 0, M, 0) };
        double[] widths = [0.78, 0.6, 0.7, 0.52];
        for (var i = 0; i < widths.Length; i++)
        {
            var row = new Grid { ColumnSpacing = S, Padding = new Thickness(0, 12, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(S), Background = B("SXSunkBrush"), VerticalAlignment = VerticalAlignment.Top });
            var texts = new StackPanel { Spacing = 8 };
            texts.Children.Add(Bar(widths[i], 14));
            texts.Children.Add(Bar(0.86, 10));
            texts.Children.Add(Bar(0.3, 10));
            Grid.SetColumn(texts, 1);
            row.Children.Add(texts);
            rows.Children.Add(row);
            // Hairlines go between rows only, never after the last.
            if (i != widths.Length - 1) rows.Children.Add(Hairline("SXLineBrush"));
        }
        stack.Children.Add(Card(rows, 0));
        // The placeholder is named by label and exposed in the content view, so assistive tools
        // report the label rather than the empty shapes.
        AutomationProperties.SetName(stack, label);
        AutomationProperties.SetAccessibilityView(stack, AccessibilityView.Content);
        return stack;
    }

    // ---- the finish card: eyebrow, title, optional line and note, and an optional action ----
    public static FrameworkElement NextCard(PathNextCard card, string action, Action onAction)
    {
        // Eyebrow and title, then an optional line, note and action, all inside a selected-style
        // card.
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(Overline(card.Eyebrow, "SXBrandInkBrush"));
        body.Children.Add(Heading(card.Title, "SXTitle"));
        var stepping = card.Line;
        // Only a non-empty line is shown, capped at three lines with an ellipsis.
        if (stepping is { Length: > 0 } line)
        {
            var lead = Styled(line, "SXBody", "SXText2Brush");
            lead.MaxLines = 3;
            lead.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(lead);
        }
        // The note, when present, sits beside a 13 outlined crown in secondary ink.
        if (card.Note is { } note)
        {
            var comment = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            comment.Children.Add(Crown(13, B("SXText2Brush")));
            comment.Children.Add(Styled(note, "SXCaption", "SXText2Brush"));
            body.Children.Add(comment);
        }
        if (action is not null)
        {
            var go = Sx(action, ShopKit.Look.Primary, onAction);
            go.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(go);
        }
        // Uses SelectedCard with 16 padding and a 20 radius; the result is capped at 360 wide and
        // kept at the left.
        var selected = SelectedCard(body, M, 20);
        selected.MaxWidth = 360;
        selected.HorizontalAlignment = HorizontalAlignment.Left;
        return selected;
    }

    // One quiet metadata cell: a small glyph then its caption.
    public static FrameworkElement Meta(string text, string glyph)
    {
        // A 13 glyph and non-wrapping 13 text in tertiary ink, 5 apart.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var mark = Glyph(glyph, 13, B("SXText3Brush"));
        mark.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(mark);
        row.Children.Add(Nunito(text, 13, FontWeights.ExtraBold, "SXText3Brush", wrap: false));
        return row;
    }

    /// <summary>
    /// A null number shows a question mark on a sky tint instead of a numbered stamp. The row's
    /// automation name is the title alone.
    /// </summary>
    public static FrameworkElement OutlineRow(int? number, string title)
    {
        var row = new Grid
        {
            ColumnSpacing = S,
            MinHeight = 40,
            Padding = new Thickness(0, 4, 0, 4),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A 28 square with a 14 radius, which draws as a circle.
        var stamp = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(14) };
        stamp.Background = B(number is null ? "SXSkyTintBrush" : "SXSunkBrush");
        stamp.VerticalAlignment = VerticalAlignment.Center;
        stamp.Child = Center(number is not { } exact
            ? Nunito("?", 15, FontWeights.Black, "SXSkyInkBrush", wrap: false)
            : Number(exact, 14, "SXText2Brush"));
        row.Children.Add(stamp);
        var label = Nunito(title, M, FontWeights.ExtraBold, "SXTextBrush");
        label.MaxLines = 2;
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        AutomationProperties.SetName(row, title);
        return row;
    }

    /// <summary>
    /// Centres the element both ways and returns it, so the call can wrap an expression inline.
    /// </summary>
    static FrameworkElement Center(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    // ---- offers: a tinted panel with a mark and title, one line, then the caller's actions ----
    public static FrameworkElement OfferCard(string title, string line, bool sky, params FrameworkElement[] actions)
    {
        // A title row, one body line, then each action the caller passes, in order; passing none
        // is allowed.
        var stack = new StackPanel { Spacing = 10 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The sky offer shows a book, the others a filled crown.
        head.Children.Add(sky ? new Viewbox { Width = 22, Height = 22, Child = Book(B("SXSkyInkBrush")) } : Crown(21, B("SXSunInkBrush"), filled: true));
        var heading = Styled(title, "SXSubtitle", "SXTextBrush");
        heading.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(heading);
        stack.Children.Add(head);
        stack.Children.Add(Styled(line, "SXBody", "SXText2Brush"));
        foreach (var action in actions) stack.Children.Add(action);
        // Sky offers sit on the sky tint, all others on the sun tint.
        return new Border
        {
            Background = B(sky ? "SXSkyTintBrush" : "SXSunTintBrush"),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(M),
            Child = stack,
        };
    }

    // A tappable answer: title, optional trailing text, and a tick seal when selected;
    // the face sinks onto its lip while pressed.
    public static Button Choice(string title, bool selected, string? trail, bool enabled, Action pick)
    {
        // Columns: the title taking the rest, the optional trailing text, and the selected seal.
        var row = new Grid
        {
            ColumnSpacing = S,
            MinHeight = 60,
            Padding = new Thickness(14, S, 14, S),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var words = Nunito(title, M, FontWeights.Black, "SXTextBrush");
        words.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(words);
        // A null trail leaves the middle auto column empty at zero width.
        if (trail is not null)
        {
            var right = Nunito(trail, 13, FontWeights.Black, "SXText3Brush", wrap: false);
            right.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(right, 1);
            row.Children.Add(right);
        }
        if (selected)
        {
            // A 26 brand disc holding a 14 tick, added only when selected.
            var seal = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = B("SXBrandBrush"),
                Child = Center(Tick(14, B("SXOnBrandBrush"))),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(seal, 2);
            row.Children.Add(seal);
        }
        // Selected faces take the brand wash and brand border; the others take the surface and
        // line brushes.
        var face = new Border
        {
            Background = B(selected ? "SXBrandWashBrush" : "SXSurfaceBrush"),
            BorderBrush = selected ? B("SXBrandBrush") : B("SXLineBrush"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(20),
            Child = row,
        };
        // The button's own background is the lip beneath the face.
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face,
            Background = selected ? Fixed(0x5957BC) : B("SXLineBrush"),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = enabled,
            IsTabStop = enabled,
            Opacity = enabled || selected ? 1 : 0.45,
        };
        if (!enabled && !selected) button.Opacity = 1;
        // The title alone is the automation name. A disabled choice is neither hit-testable nor a
        // tab stop, so it takes no pointer input or keyboard focus.
        AutomationProperties.SetName(button, title);
        // Pressing shifts the face down 4, onto the button's 4 bottom padding, so it covers the
        // lip. Release or lost capture puts it back.
        button.PointerPressed += (_, _) => face.RenderTransform = new TranslateTransform { Y = 4 };
        button.PointerReleased += (_, _) => face.RenderTransform = null;
        button.PointerCaptureLost += (_, _) => face.RenderTransform = null;
        button.Click += (_, _) => pick();
        return button;
    }

    // ---- the reply panel: the mascot beside the reply, then a full-width Continue ----
    public static FrameworkElement AnswerPanel(string reply, string continueLabel, FrameworkElement ember, Action onContinue)
    {
        // The mascot element goes in an auto column beside the reply, which wraps in the rest.
        // Continue sits below and fills the width.
        var stack = new StackPanel { Spacing = 14 };
        var answer = new Grid { ColumnSpacing = 14 };
        answer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        answer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        answer.Children.Add(ember);
        // The font comes from the SXTextHeavyFont application resource, and Reply picks its colour
        // for the theme current at build time.
        var line = new TextBlock
        {
            Text = reply,
            FontSize = M,
            LineHeight = 26,
            FontWeight = FontWeights.ExtraBold,
            FontFamily = (FontFamily)Application.Current.Resources["SXTextHeavyFont"],
            Foreground = Reply,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(line, 1);
        answer.Children.Add(line);
        stack.Children.Add(answer);
        var go = Sx(continueLabel, ShopKit.Look.Primary, onContinue, glyph: null, large: true, fill: true);
        stack.Children.Add(go);
        // Only the top corners are rounded, by Gutter (28), so the panel sits flush with whatever
        // lies beneath it.
        var card = new Border
        {
            Background = B("SXBrandTintBrush"),
            CornerRadius = new CornerRadius(Gutter, Gutter, 0, 0),
            Padding = new Thickness(20, 18, 20, S),
            Child = stack,
        };
        // An assertive live region whose name is the reply text, so readers may interrupt to read
        // it.
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Assertive);
        AutomationProperties.SetName(card, reply);
        return card;
    }

    // ---- takeaways: numbered lines in brand ink ----
    public static FrameworkElement Takeaways(string eyebrow, System.Collections.Generic.IReadOnlyList<string> items)
    {
        // Items are numbered from 1 in brand ink, each text wrapping beside its number. An empty
        // list gives just the eyebrow.
        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(Overline(eyebrow, "SXText2Brush"));
        for (var i = 0; i < items.Count; i++)
        {
            var row = new Grid { ColumnSpacing = M };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(M, GridUnitType.Auto) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // MinWidth M with left alignment keeps single digits in a steady column.
            var number = Number(i + 1, 19, "SXBrandInkBrush");
            number.MinWidth = M;
            number.TextAlignment = TextAlignment.Left;
            row.Children.Add(number);
            var text = Nunito(items[i], 17, FontWeights.ExtraBold, "SXTextBrush", line: 27);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            stack.Children.Add(row);
        }
        return stack;
    }

    // ---- try this: a bulb, an eyebrow and one line between hairlines, with an optional action ----
    public static FrameworkElement TryThis(string eyebrow, string text, string? action, Action? onAction)
    {
        // Three columns: a fixed 24 slot for the bulb, the eyebrow and text taking the rest, and
        // an optional secondary button.
        var row = new Grid
        {
            ColumnSpacing = M,
            Padding = new Thickness(0, 18, 0, 18),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(L) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var bulb = Glyph("\uE708", 20, B("SXBrandInkBrush"));
        bulb.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(bulb);
        var lines = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        lines.Children.Add(Overline(eyebrow, "SXBrandInkBrush"));
        lines.Children.Add(Nunito(text, 16, FontWeights.ExtraBold, "SXTextBrush", line: 26));
        Grid.SetColumn(lines, 1);
        row.Children.Add(lines);
        // A null action adds no button; onAction is handed to Sx as given.
        if (action is not null)
        {
            var go = Sx(action, ShopKit.Look.Secondary, onAction);
            go.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(go, 2);
            row.Children.Add(go);
        }
        // Hairlines above and below frame the row.
        return new StackPanel
        {
            Children = { Hairline(), row, Hairline() },
        };
    }

    // ---- the outline's head: a title then one line of numbers ----
    public static FrameworkElement OutlineHead(string title, string line)
    {
        // An empty line shows only the title, which is a level-two heading, as in Heading.
        var stack = new StackPanel { Spacing = 2, Padding = new Thickness(6, 0, 6, 8) };
        var heading = Nunito(title, M, FontWeights.Black, "SXTextBrush", line: 20);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        stack.Children.Add(heading);
        if (line.Length > 0) stack.Children.Add(Nunito(line, 13, FontWeights.Bold, "SXText3Brush", line: 17.5));
        return stack;
    }

    // ---- an outline lesson row: a done tick or number stamp, the title, and a crown
    //      for warrior lessons; the current lesson is tinted ----
    public static FrameworkElement OutlineLesson(OutlineLesson lesson, string description, Action action)
    {
        // Columns: the 26 stamp, the title taking the rest, and the crown shown for warrior
        // lessons.
        var row = new Grid
        {
            ColumnSpacing = 10,
            Padding = new Thickness(10, 8, 10, 8),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Done gets a leaf stamp with a white tick. Current gets a brand stamp with on-brand
        // digits, and every other state a sunk stamp with secondary digits.
        var (stampFace, inkFace) = lesson.State switch
        {
            CalneTo.Core.Learn.OutlineLesson.States.Done => ("SXLeafBrush", ""),
            CalneTo.Core.Learn.OutlineLesson.States.Open => ("SXBrandBrush", "SXOnBrandBrush"),
            _ => ("SXSunkBrush", "SXText2Brush"),
        };
        var stamp = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = B(stampFace),
            VerticalAlignment = VerticalAlignment.Center,
            Child = lesson.State == CalneTo.Core.Learn.OutlineLesson.States.Done
                ? Center(Tick(14, Fixed(0xFFFFFF)))
                : Center(Number(lesson.Number, S, inkFace)),
        };
        row.Children.Add(stamp);
        // The current lesson is set apart with a black-weight title and a brand tint face. It gets
        // no hover wash, so its tint stays put.
        var separate = lesson.State == CalneTo.Core.Learn.OutlineLesson.States.Open;
        var title = Nunito(lesson.Title, 14, separate ? FontWeights.Black : FontWeights.Bold, "SXTextBrush", line: 18);
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        row.Children.Add(title);
        if (lesson.Warrior)
        {
            var mark = Crown(S, B("SXSunInkBrush"), filled: true);
            Grid.SetColumn(mark, 2);
            row.Children.Add(mark);
        }
        var face = new Border
        {
            CornerRadius = new CornerRadius(S),
            Background = separate ? B("SXBrandTintBrush") : Shell.Theme.Clear,
            Child = row,
        };
        // Other rows wash the face with brand at 10 percent on hover and clear it on exit, on top
        // of the press dimming from Plain.
        var plain = Plain(face, action, description);
        if (!separate)
        {
            plain.PointerEntered += (_, _) => face.Background = Shell.Theme.Wash(face, "SXBrand", 0.1);
            plain.PointerExited += (_, _) => face.Background = Shell.Theme.Clear;
        }
        return plain;
    }

    // One part of a lesson in the outline; the current one in brand ink.
    public static FrameworkElement OutlinePart(string title, bool current, string description, Action action)
    {
        // The 46 left padding lines each part up under the lesson titles in OutlineLesson: 10 row
        // padding, plus the 26 stamp, plus 10 column spacing.
        var chip = Nunito(title, 13, current ? FontWeights.Black : FontWeights.Bold, current ? "SXBrandInkBrush" : "SXText3Brush", line: 17.5);
        chip.Padding = new Thickness(46, 2, 10, 2);
        return Plain(new Border { Background = Shell.Theme.Clear, Child = chip }, action, description);
    }
}
