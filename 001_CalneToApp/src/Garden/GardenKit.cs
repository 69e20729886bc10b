/*
 * Builds the garden screens' visuals in code as WinUI elements, using fixed colour constants,
 * theme brush lookups and text helpers that take Kit's fonts but swap in a caller-chosen brush.
 * Light or dark colours are picked at the moment each helper runs, so elements built earlier keep
 * their colours when the theme later changes. Drawings are laid out in fixed coordinate spaces and
 * then either scaled to their box or placed as they are. Message stacks art, a title, a lead line
 * and an optional button. Switch reports choices through a callback and never updates itself.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
using CalneTo.Core.Garden;
using CalneTo.Core.Languages;
using Windows.UI.Text;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CalneTo.App.Garden;

/// <summary>
/// Shared garden drawing helpers: hills, ribbons, clouds, tiles, the message
/// page and the segmented control.
/// </summary>
internal static class GardenKit
{
    public const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";
    /// <summary>
    /// Six hex digits each with no alpha; opacity goes separately through the alpha argument of
    /// Pair or PlantArt.Paint.
    /// </summary>
    public const uint Brand400 = 0xb3a1ff, Brand500 = 0xa08cf3, Brand600 = 0x5957bc;
    public const uint Leaf300 = 0xc4f28c, Leaf500 = 0x7db82f, Leaf600 = 0x6a9e25, Leaf700 = 0x3f6b0e;
    public const uint Sun300 = 0xffdc7a, Sun500 = 0xffc53d, Ink900 = 0x19171f;
    public const uint OnBrand = 0x1b1433;
    public const uint HillFront = 0x8fe09a, HillBack = 0x3db94f;

    /// <summary>
    /// True only when the theme is exactly Dark, so every other theme value counts as light.
    /// </summary>
    public static bool Dark => Theme.Current == ElementTheme.Dark;

    public static Brush B(string key) => Theme.Get(key);

    /// <summary>
    /// The colour is chosen once, here, so the returned brush does not follow a later theme switch.
    /// </summary>
    public static SolidColorBrush Pair(uint light, uint dark, double alpha = 1) =>
        PlantArt.Paint(Dark ? dark : light, alpha);

    public static Brush RoleAt(string role, double opacity)
    {
        // "Brush" is appended to the role, so "SXText" reads "SXTextBrush". The cast throws if
        // that resource is not a solid colour brush.
        var color = ((SolidColorBrush)Theme.Get(role + "Brush")).Color;
        // A new brush gets the copied colour so that setting Opacity leaves the shared theme
        // resource unchanged.
        return new SolidColorBrush(color) { Opacity = opacity };
    }

    // ---- type ----

    public static TextBlock Nunito(string text, double size, Windows.UI.Text.FontWeight weight,
        Brush ink, bool wrap = false)
    {
        // Kit is given the default text brush, and it is then replaced so callers can pass any
        // ink.
        var block = Kit.Nunito(text, size, weight, "SXTextBrush", wrap);
        block.Foreground = ink;
        return block;
    }

    public static TextBlock Fredoka(string text, double size, Brush ink)
    {
        var block = Kit.Fredoka(text, size, "SXTextBrush");
        block.Foreground = ink;
        return block;
    }

    public static TextBlock Eyebrow(string text, Brush ink)
    {
        // Invariant upper-casing keeps the result independent of the user's culture. Wrapping plus
        // MaxLines 2 caps long eyebrows at two lines.
        var block = Nunito(text.ToUpperInvariant(), 12,
            Microsoft.UI.Text.FontWeights.Black, ink, true);
        // CharacterSpacing is measured in thousandths of an em, so 80 spreads letters by 0.08 em.
        block.CharacterSpacing = 80;
        block.MaxLines = 2;
        return block;
    }

    public static TextBlock Label(string text)
    {
        var block = Eyebrow(text, B("SXText3Brush"));
        block.Margin = new Thickness(2, 0, 0, 0);
        // A level-2 heading lets screen-reader users jump between sections.
        AutomationProperties.SetHeadingLevel(block, AutomationHeadingLevel.Level2);
        return block;
    }

    public static TextBlock Lead(string text, bool centred = false)
    {
        var block = Nunito(text, 15, Microsoft.UI.Text.FontWeights.Bold, B("SXText2Brush"), true);
        // 21.75 is 1.45 times the 15-pixel font size.
        block.LineHeight = 21.75;
        if (centred) block.TextAlignment = TextAlignment.Center;
        return block;
    }

    public static Border Surface(UIElement child, double radius, Thickness padding = default) => new()
    {
        Background = B("SXSurfaceBrush"),
        BorderBrush = B("SXLineSoftBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
        Padding = padding,
        Child = child
    };

    // ---- plants ----

    /// Two hills and a few sprouts, stretched to fill the box.
    public static FrameworkElement Hill(double height)
    {
        // Drawn in a 390 by 96 space anchored top-left, so the scale transform below grows it from
        // the same corner that layout places it at.
        var art = new Canvas { Width = 390, Height = 96, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        art.Children.Add(new Path
        {
            Data = Pieces.Geometry("M0 70C90 52 170 30 270 30C330 30 370 40 390 46L390 96L0 96Z"),
            Fill = PlantArt.Paint(HillFront)
        });
        // Children paint in order, so this half-transparent hill lies over the first one and tints
        // it where they overlap.
        art.Children.Add(new Path
        {
            Data = Pieces.Geometry("M0 84C110 70 210 52 300 54C340 55 372 62 390 66L390 96L0 96Z"),
            Fill = PlantArt.Paint(HillBack, 0.5)
        });
        // The sprouts are open curves drawn only as strokes, with round caps on each end.
        art.Children.Add(new Path
        {
            Data = Pieces.Geometry("M206 42Q210 32 214 42M218 40Q221 32 224 40M352 40Q356 30 360 40M60 66Q63 58 66 66"),
            Stroke = PlantArt.Paint(HillBack), StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        });
        var scale = new ScaleTransform();
        art.RenderTransform = scale;
        var box = new Grid { Height = height, VerticalAlignment = VerticalAlignment.Bottom,
            Opacity = Dark ? 0.4 : 1.0, IsHitTestVisible = false,
            Children = { art } };
        // The scales are set separately, so the art stretches without keeping its shape. A 780 by
        // 48 box gives ScaleX 2 and ScaleY 0.5. Until the first SizeChanged the art draws at its
        // natural size.
        box.SizeChanged += (_, e) =>
        {
            scale.ScaleX = e.NewSize.Width / 390;
            scale.ScaleY = e.NewSize.Height / 96;
        };
        box.Clip = null;
        // Raw view keeps this purely decorative art out of the screen-reader tree.
        AutomationProperties.SetAccessibilityView(box, AccessibilityView.Raw);
        return box;
    }

    public static FrameworkElement Ribbon(PotMark mark)
    {
        // Any mark other than Best or New, including an undefined value, gets the Now style.
        var (fill, ink, word) = mark switch
        {
            PotMark.Best => (Sun500, Ink900, GardenWords.Best),
            PotMark.New => (Leaf600, 0xffffffu, GardenWords.New),
            _ => (Brand500, OnBrand, GardenWords.Now)
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center };
        // Only Best carries a crown. Its left padding drops from 10 to 8 to balance the icon.
        if (mark == PotMark.Best) row.Children.Add(Crown(12, PlantArt.Paint(ink)));
        var text = Nunito(word, 12, Microsoft.UI.Text.FontWeights.Black, PlantArt.Paint(ink));
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        // A height of 22 with a radius of 11 gives fully round ends.
        return new Border
        {
            Height = 22, CornerRadius = new CornerRadius(11),
            Background = PlantArt.Paint(fill),
            Padding = new Thickness(mark == PotMark.Best ? 8 : 10, 0, 10, 0),
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
    }

    /// A three-point crown.
    public static FrameworkElement Crown(double size, Brush ink) => new Path
    {
        Data = Pieces.Geometry(Pieces.CrownShape),
        Fill = ink, Stretch = Stretch.Uniform,
        Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center
    };

    // ---- reward parts ----

    public static FrameworkElement Note(string text, bool leaf)
    {
        // The leaf flag switches both the tint and the ink together, so the text keeps contrast
        // with its background.
        var note = new Border
        {
            Background = B(leaf ? "SXLeafTintBrush" : "SXSunkBrush"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 6, 12, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = Nunito(text, 13, Microsoft.UI.Text.FontWeights.ExtraBold,
                B(leaf ? "SXLeafInkBrush" : "SXText2Brush"))
        };
        // The visible text doubles as the accessible name. The polite live setting lets assistive
        // tech announce a raised change without interrupting.
        AutomationProperties.SetName(note, text);
        AutomationProperties.SetLiveSetting(note, AutomationLiveSetting.Polite);
        return note;
    }

    public static Border Tile(string value, string label, double size = 26)
    {
        var stack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var number = Fredoka(value, size, B("SXTextBrush"));
        number.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(number);
        // A size below 26 selects the compact form: a caption of 12 and side padding of 8 instead
        // of 12.5 and 10. A size of 22 is compact; the default of 26 is not.
        var caption = Nunito(label, size < 26 ? 12 : 12.5,
            Microsoft.UI.Text.FontWeights.ExtraBold, B("SXText3Brush"), true);
        caption.TextAlignment = TextAlignment.Center;
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(caption);
        var tile = new Border
        {
            Background = B("SXSunkBrush"),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(size < 26 ? 8 : 10, 12, size < 26 ? 8 : 10, 12),
            Child = stack
        };
        // The value and label are read as one phrase, so "12" and "days" become "12 days".
        AutomationProperties.SetName(tile, value + " " + label);
        return tile;
    }

    /// <summary>
    /// Each tile gets an equal star column in the order given. Passing no tiles returns an empty
    /// grid.
    /// </summary>
    public static Grid Tiles(params Border[] tiles)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        for (int i = 0; i < tiles.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(tiles[i], i);
            grid.Children.Add(tiles[i]);
        }
        return grid;
    }

    /// Flat paper cloud.
    public static FrameworkElement Cloud()
    {
        // One brush is shared by the body and both puffs, so they merge into a single flat shape.
        var fill = Pair(0xdbd8e6, 0x33297a);
        const double w = 84, h = 36;
        var art = new Canvas { Width = w, Height = h,
            HorizontalAlignment = HorizontalAlignment.Center };
        void Puff(double cx, double cy, double r)
        {
            var e = new Ellipse { Width = 2 * r, Height = 2 * r, Fill = fill };
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r);
            art.Children.Add(e);
        }
        // With h at 36, the body is 23.04 tall and sits 12.96 down. Its radius of 11.52 is half
        // its height, which gives a pill shape.
        var body = new Rectangle { Width = w, Height = h * 0.64,
            RadiusX = h * 0.32, RadiusY = h * 0.32, Fill = fill };
        Canvas.SetTop(body, h * 0.36);
        art.Children.Add(body);
        // This puff is centred at 30.24, 16.2 with radius 15.12, so it rises to 1.08 from the top.
        // The second puff, centred at 52.08, 18 with radius 12.24, reaches 5.76.
        Puff(w * 0.36, h * 0.45, h * 0.42);
        Puff(w * 0.62, h * 0.50, h * 0.34);
        AutomationProperties.SetAccessibilityView(art, AccessibilityView.Raw);
        return art;
    }

    // ---- the message page ----

    public static FrameworkElement Message(string title, string line, double size, double spacing,
        FrameworkElement[] art, string? button = null, Action? action = null, bool retryGlyph = false)
    {
        var stack = new StackPanel { Spacing = spacing, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 560 };
        // Each passed element has its alignment changed in place before it is stacked above the
        // title.
        foreach (var glyph in art)
        {
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(glyph);
        }
        var head = Fredoka(title, size, B("SXTextBrush"));
        head.TextWrapping = TextWrapping.Wrap;
        head.TextAlignment = TextAlignment.Center;
        head.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level2);
        stack.Children.Add(head);
        stack.Children.Add(Lead(line, true));
        // The button appears only when both a caption and an action are given. If either is null,
        // nothing is shown and no error is raised.
        if (button is not null && action is not null)
        {
            // Icons lists two font families; the second is used for the glyph when the first is
            // not installed.
            object content = button;
            if (retryGlyph)
            {
                content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { new FontIcon { Glyph = "\uE72C", FontFamily = new FontFamily(Icons),
                        FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.Bold },
                        new TextBlock { Text = button } } };
            }
            var reload = new Button { Content = content,
                Style = (Style)Application.Current.Resources["SXSecondaryButton"],
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = B("SXBrandInkBrush"),
                Background = B("SXSurfaceBrush"),
                BorderBrush = B("SXLineBrush") };
            // With a panel as content, no name comes from the button text, so the caption is set
            // as the name explicitly.
            AutomationProperties.SetName(reload, button);
            reload.Click += (_, _) => action();
            stack.Children.Add(reload);
        }
        return new Grid { Padding = new Thickness(32, 0, 32, 0), Children = { stack } };
    }

    // ---- the segmented control ----

    public static FrameworkElement Switch(string[] labels, int selected, Action<int> pick, double width = 300)
    {
        // The 3-pixel padding insets the thumb and the buttons from the rounded track edge.
        var track = new Grid { Height = 40, Width = width, CornerRadius = new CornerRadius(14),
            Background = RoleAt("SXText", 0.08), Padding = new Thickness(3) };
        var cols = new Grid();
        foreach (var _ in labels) cols.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var thumb = new Border { CornerRadius = new CornerRadius(11),
            Background = Pair(0xfcfcfe, 0x302a4b) };
        // The thumb is added before the buttons, so it sits behind the selected one in the same
        // column. The selected index is not checked here.
        Grid.SetColumn(thumb, selected);
        cols.Children.Add(thumb);

        var buttons = new List<Button>();
        for (int i = 0; i < labels.Length; i++)
        {
            int at = i;
            bool on = i == selected;
            var go = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"],
                Content = new TextBlock { Text = labels[i], FontSize = 15,
                    FontWeight = Microsoft.UI.Text.FontWeights.ExtraBold,
                    FontFamily = (FontFamily)Application.Current.Resources["SXTextHeavyFont"],
                    Foreground = B(on ? "SXTextBrush" : "SXText3Brush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center },
                CornerRadius = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(go, labels[i]);
            // Only the current item carries the localized "Selected" status. The others get an
            // empty string.
            AutomationProperties.SetItemStatus(go, on ? Lang.T("Selected") : "");
            // Clicking the current item does nothing. Nothing here moves the thumb or recolours
            // labels, so a new choice shows only when the caller builds a fresh switch with it.
            go.Click += (_, _) => { if (!on) pick(at); };
            go.KeyDown += (_, e) =>
            {
                // The arrows step from this button's own index. Left at index 0 gives -1 and is
                // ignored. Right at index 1 of 3 picks 2.
                int next = e.Key == Windows.System.VirtualKey.Left ? at - 1
                    : e.Key == Windows.System.VirtualKey.Right ? at + 1 : at;
                if (next == at || next < 0 || next >= labels.Length) return;
                // Only real moves are marked handled, so Tab and other keys keep their normal
                // behaviour.
                e.Handled = true; pick(next);
            };
            Grid.SetColumn(go, i);
            cols.Children.Add(go);
            buttons.Add(go);
        }
        track.Children.Add(cols);
        return track;
    }
}
