/*
 * Builds the WinUI elements that stand for friends on a journey, and holds no layout or journey
 * logic of its own. Face is the base: other builders place it at 44 pixels beside trail stops, at
 * 26 pixels in the header chip and edge pills, and it layers a hue disc and initial under an
 * optional photo. Photo keeps a process-wide cache of decoded bitmaps and a set of failed
 * addresses, so each address is fetched at most once. StoneSpot gives the positions for the stone
 * groups and the invite spot. Plain and Art.Pressable wrap everything clickable, so each button
 * carries the automation name and tooltip.
 */
using System.Numerics;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Journey.Friends;
using Windows.Foundation;
using Windows.UI;

namespace CalneTo.App.Journey;

/// <summary>What each friend is <em>drawn</em> as, shared by both homes: the marker beside their name in the
/// header, the stones on the trail, the sheet of a story, and the roster. The <see cref="Face"/> is the same art at
/// any size, so a word never has to say who it is: the face and the colour are the address. The stones are laid out
/// by <see cref="StoneSpot"/>; this file is only their pixels.</summary>
internal static class FriendsKit
{
    /// <summary>A palette dotted around the ring rather than in a gradient, so each colour means "another one".
    /// <see cref="FriendsLogic.Hue"/> picks one by number, so someone keeps their colour when somebody else is
    /// added.</summary>
    private static readonly uint[] Hues =
        { 0x8250E6U, 0x1A88D0U, 0x3F6B0EU, 0xD93A42U, 0xFFC53DU, 0x33297AU };

    /// <summary>Faces already decoded, by address. A portrait is tiny but it is one fetch per process no matter how
    /// often the ring, the story and the sheet show the same person. An address that failed is remembered, so the
    /// image is not asked for again and again for the rest of the run.</summary>
    private static readonly Dictionary<string, BitmapImage> Pictures = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries are only ever added here, never removed, so an address that failed once stays
    /// skipped for the rest of the process.
    /// </summary>
    private static readonly HashSet<string> Failed = new(StringComparer.Ordinal);

    /// <summary>
    /// Code points in the icon fonts named by Icons, meant to be passed to Glyph as its glyph text.
    /// </summary>
    public const string PersonPlus = "\uE8FA";
    public const string Person = "\uE77B";
    public const string Eye = "\uE7B3";
    public const string EyeOff = "\uED1A";
    public const string People = "\uE716";

    /// <summary>
    /// A comma-separated XAML font family list is a fallback chain: the second font is used where
    /// the first is not installed.
    /// </summary>
    private const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";

