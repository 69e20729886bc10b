/*
 * Builds the WinUI elements the app's pages share, resolving styles and fonts by key from the
 * running application's resource dictionary and brushes through Theme.Get at the moment each
 * element is made. The small factories (text, cards, pills, badges, fact rows, buttons) each
 * return a new element that the caller places into a page. A page is built from the inside out:
 * Header or PushedHeader makes the title grid, Page puts it first in a width-capped Column, Frame
 * pads that column, and Scroll wraps the frame in a vertical-only ScrollViewer. Switch and Field
 * change a control the caller already made and hand it back; Switch leaves its width trim to
 * Realign, which runs once the control has loaded and its template parts can be found.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.Languages;

namespace CalneTo.App.Shell;

/// <summary>
/// Holds no state of its own; every call builds new elements or changes only the control it is
/// given.
/// </summary>
public static class Kit
{
    /// <summary>
    /// PageMargin pads the frame's left, right and bottom, PageTop pads its top, and PageMaxWidth
    /// caps the content column.
    /// </summary>
    public const double PageMargin = 32, PageTop = 4, PageMaxWidth = 1120;
    /// <summary>
    /// FrameMaxWidth is 1120 + 2 × 32 = 1184, the column plus both side paddings; HeaderBelow is
    /// the fixed distance Page keeps under a header whatever spacing the caller asks for.
    /// </summary>
    public const double HeaderBelow = 16, Gap = 16, FrameMaxWidth = PageMaxWidth + 2 * PageMargin;
    /// <summary>
    /// SheetInset is the margin SheetCard keeps on all four sides.
    /// </summary>
    public const double SheetInset = 16, FieldHeight = 44;

    /// <summary>
    /// Evaluated on every access rather than cached, so each lookup reads Application.Current's
    /// dictionary as it stands at that call.
    /// </summary>
    static ResourceDictionary R => Application.Current.Resources;

    /// <summary>
    /// style is a key into the application resources, cast to Style; brush, when given, is a Theme
    /// key whose brush replaces the style's foreground.
    /// </summary>
    public static TextBlock Text(string text, string style, string? brush = null)
    {
        var block = new TextBlock
        {
            Text = text,
            Style = (Style)R[style],
            TextWrapping = TextWrapping.Wrap,
        };
        // A Foreground set directly on the block wins over the style's setter; with a null brush
        // the style's own colour is shown.
        if (brush is not null) block.Foreground = Theme.Get(brush);
        return block;
    }

    /// <summary>
    /// The invariant culture makes the uppercasing the same whatever the current culture is.
    /// </summary>
    public static TextBlock Overline(string text) => Text(text.ToUpperInvariant(), "SXOverline");

    /// <summary>
    /// A null background falls back to SXSurfaceBrush and a null edge to SXLineBrush; any other
    /// string is passed to Theme.Get as a key.
    /// </summary>
    public static Border Card(UIElement content, string? background = null, string? edge = null)
    {
        // Composes the tokenized base rather than restating its geometry; a caller overrides a card's
        // edge exactly as it overrides its fill.
        return new Border
        {
            Style = (Style)R["SXCardBorder"],
            Child = content,
            Background = background is null ? Theme.Get("SXSurfaceBrush") : Theme.Get(background),
            BorderBrush = edge is null ? Theme.Get("SXLineBrush") : Theme.Get(edge),
        };
    }

    /// <summary>
    /// Children are added in argument order, so the first argument is on top; with no arguments an
    /// empty panel with the spacing is returned.
    /// </summary>
    public static StackPanel Stack(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Same as Stack but laid out left to right, the first argument leftmost.
    /// </summary>
    public static StackPanel Row(double spacing, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// tint is the Theme key of the fill and ink the key of the caption text; left and centre
    /// alignment keep the pill as wide as its text instead of stretching across its parent.
    /// </summary>
    public static Border Pill(string text, string tint, string ink)
    {
        return new Border
        {
            Background = Theme.Get(tint),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 3, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = Text(text, "SXCaption", ink),
        };
    }

    /// <summary>
    /// The family string names two fonts, so a glyph missing from the first can be drawn from the
    /// second.
    /// </summary>
    public static FontIcon Icon(string glyph, double size, string brush)
    {
        return new FontIcon { Glyph = glyph, FontSize = size, Foreground = Theme.Get(brush),
            FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets") };
    }

    // The round badge of an achievement. The circle's diameter defaults to 44 points, and the glyph is
    // drawn at about 45% of it, so every size reads as the same mark grown or shrunk.
    public static Border Badge(string glyph, string tint, string ink, double size = 44)
    {
        // For the default size 44 the corner radius is 22 and the Viewbox is 19.8 points square;
        // the icon is built at 20 and the Viewbox scales it to fit, so the glyph's drawn size
        // follows size alone.
        return new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = Theme.Get(tint),
            Child = new Viewbox
            {
                Width = size * 0.45, Height = size * 0.45,
                Child = Icon(glyph, 20, ink),
            },
        };
    }

    /// <summary>
    /// Lays out one label-value row: the label fills the star column and the value sits at the
    /// right in the auto column; last drops the bottom rule, so a run of facts shows lines only
    /// between rows.
    /// </summary>
    public static Grid Fact(string label, UIElement value, bool last = false)
    {
        var grid = new Grid
        {
            Padding = new Thickness(0, 12, 0, 12),
            BorderBrush = Theme.Get("SXLineSoftBrush"),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = Text(label, "SXBody", "SXTextBrush");
        name.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(name);
        // Centres the value against the label, which is centred the same way above.
        if (value is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn((FrameworkElement)value, 1);
        grid.Children.Add(value);
        return grid;
    }

    /// <summary>The commit of a form, styled by SXPrimaryButton.</summary>
    public static Button Primary(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Style = (Style)R["SXPrimaryButton"] };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Built the same way as Primary and differs only in its style key.
    /// </summary>
    public static Button Secondary(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Style = (Style)R["SXSecondaryButton"] };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The font resource follows the weight: Black (900) and heavier pick SXTextBlackFont,
    /// ExtraBold (800) up to below Black picks SXTextHeavyFont, anything lighter SXTextFont; for
    /// example SemiBold (600) gets SXTextFont. With wrap false the text stays on one line and is
    /// cut with an ellipsis; with true it wraps and is never trimmed.
    /// </summary>
    public static TextBlock Nunito(string text, double size, Windows.UI.Text.FontWeight weight, string brush, bool wrap = false)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            FontFamily = (FontFamily)R[weight.Weight >= FontWeights.Black.Weight ? "SXTextBlackFont" : weight.Weight >= FontWeights.ExtraBold.Weight ? "SXTextHeavyFont" : "SXTextFont"],
            Foreground = Theme.Get(brush),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
    }

    /// <summary>
    /// Display text is always SemiBold in SXDisplayFont, on one line, cut with an ellipsis when too
    /// long.
    /// </summary>
    public static TextBlock Fredoka(string text, double size, string brush)
    {
        return new TextBlock
        {
            Text = text, FontSize = size, FontWeight = FontWeights.SemiBold,
            FontFamily = (FontFamily)R["SXDisplayFont"],
            Foreground = Theme.Get(brush),
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
        };
    }

    /// <summary>Page header: the title block on the left, an optional accessory beside it, and an optional trailing cell on the right.</summary>
    public static Grid Header(string title, string? line = null, UIElement? accessory = null, UIElement? trailing = null)
    {
        var identity = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var heading = Fredoka(title, 30, "SXTextBrush");
        // Marks the title as a level-one heading for assistive technology, so it can be reached by
        // heading navigation.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        identity.Children.Add(heading);
        // The optional subtitle is 13 points ExtraBold, which Nunito resolves to SXTextHeavyFont.
        if (line is not null) identity.Children.Add(Nunito(line, 13, FontWeights.ExtraBold, "SXText3Brush"));
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(identity);
        if (accessory is not null) left.Children.Add(accessory);

        // Ties the header's geometry to the page margin: a minimum height of 32 + 24 = 56 points
        // and 32 − 8 = 24 points between the two columns.
        var grid = new Grid { MinHeight = PageMargin + 24, ColumnSpacing = PageMargin - 8 };
        // The star column takes the slack ahead of the trailing cell, which sizes to its content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(left);
        // The trailing cell is placed only when it is a FrameworkElement; it is then centred
        // vertically and moved to the auto column.
        if (trailing is FrameworkElement trail) { trail.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(trail, 1); grid.Children.Add(trail); }
        return grid;
    }

    /// <summary>
    /// A page's own chrome: the header and what it holds sit in the padded frame, and a frame that
    /// outgrows the window scrolls as a whole, so the header scrolls with its content.
    /// </summary>
    public static ScrollViewer Page(string title, params UIElement[] content) =>
        Page(Header(title), 16, content);

    /// <summary>
    /// The page frame around a given header, such as a <see cref="PushedHeader(FrameworkElement, Action)">pushed header</see>,
    /// with the given spacing between its blocks.
    /// </summary>
    public static ScrollViewer Page(Grid header, double spacing, params UIElement[] content)
    {
        // The header's bottom margin tops the stack's spacing up to the fixed gap below the header.
        var body = Column(spacing);
        // With spacing 16 the margin is 0 and the gap is 16; with spacing 10 it is 6, and 10 + 6 =
        // 16. This overwrites any margin the caller gave the header.
        header.Margin = new Thickness(0, 0, 0, HeaderBelow - spacing);
        body.Children.Add(header);
        foreach (var block in content) body.Children.Add(block);
        // The column caps the width, Frame adds the padding around it, and Scroll makes the whole
        // frame, header included, scroll vertically.
        return Scroll(Frame(body));
    }

    /// <summary>
    /// The pushed sub-page's header: the given title block overlaid by a round plain back button that
    /// sits left of the title, outside the column's edge.
    /// </summary>
    public static Grid PushedHeader(FrameworkElement header, Action back)
        => PushedHeader(header, back, out _);

    /// <summary>The overload that also returns the back button.</summary>
    public static Grid PushedHeader(FrameworkElement header, Action back, out Button button)
    {
        // A square 28-point control with a 14-point corner is a perfect circle, and padding zero
        // centers the glyph.
        button = new Button
        {
            Style = (Style)R["SXPlainButton"],
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            Content = new FontIcon { Glyph = "\uE72B", FontSize = 13, Foreground = Theme.Get("SXText2Brush") },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(-30, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        AutomationProperties.SetName(button, Lang.T("Back"));
        // The tooltip only shows the shortcut text; no key handling is attached here.
        ToolTipService.SetToolTip(button, Lang.T("Back") + " (Alt+Left)");
        // A lambda cannot capture an out parameter, so the button is copied into a local before
        // the handlers are attached.
        var target = button;
        // Hover, composed from a light wash of the text colour.
        target.PointerEntered += (_, _) => target.Background = Theme.Wash(target, "SXText", 0.06);
        // Leaving puts back Theme.Clear, so the button has no fill at rest.
        target.PointerExited += (_, _) => target.Background = Theme.Clear;
        target.Click += (_, _) => back();
        // The button is the later child, so it draws over the header; its −30 margin and 28-point
        // width place it from −30 to −2, a 2-point gap left of the column's edge.
        return new Grid { Children = { header, target } };
    }

    /// <summary>Content column of the app's pages: the max content width, vertical stack.</summary>
    public static StackPanel Column(double spacing = 0) =>
        new() { Spacing = spacing, MaxWidth = PageMaxWidth };

    /// <summary>The padded frame of the chrome, holding <paramref name="column"/>.</summary>
    public static Grid Frame(UIElement column, double footRoom = 0) =>
        new() { Padding = FramePadding(footRoom), Children = { column } };

    /// <summary>The chrome frame's padding.</summary>
    public static Thickness FramePadding(double footRoom = 0) =>
        new(PageMargin, PageTop, PageMargin, PageMargin + footRoom);

    /// <summary>The window's scrolling viewport over a padded frame, vertical only.</summary>
    public static ScrollViewer Scroll(UIElement frame) => new()
    {
        Content = frame,
        HorizontalScrollMode = ScrollMode.Disabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };

    /// <summary>
    /// The card behind a sheet: a size ceiling, a 16-point margin, stretched across and centered vertically.
    /// </summary>
    public static Border SheetCard(double width, double maxHeight) => new()
    {
        MaxWidth = width,
        MaxHeight = maxHeight,
        Margin = new Thickness(SheetInset),
        Background = Theme.Get("SXSurfaceBrush"),
        BorderBrush = Theme.Get("SXLineBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(20),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>The platform toggle without its On/Off labels.</summary>
    // Clearing the two contents removes the inline labels and the minimum width they request; once
    // loaded, the switch gives up any unused band to the right of its visible track.
    public static ToggleSwitch Switch(ToggleSwitch toggle)
    {
        toggle.OnContent = "";
        toggle.OffContent = "";
        toggle.MinWidth = 0;
        // Realign needs template parts and actual sizes, which exist only after the switch has
        // loaded and been laid out.
        toggle.Loaded += (_, _) => Realign(toggle);
        return toggle;
    }

    /// <summary>A text box (solid fill, 12-point corners) whose text-control theme resources follow its own brushes.</summary>
    // Every box carries a solid fill, and the text control's state resources are pointed at the
    // box's own brushes so hover, focus and disabled states keep them.
    public static T Field<T>(T box, Brush? focusedFill = null) where T : Control
    {
        // Each default applies only when the box has no local value for that property, so anything
        // the caller set directly is kept; a value that comes only from a style is not local and
        // gets replaced.
        if (box.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
            box.Background = Theme.Get("SXSunkBrush");
        if (box.ReadLocalValue(Control.BorderBrushProperty) == DependencyProperty.UnsetValue)
            box.BorderBrush = Theme.Get("SXLineBrush");
        if (box.ReadLocalValue(Control.BorderThicknessProperty) == DependencyProperty.UnsetValue)
            box.BorderThickness = new Thickness(1);
        if (box.ReadLocalValue(Control.CornerRadiusProperty) == DependencyProperty.UnsetValue)
            box.CornerRadius = new CornerRadius(12);
        // Read after the defaults so the state keys below point at the very brushes the box shows.
        var fill = box.Background!;
        var edge = box.BorderBrush!;
        // The writes go into this box's own Resources, so its template's state lookups find them
        // and other text controls are left alone.
        var colors = box.Resources;
        colors["TextControlBackground"] = fill;
        colors["TextControlBackgroundPointerOver"] = fill;
        // The fill changes on focus only when focusedFill is given, while the border always turns
        // to SXBrandBrush on focus.
        colors["TextControlBackgroundFocused"] = focusedFill ?? fill;
        colors["TextControlBorderBrush"] = edge;
        colors["TextControlBorderBrushPointerOver"] = edge;
        colors["TextControlBorderBrushFocused"] = Theme.Get("SXBrandBrush");
        colors["TextControlBackgroundDisabled"] = fill;
        colors["TextControlBorderBrushDisabled"] = edge;
        // Both thickness keys take the box's own thickness, so the border keeps its width when the
        // box gains focus.
        colors["TextControlBorderThemeThickness"] = box.BorderThickness;
        colors["TextControlBorderThemeThicknessFocused"] = box.BorderThickness;
        // Text and placeholder colours are fixed to SXTextBrush and SXText3Brush through rest,
        // hover and focus.
        colors["TextControlForeground"] = Theme.Get("SXTextBrush");
        colors["TextControlForegroundPointerOver"] = Theme.Get("SXTextBrush");
        colors["TextControlForegroundFocused"] = Theme.Get("SXTextBrush");
        colors["TextControlPlaceholderForeground"] = Theme.Get("SXText3Brush");
        colors["TextControlPlaceholderForegroundPointerOver"] = Theme.Get("SXText3Brush");
        colors["TextControlPlaceholderForegroundFocused"] = Theme.Get("SXText3Brush");
        return box;
    }

    /// <summary>Sets a resource on a control's own dictionary, replacing any earlier value under the key; a COM failure with the known HResult is ignored.</summary>
    public static void State(FrameworkElement control, string key, object value)
    {
        var colors = control.Resources;
        try
        {
            // Any existing entry under the key is removed before the new value is written.
            if (colors.ContainsKey(key)) colors.Remove(key);
            colors[key] = value;
        }
        catch (System.Runtime.InteropServices.COMException exception) when (exception.HResult == E_ELEMENT_THEME)
        {
        }
    }

    /// <summary>The HResult the resource write above tolerates.</summary>
    const int E_ELEMENT_THEME = unchecked((int)0x800F0902);

    /// <summary>
    /// Keeps the switch's footprint where its visible track is: measures the band right of the track
    /// and, when it is wider than half a point, pulls the right margin in by that much. Every event,
    /// binding and keyboard path stays on the real ToggleSwitch.
    /// </summary>
    internal static void Realign(ToggleSwitch toggle)
    {
        // Looks for the template part named OuterBorder and returns without change when it is
        // absent or has not been measured yet.
        if (Child(toggle, "OuterBorder") is not FrameworkElement track || track.ActualWidth <= 0)
            return;
        // Maps the track's own rectangle into the toggle's coordinates, so bounds.X + bounds.Width
        // is the track's right edge measured from the toggle's left.
        var bounds = track.TransformToVisual(toggle)
            .TransformBounds(new Windows.Foundation.Rect(0, 0, track.ActualWidth, track.ActualHeight));
        // Example: a toggle 60 points wide whose track ends at 40 leaves 20 unused, so the right
        // margin becomes −20 and layout sees a 40-point footprint.
        var unused = toggle.ActualWidth - (bounds.X + bounds.Width);
        // Leftovers of half a point or less are ignored as rounding.
        if (unused <= 0.5)
            return;
        var m = toggle.Margin;
        // Left, top and bottom margins are kept; the right margin is replaced, not reduced by a
        // further amount.
        toggle.Margin = new Thickness(m.Left, m.Top, -unused, m.Bottom);
    }

    /// <summary>Finds a named element anywhere in the visual tree below <paramref name="at"/>, depth first.</summary>
    internal static DependencyObject? Child(DependencyObject at, string name)
    {
        // Each child is tested before its own descendants, so the first match in depth-first order
        // is returned; at itself is never tested, and null means nothing below it matched.
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(at); i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(at, i);
            if (child is FrameworkElement { Name: var found } && found == name) return child;
            // Recurses once per level of the visual tree, so its call depth follows the depth of
            // the tree.
            if (Child(child, name) is { } inner) return inner;
        }
        return null;
    }
}
