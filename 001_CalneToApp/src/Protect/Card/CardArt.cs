/*
 * Builds the card's visuals as WinUI elements. Card stacks a lip, a face, a white QR square, a
 * look-specific picture or note, and a column of text on a fixed-size Canvas. The card is exposed
 * to automation as a single named image. Qr turns a square module matrix into one path. PrintPage
 * calls Card twice, shrinks both copies and lays them out with cut lines between a lead note and a
 * foot note.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using CalneTo.Core.Protect;

namespace CalneTo.App.Protect.Card;

/// <summary>Draws the card in its two looks (a 326 × 211 element) and its printable sheet
/// (595 × 842) with two copies of the card.</summary>
internal static class CardArt
{
    /// <summary>One card face, and the 5 pt lip shown below it.</summary>
    public const double Width = 326, Height = 206, Lip = 5;

    /// <summary>An ARGB value from the artwork's <c>#RRGGBB</c> hex.</summary>
    public static Color Hex(uint rgb, byte alpha = 255) =>
        Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private static SolidColorBrush Paint(uint rgb, byte alpha = 255) => new(Hex(rgb, alpha));

    /// <summary>
    /// PlainEdge serves as both the plain look's face border and its lip colour.
    /// </summary>
    private static readonly Color Ground = Hex(0x6E55DB),
                                  GroundLip = Hex(0x5640C2),
                                  PlainEdge = Hex(0xDBD8E6),
                                  Ink = Hex(0x19171F);

    /// <summary>The QR as one vector path, one rectangle geometry per dark run of modules.</summary>
    public static FrameworkElement Qr(bool[,] modules, double side)
    {
        // Only the first dimension is read, so the matrix is treated as square, and unit is one
        // module's side length. For example, 29 modules drawn at 152 give a unit of about 5.24.
        var n = modules.GetLength(0);
        var unit = side / n;
        var areas = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (var y = 0; y < n; y++)
            for (var x = 0; x < n;)
            {
                // The loop has no increment clause, so x advances either here or inside the run
                // scan below, and each pass always moves forward.
                if (!modules[y, x])
                {
                    x++;
                    continue;
                }

                // Consecutive dark modules merge into one rectangle. A row reading dark, dark,
                // light, dark yields widths 2·unit and 1·unit, so there is one geometry per run
                // instead of one per module.
                var start = x;
                while (x < n && modules[y, x]) x++;
                areas.Children.Add(new RectangleGeometry
                {
                    Rect = new Windows.Foundation.Rect(start * unit, y * unit, (x - start) * unit, unit),
                });
            }
        var path = new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = areas,
            Fill = new SolidColorBrush(Colors.Black),
            Width = side,
            Height = side,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The Raw view keeps the path out of the automation tree, which leaves the card's own peer
        // as the only thing announced.
        AutomationProperties.SetAccessibilityView(path, AccessibilityView.Raw);
        return path;
    }

    /// <summary>One card → a 326 × 211 element: the 326 × 206 face over its 5 pt lip, with the
    /// mark, the tag and the date it was made.</summary>
    public static FrameworkElement Card(CardLook look, string tag, DateTimeOffset madeAt, bool[,]? modules)
    {
        var ember = look == CardLook.Ember;
        // The canvas is 5 pt taller than the face so the lip fits, giving 326 × 211. Its
        // automation name comes from the described tag.
        var card = new CardFace(CardWords.Described(tag))
        {
            Width = Width, Height = Height + Lip,
            RequestedTheme = ElementTheme.Light,
        };

        // The lip is a full face-sized border shifted down by Lip and added before the face.
        // Canvas draws later children on top, so only its bottom 5 pt shows.
        var lip = new Border { Width = Width, Height = Height, CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(ember ? GroundLip : PlainEdge) };
        Canvas.SetTop(lip, Lip);
        card.Children.Add(lip);
        // Ember paints the face in Ground with no border. The plain look uses white with a 2 pt
        // PlainEdge border.
        card.Children.Add(new Border
        {
            Width = Width, Height = Height, CornerRadius = new CornerRadius(18),
            Background = ember ? new SolidColorBrush(Ground) : new SolidColorBrush(Colors.White),
            BorderBrush = ember ? null : new SolidColorBrush(PlainEdge), BorderThickness = new Thickness(ember ? 0 : 2),
        });

        // The white square sits 14 pt in from the top-left corner. Centring a 152 pt code in it
        // leaves a 10 pt margin on every side, since (172 − 152) / 2 = 10.
        var mark = new Grid
        {
            Width = 172, Height = 172, Background = new SolidColorBrush(Colors.White), CornerRadius = new CornerRadius(12),
        };
        // With null modules the white square stays empty.
        if (modules is not null) mark.Children.Add(Qr(modules, 152));
        Canvas.SetLeft(mark, 14);
        Canvas.SetTop(mark, 14);
        card.Children.Add(mark);

        Brush ink;
        if (ember)
        {
            var jar = new Image
            {
                Width = 78, Height = 78,
                Source = new BitmapImage(new Uri("ms-appx:///Assets/Ember/EmberStage2.png")),
                Stretch = Stretch.Uniform,
            };
            // At x 234 the 78 pt image ends at 312, leaving 14 pt to the right edge, which matches
            // the mark's left inset.
            Canvas.SetLeft(jar, 234);
            Canvas.SetTop(jar, 10);
            card.Children.Add(jar);
            ink = new SolidColorBrush(Colors.White);
        }
        else
        {
            // The plain look puts a wrapped note in the same x = 202 column as the text stack
            // below, where Ember puts its image instead.
            var note = Words(CardWords.PlainNote, 11.5, FontWeights.Bold, Paint(0x3E3B4A));
            note.Width = 110; note.TextWrapping = TextWrapping.Wrap;
            Canvas.SetLeft(note, 202);
            Canvas.SetTop(note, 20);
            card.Children.Add(note);
            ink = new SolidColorBrush(Ink);
        }

        // At x 202 a width of 114 ends at 316, 10 pt short of the card's right edge.
        var lines = new StackPanel { Spacing = 6, Width = 114 };
        var overline = Words((ember ? CardWords.Overline : CardWords.PlainOverline).ToUpperInvariant(), 9.5, FontWeights.Black, ink);
        overline.CharacterSpacing = 116; overline.Opacity = 0.92;
        lines.Children.Add(overline);
        // The tag pill is translucent white at alpha 46 over Ember's purple, and light grey on the
        // plain look. The tag uses a monospaced font.
        lines.Children.Add(new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4, 8, 4),
            Background = ember ? new SolidColorBrush(Hex(0xFFFFFF, 46)) : Paint(0xF3F2F7),
            Child = new TextBlock
            {
                Text = tag, FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 18, FontWeight = FontWeights.SemiBold, CharacterSpacing = 55, Foreground = ink,
            },
        });
        var made = Words(CardWords.Made(madeAt), 11, FontWeights.ExtraBold, ink);
        made.Opacity = 0.92;
        lines.Children.Add(made);
        Canvas.SetLeft(lines, 202);
        Canvas.SetTop(lines, 128);
        card.Children.Add(lines);
        return card;
    }

    /// <summary>The card as one named image for automation, with no children of its own.</summary>
    private sealed class CardFace(string name) : Canvas
    {
        /// <summary>
        /// Supplying a custom peer replaces the Canvas default, so automation sees the card through
        /// Peer alone.
        /// </summary>
        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Peer(this, name);

        private sealed class Peer(FrameworkElement owner, string name)
            : Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer(owner)
        {
            protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() =>
                Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Image;

            protected override string GetNameCore() => name;

            protected override string GetClassNameCore() => "LockCard";

            /// <summary>
            /// Returning null children hides the inner text, image and mark, so a screen reader
            /// meets one Image named by the described tag.
            /// </summary>
            protected override IList<Microsoft.UI.Xaml.Automation.Peers.AutomationPeer>? GetChildrenCore() => null;
        }
    }

    /// <summary>The printable sheet: a lead note, the two cards scaled down, each inside a dashed
    /// cut line, and a foot note at the bottom.</summary>
    public static FrameworkElement PrintPage(CardLook look, string tag, DateTimeOffset madeAt, bool[,]? modules)
    {
        // A scale of 242.6 / 326 ≈ 0.744 turns each 326 × 211 card into about 242.6 × 157.
        const double scale = 242.6 / Width;
        var page = new Grid
        {
            Width = 595, Height = 842, Background = new SolidColorBrush(Colors.White),
            Padding = new Thickness(56, 60, 56, 60), RequestedTheme = ElementTheme.Light, RowSpacing = 28,
        };
        // Rows 0 to 2 size to content for the lead note and the two cards. The star row takes the
        // remaining height so the foot can sit at the bottom.
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var lead = Words(CardWords.PrintNote, 13, FontWeights.Bold, Paint(0x3E3B4A));
        page.Children.Add(lead);

        for (var i = 0; i < 2; i++)
        {
            var card = Card(look, tag, madeAt, modules);
            // RenderTransform does not change layout size, so the tile canvas is given the scaled
            // size explicitly to reserve the right space.
            card.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
            var tile = new Canvas { Width = Width * scale, Height = (Height + Lip) * scale };
            tile.Children.Add(card);
            var cell = new Grid { HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10) };
            // The −10 margin cancels the cell's 10 pt padding, so the dashed line runs along the
            // cell's outer edge with a 10 pt gap around the card.
            cell.Children.Add(new Rectangle
            {
                Stroke = Paint(0x8E8A9C), StrokeThickness = 1, StrokeDashArray = [5, 4],
                RadiusX = 4, RadiusY = 4, Margin = new Thickness(-10),
            });
            cell.Children.Add(tile);
            // The copies go in rows 1 and 2, below the lead note, which stays in row 0 by default.
            Grid.SetRow(cell, i + 1);
            page.Children.Add(cell);
        }

        var foot = Words(CardWords.PrintFoot, 12, FontWeights.ExtraBold, Paint(0x565266));
        // Bottom alignment inside the star row pins the foot note to the page's lower padding
        // edge.
        foot.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetRow(foot, 3);
        page.Children.Add(foot);
        return page;
    }

    /// <summary>
    /// The font resource is chosen by weight: 900 and up takes the black face, 800 and up the heavy
    /// face, and anything lighter the regular one. So Black, ExtraBold and Bold map to three
    /// different fonts.
    /// </summary>
    private static TextBlock Words(string text, double size, Windows.UI.Text.FontWeight weight, Brush ink) => new()
    {
        Text = text, FontSize = size, FontWeight = weight, FontFamily = (FontFamily)Application.Current.Resources[
            weight.Weight >= 900 ? "SXTextBlackFont" : weight.Weight >= 800 ? "SXTextHeavyFont" : "SXTextFont"],
        Foreground = ink, TextWrapping = TextWrapping.NoWrap,
    };
}
