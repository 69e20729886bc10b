/*
 * Builds the WinUI elements the Settings page is assembled from, as static factories that each
 * return a fresh, unparented element tree. Rows from Row are placed in a card by Group, or wrapped
 * by Pressable so the whole row acts as a button. Quiet, SecondaryDanger and Away supply trailing
 * parts for those rows. AppearancePicker lays out three Choice buttons, each drawing one or two
 * MiniWindow previews. GuideItem and GuideChip are the wide and narrow forms of the same category
 * jump, and brushes come either from theme keys through B or from fixed colours through Dynamic
 * and ShopKit.Fixed.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Languages;
using Windows.Foundation;

namespace CalneTo.App.You;

/// <summary>Shared parts of the Settings surface.</summary>
internal static class SettingsKit
{
    /// <summary>The symbol font, with its fallback.</summary>
    public const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";

    /// <summary>Inset from the card edge.</summary>
    public const double Inset = 14;

    /// <summary>Between a row's label and its detail.</summary>
    public const double RowGap = 12;

    /// <summary>A row's icon slot.</summary>
    public const double Slot = 40;

    /// <summary>A row's icon, centred in the slot.</summary>
    public const double GlyphSize = 20;

    /// <summary>The guide column's width.</summary>
    public const double GuideWidth = 184;

    /// <summary>Matching guide button height.</summary>
    public const double GuideHeight = 30;

    /// <summary>The guide's spacing.</summary>
    public const double GuideGap = 40;

    /// <summary>The window width below which Settings shows the guide as chips.</summary>
    public const double RailFrom = 820;

    /// <summary>A theme token, by key.</summary>
    public static Brush B(string key) => Theme.Get(key);

    /// <summary>Two fixed colours, chosen by the theme the head has been told to use.</summary>
    public static Brush Dynamic(uint light, uint dark) =>
        ShopKit.Fixed(Theme.Current == ElementTheme.Dark ? dark : light);

    /// <summary>A glyph from the Fluent Icons set.</summary>
    public static FontIcon Glyph(string glyph, double size, Brush ink, bool bold = false) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        FontFamily = new FontFamily(Icons),
        Foreground = ink
    };

    /// <summary>A small caps title over a group of rows.</summary>
    public static TextBlock Head(string text)
    {
        // The text is upper-cased with the invariant culture, so the caps form does not depend on
        // the user's locale.
        TextBlock head = Kit.Text(text.ToUpperInvariant(), "SXOverline", "SXText3Brush");
        head.Margin = new(4, 0, 4, 0);
        // Level 2 lets screen-reader users jump between groups by heading.
        AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level2);
        return head;
    }

    /// <summary>Rows set in a card, under an optional small caps title.</summary>
    public static StackPanel Group(string? title, params UIElement[] rows)
    {
        // Horizontal padding of Inset sets the row content in from the card edge; Pressable's
        // negative margin depends on this value to reach back to that edge.
        StackPanel list = new() { Padding = new(Inset, 2, Inset, 2) };
        foreach (UIElement row in rows) list.Children.Add(row);
        Border card = Kit.Card(list);
        // Zeroing the card's own padding leaves the list's padding as the only inset, so the edges
        // Pressable reaches for line up.
        card.Padding = new(0);
        StackPanel group = new() { Spacing = 8 };
        // A null title adds no heading at all, so the card becomes the group's first and only
        // child.
        if (title is not null) group.Children.Add(Head(title));
        group.Children.Add(card);
        return group;
    }

    /// <summary>A hairline parting rows inside a group.</summary>
    public static Border Divider() => new()
    {
        Height = 1,
        Background = B("SXLineSoftBrush")
    };

    /// <summary>The chevron at a row's end.</summary>
    public static FontIcon Chevron() => Glyph("\uE76C", RowGap, Dynamic(0x8E8A9C, 0xA6A2B3), true);

    /// <summary>A row value.</summary>
    public static TextBlock Value(string text) =>
        Kit.Nunito(text, Inset, FontWeights.ExtraBold, "SXText3Brush");

    /// <summary>A warm ink, one colour per theme.</summary>
    public static Brush WarriorInk => Dynamic(0xE0A21A, 0xFFDC7A);

    /// <summary>
    /// One settings row: an optional lead, a title, an optional line under it, and an optional trailing element.
    /// </summary>
    /// <remarks>
    /// The lead wins over the glyph, so a row can carry a picture of what it names instead of a symbol.
    /// </remarks>
    public static Grid Row(string title, string? line = null, string? glyph = null,
                           Brush? glyphInk = null, Brush? titleInk = null,
                           UIElement? trailing = null, FrameworkElement? lead = null)
    {
        // MinHeight 68 keeps one-line rows as tall as rows with a second line, so mixed rows in a
        // group stay even.
        Grid row = new()
        {
            ColumnSpacing = RowGap,
            Padding = new(0, RowGap, 0, RowGap),
            MinHeight = 68,
            Background = Theme.Clear
        };
        // Three columns: an Auto column for the lead, a Star column that gives the texts the
        // leftover width to wrap in, and an Auto column for the trailing element.
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // An explicit lead always wins; the glyph is used only when no lead is passed, and is
        // drawn centred in a Slot-sized square (40 by 40, icon size 20).
        FrameworkElement? shownLead = lead;
        if (shownLead is null && glyph is not null)
            shownLead = new Grid
            {
                Width = Slot, Height = Slot,
                Children = { Glyph(glyph, GlyphSize, glyphInk ?? B("SXTextBrush")) }
            };
        if (shownLead is not null)
        {
            // The lead is left in column 0 by default, and centring it keeps it level with the
            // texts whether the row has one line or two.
            shownLead.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(shownLead);
        }

        StackPanel texts = new()
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlock heading = Kit.Nunito(title, 16, FontWeights.Black, "SXTextBrush", wrap: true);
        // titleInk overrides the default text brush only when it is given, for example to colour a
        // title as a warning.
        if (titleInk is not null) heading.Foreground = titleInk;
        texts.Children.Add(heading);
        // The second line is added only when it is not null, so a one-line row has no empty text
        // block under the title.
        if (line is not null) texts.Children.Add(Kit.Nunito(line, 13, FontWeights.Bold, "SXText3Brush", wrap: true));
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        // The trailing element is added only if it is a FrameworkElement; any other UIElement that
        // is passed is not placed in the row.
        if (trailing is FrameworkElement trailingElement)
        {
            trailingElement.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailingElement, 2);
            row.Children.Add(trailingElement);
        }
        if (shownLead is null)
            Grid.SetColumnSpan(texts, 1);

        return row;
    }

    /// <summary>A settings row, wrapped to act as a button.</summary>
    /// <remarks>
    /// Built on the plain button style; the face takes a soft wash the width of the row while the pointer is over it.
    /// </remarks>
    public static Button Pressable(FrameworkElement row, Action action, string name, string? help = null)
    {
        // The Inset padding on the face puts the row's content back where it would sit unwrapped,
        // while the face itself spans the full width.
        Border face = new()
        {
            Child = row,
            Padding = new(Inset, 0, Inset, 0),
            CornerRadius = new(RowGap),
            Background = Theme.Clear
        };

        Button button = new()
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new(-Inset, 0, -Inset, 0)
        };
        // The name is given separately because the button's content is a whole row, and it is what
        // assistive technology announces.
        AutomationProperties.SetName(button, name);
        if (help is not null) ToolTipService.SetToolTip(button, help);

        button.Click += (_, _) => action();
        button.PointerEntered += (_, _) =>
        { if (button.IsEnabled) face.Background = Theme.Wash(button, "SXText", 0.04); };
        button.PointerExited += (_, _) => face.Background = Theme.Clear;
        return button;
    }

    /// <summary>A settings row's trailing action, slim so a row does not swell.</summary>
    public static Button Quiet(string text, Action action, string? help = null)
    {
        StackPanel panel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The label and chevron sit side by side, with the chevron showing that the action opens
        // something further.
        panel.Children.Add(Kit.Nunito(text, Inset, FontWeights.ExtraBold, "SXTextBrush"));
        panel.Children.Add(Chevron());

        // Height 34 is kept below a row's vertical room, so a row with this trailing button keeps
        // its normal height.
        Border face = new()
        {
            Background = B("SXSunkBrush"),
            CornerRadius = new(10),
            Padding = new(RowGap, 0, 10, 0),
            Height = 34,
            Child = panel
        };

        Button button = new()
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face
        };
        // The accessible name is the label text alone, since the chevron glyph has nothing to
        // read.
        AutomationProperties.SetName(button, text);
        if (help is not null) ToolTipService.SetToolTip(button, help);

        button.Click += (_, _) => action();
        button.PointerEntered += (_, _) => face.Background = Theme.Wash(button, "SXText", 0.10);
        // On leave the face returns to its resting SXSunkBrush rather than to clear, because the
        // button's normal look is a sunken fill.
        button.PointerExited += (_, _) => face.Background = B("SXSunkBrush");
        return button;
    }

    /// <summary>A small muted trailing glyph.</summary>
    public static FontIcon Away() => Glyph("\uE8A7", 15, B("SXText3Brush"));

    /// <summary>A secondary button with coral ink.</summary>
    public static Button SecondaryDanger(string text, Action action, bool small = true)
    {
        Button button = ShopKit.Sx(text, ShopKit.Look.Secondary, action, small);
        // Only when Sx's content is a Border holding a TextBlock is that text recoloured to coral;
        // any other shape is returned as Sx built it.
        if (button.Content is Border { Child: TextBlock ink }) ink.Foreground = B("SXCoralInkBrush");
        return button;
    }

    /// <summary>The theme as a single choice among three swatches.</summary>
    /// <remarks>
    /// Each swatch is a miniature window in the theme it names; the third is split, light on the left and dark on the right.
    /// The live theme carries the ring and the check.
    /// </remarks>
    /// <param name="names">The three theme names, in the swatches' order.</param>
    /// <param name="selected">The theme the app rides now.</param>
    /// <param name="pick">Moves the app to another theme.</param>
    public static FrameworkElement AppearancePicker(IReadOnlyList<string> names, int selected, Action<int> pick)
    {
        Grid choices = new() { ColumnSpacing = RowGap };
        // Exactly three swatches are built, so names needs at least three entries and any beyond
        // three are ignored; a selected value outside 0 to 2 leaves every swatch unmarked.
        for (int i = 0; i < 3; i++)
        {
            choices.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            // Passing i into Choice gives each button's click handler its own copy of the index,
            // rather than sharing the loop counter.
            FrameworkElement choice = Choice(i, names[i], i == selected, pick);
            Grid.SetColumn(choice, i);
            choices.Children.Add(choice);
        }
        // Naming the grid gives the three buttons a group label that screen readers can announce.
        AutomationProperties.SetName(choices, YouWords.AppearanceTitle);
        return choices;
    }

    /// <summary>One theme's choice: a swatch in its own tone, and its name under it, with the ring and check when it is the live theme.</summary>
    private static FrameworkElement Choice(int i, string name, bool on, Action<int> pick)
    {
        Grid swatch = new() { Height = 84, CornerRadius = new(10) };
        // Index 1 draws a dark window and indices 0 and 2 draw a light one; for index 2 this light
        // window is the left half.
        swatch.Children.Add(MiniWindow(i == 1));
        if (i == 2) // the night window over the day one, clipped to the right half
        {
            FrameworkElement half = MiniWindow(true);
            swatch.Children.Add(half);
            // The clip is recomputed on every resize so the dark half tracks the swatch's width;
            // at a width of 200 and a height of 84, the clip rectangle starts at x 100 and is 100
            // wide and 84 tall.
            swatch.SizeChanged += (_, e) =>
                half.Clip = new RectangleGeometry { Rect = new(e.NewSize.Width / 2, 0, e.NewSize.Width / 2, e.NewSize.Height) };
        }

        // Added last, the frame draws over both windows, and its colour is fixed per index rather
        // than per theme because each swatch shows its own theme.
        swatch.Children.Add(new Border
        {
            CornerRadius = new(10),
            BorderThickness = new(1),
            BorderBrush = ShopKit.Fixed(i == 0 ? 0xDBD8E6u : i == 1 ? 0x37363Cu : 0xA6A2B3u),
        });

        Grid mark = new() { Width = 18, Height = 18 };
        mark.Children.Add(new Ellipse
        {
            Stroke = on ? B("SXBrandBrush") : B("SXText3Brush"),
            StrokeThickness = 2,
        });
        // The selected mark lays a filled brand disc and a small check over the ring; unselected
        // marks show only a muted ring.
        if (on)
        {
            mark.Children.Add(new Ellipse { Fill = B("SXBrandBrush") });
            mark.Children.Add(Glyph("\uE73E", 9, B("SXOnBrandBrush"), true));
        }

        StackPanel under = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        under.Children.Add(mark);
        TextBlock label = Kit.Nunito(name, 14.5, FontWeights.Black, "SXTextBrush");
        label.VerticalAlignment = VerticalAlignment.Center;
        under.Children.Add(label);

        StackPanel content = new() { Spacing = 10 };
        content.Children.Add(swatch);
        content.Children.Add(under);

        // An inset card around the swatch and its mark; the picked one carries the brand edge and a brand wash around it.
        Border outer = new()
        {
            Background = B("SXSurfaceBrush"),
            BorderBrush = on ? B("SXBrandBrush") : B("SXLineBrush"),
            BorderThickness = new(2),
            CornerRadius = new(16),
            Padding = new(8, 8, 8, 10),
            Child = content
        };

        // The 3-pixel padding makes room for the brand halo, and the radius of 19 is the outer
        // card's 16 plus those 3, so the halo follows its curve.
        Border face = new()
        {
            Background = on ? B("SXBrandWashBrush") : Theme.Clear,
            CornerRadius = new(19),
            Padding = new(3),
            Child = outer
        };

        // The margin of -3 cancels the face's padding of 3, so selected and unselected choices
        // line up in the grid.
        Button button = new()
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face,
            Margin = new(-3),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(button, name);
        // The status is "Selected" only on the live theme and empty on the others.
        AutomationProperties.SetItemStatus(button, on ? Lang.T("Selected") : "");
        button.Click += (_, _) => pick(i);
        return button;
    }

    /// <summary>A miniature window: a sidebar with three bars, a hairline, and a content pane with a title bar and one row.</summary>
    private static FrameworkElement MiniWindow(bool dark)
    {
        // Every colour in the preview comes in a pair, and F picks one by the dark flag, so the
        // preview ignores the app's current theme.
        Brush F(uint light, uint night) => ShopKit.Fixed(dark ? night : light);

        Brush back = F(0xF3F2F7, 0x1C1C1F);          // window back, day / night
        Brush slab = F(0xFCFCFE, 0x262529);          // panel slab, day / night
        Brush frame = F(0xDBD8E6, 0x37363C);
        Brush soft = F(0xE8E6F0, 0x2E2D32);
        Brush ink = F(0x3E3B4A, 0xC0BDCB);
        Brush tint = F(0xE7E1FD, 0x302A4B);

        Grid window = new() { Background = back };
        // A 44-pixel sidebar, a 1-pixel column for the hairline, and a content pane that takes the
        // rest of the width.
        window.ColumnDefinitions.Add(new() { Width = new(44) });
        window.ColumnDefinitions.Add(new() { Width = new(1) });
        window.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // the sidebar: a tinted bar over two short ones
        StackPanel stack = new() { Spacing = 5, Padding = new(7, 9, 7, 9), Background = slab };
        stack.Children.Add(new Border { Height = 6, CornerRadius = new(3), Background = tint });
        stack.Children.Add(new Border { Height = 5, Width = 22, CornerRadius = new(2.5), Background = soft, HorizontalAlignment = HorizontalAlignment.Left });
        stack.Children.Add(new Border { Height = 5, Width = 26, CornerRadius = new(2.5), Background = soft, HorizontalAlignment = HorizontalAlignment.Left });
        window.Children.Add(stack);

        Border divider = new() { Background = soft };
        Grid.SetColumn(divider, 1);
        window.Children.Add(divider);

        // the content pane: a title bar over one framed row
        Grid content = new() { Padding = new(10), RowSpacing = 6 };
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        content.Children.Add(new Border { Height = 7, Width = 34, CornerRadius = new(3.5), Background = ink, HorizontalAlignment = HorizontalAlignment.Left });

        // The framed row fills the star row under the title bar and holds a brand dot beside a
        // soft bar.
        Grid underline = new() { ColumnSpacing = 6, Padding = new(7, 0, 7, 0), Background = slab, BorderBrush = frame, BorderThickness = new(1), CornerRadius = new(6) };
        underline.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        underline.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        underline.Children.Add(new Ellipse { Width = Inset, Height = Inset, Fill = B("SXBrandBrush"), VerticalAlignment = VerticalAlignment.Center });
        Border softBar = new() { Height = 5, CornerRadius = new(2.5), Background = soft, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(softBar, 1);
        underline.Children.Add(softBar);
        Grid.SetRow(underline, 1);
        content.Children.Add(underline);

        Grid.SetColumn(content, 2);
        window.Children.Add(content);
        // The window is purely decorative, so the raw view keeps its shapes out of the automation
        // tree a screen reader walks.
        AutomationProperties.SetAccessibilityView(window, AccessibilityView.Raw); // decorative
        return window;
    }

    /// <summary>A guide button: a label with a marker, opening a category.</summary>
    public static Button GuideItem(string title, bool on, Action pick)
    {
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Padding = new(10, 0, 10, 0),
            Height = GuideHeight
        };
        // The marker is always present and only turns transparent when the item is off, so the
        // label sits at the same spot in both states.
        row.Children.Add(new Border
        {
            Width = 3,
            Height = Inset,
            CornerRadius = new(1.5),
            Background = on ? B("SXBrandBrush") : Theme.Clear,
            VerticalAlignment = VerticalAlignment.Center
        });

        // The current category is shown both by weight and by brand ink, not by colour alone.
        TextBlock label = Kit.Nunito(title, 13.5, on ? FontWeights.Black : FontWeights.ExtraBold,
                                     on ? "SXBrandInkBrush" : "SXText3Brush");
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);

        Border face = new()
        {
            Child = row,
            CornerRadius = new(8),
            Background = Theme.Clear
        };

        Button button = new()
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(button, title);
        // The status reads "In view" only for the current category, so screen-reader users hear
        // which one is shown.
        AutomationProperties.SetItemStatus(button, on ? Lang.T("In view") : "");
        button.Click += (_, _) => pick();
        button.PointerEntered += (_, _) => face.Background = Theme.Wash(button, "SXText", 0.06);
        button.PointerExited += (_, _) => face.Background = Theme.Clear;
        return button;
    }

    /// <summary>A compact guide chip for narrow layouts: a soft tinted pill, same category jump as the rail.</summary>
    public static Button GuideChip(string title, bool on, Action pick)
    {
        TextBlock label = Kit.Nunito(title, 13.5, on ? FontWeights.Black : FontWeights.ExtraBold,
                                     on ? "SXBrandInkBrush" : "SXText2Brush");
        label.VerticalAlignment = VerticalAlignment.Center;

        // A corner radius of half the height (30 / 2 = 15) rounds the ends fully into a pill.
        Border face = new()
        {
            Child = label,
            Height = GuideHeight,
            Padding = new(RowGap, 0, RowGap, 0),
            CornerRadius = new(GuideHeight / 2),
            Background = on ? B("SXBrandTintBrush") : B("SXSunkBrush")
        };

        // The chip sets no hover handlers; its tinted or sunken fill already marks it as
        // pressable.
        Button button = new()
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face
        };
        // The title is used as the accessible name, the same as the rail's GuideItem, so both
        // layouts announce the same label.
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => pick();
        return button;
    }

    /// <summary>A short untitled card under a group.</summary>
    public static Border Note(string text) => new()
    {
        Background = B("SXSunkBrush"),
        CornerRadius = new(Inset),
        Padding = new(RowGap),
        Margin = new(0, 16, 0, 0),
        Child = Kit.Nunito(text, 12.5, FontWeights.ExtraBold, "SXText3Brush", wrap: true)
    };
}