    /// <summary>One of their glyphs, bold like the rest of the marks.</summary>
    public static FontIcon Glyph(string glyph, double size, Brush ink) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontFamily = new FontFamily(Icons),
        FontWeight = FontWeights.Bold,
        Foreground = ink,
    };

    /// <summary>The colour a person's ring wears: the colour of the chapter of the day they are on. A friend with
    /// no day on them counts as day 0.</summary>
    public static JourneyColors.Hue Ring(TrailFriend f) => JourneyColors.Hue.Of(Chapters.Number(Chapters.Of(f.Day ?? 0)));

    /// <summary>The face under any glyph: their ring, in their hue, with a hole disc in what is behind them.
    /// Their picture when the card has one; the hue is what paints where no picture is given, or while one
    /// arrives.</summary>
    public static Grid Face(TrailFriend f, double size = 44)
    {
        // Three pixels are left on each side for the ring. For example, size 44 gives inner 38 and
        // an initial of Round(38 × 0.42) = 16; size 26 gives inner 20 and an initial of 8.
        var inner = size - 6;
        var face = new Grid { Width = size, Height = size, IsHitTestVisible = false };
        face.Children.Add(new Ellipse { Fill = Ring(f).Face.P() });
        // The result indexes Hues directly, so it must fall within its six entries or the lookup
        // throws.
        var hue = FriendsLogic.Hue(f.Id);
        // The surface-coloured disc lies under the hue disc, so the hole left by the inner grid
        // shows the page colour rather than the ring colour.
        face.Children.Add(new Grid { Width = inner, Height = inner }.Add(new Ellipse { Fill = Theme.B("SXSurfaceBrush") })
           .Add(new Ellipse { Fill = Hues[hue].P() })
           .Add(Kit.Fredoka(FriendsLogic.Initial(f.Name), System.Math.Round(inner * 0.42), "SXTextBrush")
               .Tap(t =>
               {
                   // Hue index 4 gets dark ink and every other index gets white.
                   t.Foreground = (hue == 4 ? 0x19171FU : 0xFFFFFFU).P();
                   t.HorizontalAlignment = HorizontalAlignment.Center;
                   t.VerticalAlignment = VerticalAlignment.Center;
               })));
        // The photo is added last, on top of the drawn initial, which stays underneath as the
        // fallback.
        if (f.Photo is { } photo) Photo(face, photo, inner);
        // The face is hidden from the control and content views, so the button around it has to
        // carry the name.
        AutomationProperties.SetAccessibilityView(face, AccessibilityView.Raw);
        return face;
    }

    /// <summary>Draws their picture over the drawn face, once it has arrived, and falls back to it (the face is
    /// never removed) when it cannot. An address that is not absolute, or that failed before, is never
    /// fetched.</summary>
    private static void Photo(Grid face, string url, double inner)
    {
        // An address that cannot parse as absolute is not recorded in Failed; it is parsed again
        // each time and rejected again.
        if (Failed.Contains(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (!Pictures.TryGetValue(url, out var picture))
        {
            // Decoded at a small width, which is all a face is ever drawn at.
            picture = new BitmapImage { DecodePixelWidth = 128 };
            // The failure handler is attached before UriSource is set, so a failure raised by that
            // fetch is still caught. Removing the address from the cache makes later calls return
            // at the Failed check instead of reusing a broken bitmap.
            picture.ImageFailed += (_, _) => { Failed.Add(url); Pictures.Remove(url); };
            picture.UriSource = uri;
            Pictures[url] = picture;
        }
        var disc = new Ellipse
        {
            Width = inner, Height = inner, Opacity = 0,
            Fill = new ImageBrush { ImageSource = picture, Stretch = Stretch.UniformToFill },
        };
        // On a cache hit the bitmap may already be decoded, and then no ImageOpened event will
        // come. PixelWidth above zero is the sign that it can be shown at once.
        if (picture.PixelWidth > 0) disc.Opacity = 1;
        else
        {
            ((ImageBrush)disc.Fill).ImageOpened += (_, _) => disc.Opacity = 1;
            // Both the brush and the shared bitmap can report the open. Setting the opacity twice
            // does no harm.
            picture.ImageOpened += (_, _) => disc.Opacity = 1;
        }
        // The disc has a fixed size and default stretch alignment in the face grid, so it sits
        // centred over the inner disc.
        face.Children.Add(disc);
    }

    /// <summary>The little word under a stone or a whole page, in whatever its local word is. It stays short so
    /// four of it do not reach across a threshold: what a tag is not becomes the description underneath.</summary>
    public static Border Tag(string text, double maxWidth = 100) => new()
    {
        Child = Kit.Nunito(text, 11, FontWeights.Black, "SXText2Brush").Tap(w => w.VerticalAlignment = VerticalAlignment.Center),
        MinHeight = 18, MaxWidth = maxWidth,
        Padding = new Thickness(7, 0, 7, 0),
        CornerRadius = new CornerRadius(9),
        Background = Theme.B("SXSurfaceBrush"),
        BorderBrush = Theme.B("SXLineBrush"),
        BorderThickness = new Thickness(1),
        IsHitTestVisible = false,
    };

    /// <summary>Where a cluster's faces box and its tag go: the group as a whole, pulled back on screen on the
    /// edge it cannot draw on.</summary>
    public static (double X, double Y, double Width) GroupBox(StoneSpot spot, int n)
    {
        // The width is at least the group's own width, widened to Room minus 10, capped at 100.
        // For example, a width of 44 with Room 80 gives Max(44, Min(70, 100)) = 70.
        var at = spot.Group(n);
        var width = System.Math.Max(at.W, System.Math.Min(spot.Room - 10, 100));
        // When Out is positive the left edge stays at at.X. Otherwise the right edge stays fixed
        // and the box grows leftward: with at.X 200, at.Width 44 and width 70, X becomes 174.
        return (spot.Out > 0 ? at.X : at.X + at.W - width, at.Y, width);
    }

    /// <summary>One stone's faces and their tag, in one box: the whole group pulled back on screen on the edge
    /// it cannot draw. <paramref name="faces"/> is filled as they are made, so a friend joining or leaving later
    /// can find theirs.</summary>
    public static Button OnStone(StoneSpot spot, IReadOnlyList<TrailFriend> shown, string tag, string description, Action action, IDictionary<string, FrameworkElement> faces)
    {
        var n = shown.Count;
        var (x, y, width) = GroupBox(spot, n);
        // The height of 68 fits the 44-pixel faces plus a tag placed at 48 with a minimum height
        // of 18.
        var girdle = new Canvas { Width = width, Height = 68, Background = Theme.Clear };
        // Painted from the last to the first, so the first is drawn on top.
        for (var i = n - 1; i >= 0; i--)
        {
            var (cx, cy) = spot.Face(i, n);
            // Each face gets its own 44-pixel wrapper, so a scale animation on the wrapper never
            // touches the Face grid inside it.
            var face = new Grid { Width = 44, Height = 44, IsHitTestVisible = false };
            face.Children.Add(Face(shown[i]));
            // Scaled from its foot when it is animated.
            face.RenderTransformOrigin = new Point(0.5, 1);
            face.RenderTransform = new CompositeTransform();
            // StoneSpot.Face gives page coordinates, so the box origin is subtracted to place each
            // face within the canvas.
            Canvas.SetLeft(face, cx - x);
            Canvas.SetTop(face, cy - y);
            girdle.Children.Add(face);
            // If an Id appears twice, the entry that survives is the lower index, because the loop
            // runs downward.
            faces[shown[i].Id] = face;
        }
        var label = Tag(tag, width);
        // Measuring here gives the tag its desired width before layout, which the right-aligned
        // case needs.
        label.Measure(new Size(width, 18));
        // The tag follows the same edge as GroupBox: flush left when Out is positive, flush right
        // otherwise.
        Canvas.SetLeft(label, spot.Out > 0 ? 0 : width - label.DesiredSize.Width);
        Canvas.SetTop(label, 48);
        girdle.Children.Add(label);

        var plate = Plain(girdle, action, description);
        Canvas.SetLeft(plate, x); Canvas.SetTop(plate, y);
        return plate;
    }

    /// <summary>An empty place, where a group could wait: dashed, the way an unticked place on the panorama is
    /// drawn. <paramref name="action"/> runs for it too, and it is the act of making one.</summary>
    public static Button Ghost(StoneSpot spot, Action action)
    {
        // The invite spot takes the slot a single-face group would take.
        var (x, y, _) = spot.Group(1);
        var girdle = new StackPanel { Spacing = 4, HorizontalAlignment = spot.Out > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right };
        // The cast requires this theme brush to be a SolidColorBrush, and throws
        // InvalidCastException otherwise.
        var ink = (SolidColorBrush)Theme.B("SXText3Brush");
        girdle.Children.Add(new Grid { Width = 44, Height = 44, HorizontalAlignment = girdle.HorizontalAlignment }
           .Add(new Ellipse
           {
               Stroke = new SolidColorBrush(Color.FromArgb(178, ink.Color.R, ink.Color.G, ink.Color.B)),
               StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 2.5, 2.5 },
               Margin = new Thickness(1),
           })
           .Add(Glyph(PersonPlus, 18, ink).Tap(w => { w.HorizontalAlignment = HorizontalAlignment.Center; w.VerticalAlignment = VerticalAlignment.Center; })));
        var tag = Tag(FriendsWords.GhostTag);
        tag.HorizontalAlignment = girdle.HorizontalAlignment;
        girdle.Children.Add(tag);
        // The box is 84 wide and the face is 44, a difference of 40.
        var plate = Plain(new Grid { Width = 84, Background = Theme.Clear, Children = { girdle } }, action, FriendsWords.GhostDescription);
        // Shifting by 40 when the panel is right-aligned puts the face at x in both cases,
        // matching where Group(1) places a lone face.
        Canvas.SetLeft(plate, spot.Out > 0 ? x : x - 40);
        Canvas.SetTop(plate, y);
        return plate;
    }

    /// <summary>The chip on the command line: who is sharing, or the empty invitation to start. <paramref name="count"/>
    /// is a belt's total when the shown faces are not everybody, the stat numeral of the card style.</summary>
    public static Button Chip(IReadOnlyList<TrailFriend> faces, string? count, string description, Action action)
    {
        TextBlock Words(string text) => Kit.Nunito(text, 13, FontWeights.Black, "SXTextBrush").Tap(w => w.VerticalAlignment = VerticalAlignment.Center);
        var girdle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // With no faces the chip shows the invitation glyph and wording instead of a count.
        if (faces.Count == 0)
        {
            girdle.Children.Add(new Grid { Width = 28, Height = 28 }
               .Add(new Ellipse { Fill = Theme.B("SXBrandTintBrush") })
               .Add(Glyph(PersonPlus, 14, Theme.B("SXBrandInkBrush")).Tap(w => { w.HorizontalAlignment = HorizontalAlignment.Center; w.VerticalAlignment = VerticalAlignment.Center; })));
            girdle.Children.Add(Words(FriendsWords.ChipEmpty));
        }
        else
        {
            // The faces step by 14 but are 26 wide, so neighbours overlap by 12. For three faces
            // the width is 26 + 28 = 54, and the last face spans 28 to 54.
            var stack = new Canvas { Width = 26 + 14 * (faces.Count - 1), Height = 28 };
            for (var i = 0; i < faces.Count; i++)
            {
                // Faces are added first to last, so here, unlike on a stone, each later face is
                // drawn over the one before.
                var face = Face(faces[i], 26);
                // A top of 1 centres the 26-pixel face in the 28-pixel canvas.
                Canvas.SetLeft(face, 14 * i); Canvas.SetTop(face, 1);
                stack.Children.Add(face);
            }
            girdle.Children.Add(stack);
            // A null count leaves the stacked faces with no numeral beside them.
            if (count is { }) girdle.Children.Add(Words(count));
        }
        var lip = new Art.Lip(double.NaN, 36, 18, Theme.B("SXSurfaceBrush"), Theme.B("SXLineBrush"), 3,
            content: new Border { Padding = new Thickness(4, 0, 10, 0), Child = girdle });
        var plate = Art.Pressable(lip, action, description, p => lip.Press(p));
        plate.VerticalAlignment = VerticalAlignment.Center;
        // The tooltip repeats the description that Pressable is given.
        ToolTipService.SetToolTip(plate, description);
        return plate;
    }

    /// <summary>A small pill with a face, a word and an arrow pointing up or down the trail. The frame is what
    /// carries <paramref name="description"/>.</summary>
    public static Button EdgePill(TrailFriend f, string text, bool up, string description, Action action)
    {
        var girdle = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        girdle.Children.Add(Face(f, 26));
        // The MaxWidth of 220 keeps long wording from stretching the pill.
        girdle.Children.Add(Kit.Nunito(text, 12, FontWeights.Black, "SXText2Brush").Tap(w => { w.VerticalAlignment = VerticalAlignment.Center; w.MaxWidth = 220; }));
        girdle.Children.Add(Art.Glyph(up ? TrailIcon.ArrowUp : TrailIcon.ArrowDown, 12, 3, Theme.B("SXText3Brush"))
            .Tap(g => g.VerticalAlignment = VerticalAlignment.Center));
        var pill = new Art.Lip(double.NaN, 34, 17, Theme.B("SXSurfaceBrush"), Theme.B("SXLineBrush"), 3,
            content: new Border { Padding = new Thickness(4, 0, 10, 0), Child = girdle });
        // The press callback forwards to the lip so it can draw its pressed state.
        return Art.Pressable(pill, action, description, p => pill.Press(p));
    }

    /// <summary>The "shared new" sign, as a gold star on a pale gold disc. Not hit-testable, so the card behind is
    /// what is clicked.</summary>
    public static FrameworkElement SparkMark(double size)
    {
        var half = size / 2;
        var canvas = new Canvas { Width = size, Height = size, IsHitTestVisible = false };
        canvas.Children.Add(new Ellipse { Width = size, Height = size, Fill = 0xFFC53DU.P(0.28) });
        var star = new Microsoft.UI.Xaml.Shapes.Polygon
        {
            Fill = 0xFFC53DU.P(), Stroke = 0xE0A21AU.P(), StrokeThickness = 1.2,
        };
        // Eight points alternate between a long radius (0.95 of half) and a short one (0.32 of
        // half), every 45 degrees starting straight up, which makes a four-pointed star. With size
        // 20 the first tip is at (10, 0.5) and the first notch is 3.2 from the centre.
        for (var i = 0; i < 8; i++)
        {
            var angle = System.Math.PI / 4 * i - System.Math.PI / 2;
            var r = i % 2 == 0 ? half * 0.95 : half * 0.32;
            star.Points.Add(new Point(half + System.Math.Cos(angle) * r, half + System.Math.Sin(angle) * r));
        }
        canvas.Children.Add(star);
        return canvas;
    }

    /// <summary>The glow the spark flares behind, starting invisible: gold to nothing. Not hit-testable, to go
    /// behind the mark.</summary>
    public static Ellipse Glow(double size) => new()
    {
        Width = size, Height = size, IsHitTestVisible = false, Opacity = 0,
        Fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Color = 0xFFC53DU.C(0.55), Offset = 0 },
                new GradientStop { Color = 0xFFC53DU.C(0), Offset = 1 },
            },
        },
    };

    /// <summary>The line a story change carries forward: a gold star beside white words, on a dark sheet raised
    /// on a shadow.</summary>
    public static FrameworkElement Line(string text)
    {
        var girdle = new Grid { ColumnSpacing = 10 };
        girdle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        girdle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The star uses the same gold as SparkMark, so the banner matches the new-share sign.
        var star = Art.Glyph(TrailIcon.Star, 18, 2.4, 0xFFC53DU.P());
        star.VerticalAlignment = VerticalAlignment.Center;
        girdle.Children.Add(star);
        var label = Kit.Nunito(text, 15, FontWeights.Black, "SXTextBrush", true);
        // White is set explicitly because the sheet's background is a fixed dark colour whatever
        // the theme.
        label.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 1);
        girdle.Children.Add(label);
        var sheet = new Border
        {
            Child = girdle,
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(18),
            Background = 0x19171FU.P(),
            IsHitTestVisible = false,
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0f, 0f, 24),
        };
        // It rises into view on its own, and an assistive technology should read it as it does.
        AutomationProperties.SetName(sheet, text);
        // A polite live setting asks for its name to be read without interrupting current speech,
        // which is why the name is set first.
        AutomationProperties.SetLiveSetting(sheet, AutomationLiveSetting.Polite);
        return sheet;
    }

    /// <summary>Content on a button that draws its own frame, and what the screen reader and the tooltip say
    /// for it.</summary>
    private static Button Plain(FrameworkElement content, Action action, string name)
    {
        // The SXPlainButton style must exist in the application resources when any stone, ghost or
        // banner button is built.
        var b = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = content, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(b, name);
        ToolTipService.SetToolTip(b, name);
        // The action takes no arguments, so the sender and event data are dropped.
        b.Click += (_, _) => action();
        return b;
    }
}
