/*
 * Builds the WinUI elements the slip screens are assembled from. Every method is static and keeps
 * no state; theme-dependent colours are looked up by key through B, and the seed ink is fixed.
 * Entry builds a timeline row from Rail and two IconKey buttons, which wrap Pressable. It uses
 * Inside so a press on a key does not also pick the row. Gap draws a bare rail line in the same
 * 14px column as Entry, so gap labels and entries line up on one vertical line. Callers supply
 * every action; these methods only wire them to clicks, taps and menu items.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.App.Shop;

using Lang = CalneTo.Core.Languages.Lang;

namespace CalneTo.App.Slips;

/// <summary>
/// The parts the slip screens are drawn from: the cards, the timeline, the rows, the
/// calendar days, the keys and the empty states.
/// </summary>
internal static class SlipKit
{
    /// <summary>
    /// Passes the key straight to Theme.Get, so every themed brush in this class depends on that
    /// key existing in the theme.
    /// </summary>
    public static Brush B(string key) => Theme.Get(key);

    /// <summary>The seed's ink, the same in every mode.</summary>
    public static Brush SlipSeed => ShopKit.Fixed(0xC8_95_5E, 1);

    public static TextBlock SectionLabel(string text)
    {
        // Invariant upper-casing keeps the label from changing with the current culture. The
        // Level2 heading lets screen readers jump from section to section.
        var t = Kit.Text(text.ToUpperInvariant(), "SXOverline", "SXText3Brush");
        AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level2);
        return t;
    }

    public static Button Sx(string text, ShopKit.Look look, Action action,
        string? glyph = null, string? help = null, bool small = false)
    {
        // Adds right alignment on top of ShopKit.Sx, and a tooltip only when help is given.
        var b = ShopKit.Sx(text, look, action, small: small, glyph: glyph);
        b.HorizontalAlignment = HorizontalAlignment.Right;
        if (help is not null) ToolTipService.SetToolTip(b, help);
        return b;
    }

    /// <summary>A full-width card: lead, body, one action. The standing empty state.</summary>
    public static Border CenteredCard(string title, string line, string button, Action action)
    {
        var stack = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
        var badge = Kit.Badge("\uE9D2", "SXBrandTintBrush", "SXBrandInkBrush", 56);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(badge);
        stack.Children.Add(Centered(Kit.Text(title, "SXTitle", "SXTextBrush")));
        stack.Children.Add(Centered(Kit.Text(line, "SXBody", "SXText2Brush")));
        // fill: true together with Stretch makes the one action as wide as the card.
        var go = ShopKit.Sx(button, ShopKit.Look.Primary, action, fill: true);
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        stack.Children.Add(go);
        return Kit.Card(stack);
    }

    /// <summary>
    /// Returns the same TextBlock so it can be nested inside Add calls. TextAlignment centres
    /// wrapped lines, while HorizontalAlignment centres the block itself.
    /// </summary>
    private static TextBlock Centered(TextBlock t)
    {
        t.TextAlignment = TextAlignment.Center;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        return t;
    }

    /// <summary>
    /// One of the little square launchers: a glyph in a rounded square well, pressable,
    /// named and with a tooltip. Hover tints the well.
    /// </summary>
    public static Button IconKey(string glyph, string name, Action action,
        double side, bool enabled = true, double size = 16)
    {
        // Width and Height are both side, so the well is square. The glyph's brush is chosen once
        // from enabled, so setting IsEnabled later does not recolour it.
        var face = new Border
        {
            Width = side,
            Height = side,
            CornerRadius = new CornerRadius(10),
            Background = Theme.Clear,
            Child = ShopKit.Glyph(glyph, size, B(enabled ? "SXTextBrush" : "SXDisabledBrush"), true)
        };
        var key = Pressable(face, action, name);
        key.IsEnabled = enabled;
        ToolTipService.SetToolTip(key, name);
        // Hover swaps in a fixed grey tint and exit restores Theme.Clear, so the tint never sticks
        // after the pointer leaves.
        key.PointerEntered += (_, _) => face.Background = ShopKit.Fixed(0x808080, 0.12);
        key.PointerExited += (_, _) => face.Background = Theme.Clear;
        return key;
    }

    /// <summary>A plain button around any content, centred, named for readers.</summary>
    public static Button Pressable(UIElement content, Action action, string name)
    {
        // The automation name matters because the content is often only a glyph. Click calls
        // action with no arguments, so a null action throws at click time, not here.
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A day of the month picker: a 48px cell whose marks are drawn inside a fixed box -
    /// a soft disc when picked, the seed when the day holds a slip, a hollow ring for
    /// today - with the day's number on top.
    /// </summary>
    public static FrameworkElement DayFace(string number, bool slip,
        bool today, bool dimmed, bool picked)
    {
        // The bounding box is the cell itself (48 by 48): the marks are children of that
        // box, so each one centres in it.
        var _cell = 48;
        // The -4 top and bottom margins let the 48px box take only 40px of row height, so calendar
        // rows sit tighter while the marks keep their full size. Children with no row or column
        // set all centre in the box, and later children draw over earlier ones.
        var mark = new Grid { Height = 48, Width = _cell, Margin = new Thickness(0, -4, 0, -4),
            HorizontalAlignment = HorizontalAlignment.Center };
        if (picked)
            mark.Children.Add(new Ellipse { Width = 48, Height = 48,
                Fill = ShopKit.Fixed(0xA08CF3, 0.40) });
        // A day with a slip is the seed: the same hue, the same shape and the same white
        // ink on both themes. A day with none is plain text at rest - no number sits on a
        // drawn well. The today ring is the hollow mark.
        if (slip)
            mark.Children.Add(new Ellipse { Width = 34, Height = 34, Fill = SlipSeed });
        // Drawn after the seed: the 42px ring around the 34px seed leaves a 4px gap on each side,
        // and both sit inside the 48px picked disc.
        if (today)
            mark.Children.Add(new Ellipse { Width = 42, Height = 42, Stroke = B("SXBrandBrush"),
                StrokeThickness = 2 });
        // When the day has a slip, dimmed is ignored and the weight becomes Black. The key chosen
        // here is then overridden by fixed white just below.
        var text = Kit.Nunito(number, 15,
            slip ? FontWeights.Black : FontWeights.ExtraBold,
            slip ? "SXOnBrandBrush" : (dimmed ? "SXText3Brush" : "SXTextBrush"),
            wrap: false);
        if (slip) text.Foreground = ShopKit.Fixed(0xFFFFFF, 1); // white on the seed
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        mark.Children.Add(text);
        // The readable name is only the number, so slip, today and picked are not announced from
        // this cell.
        AutomationProperties.SetName(mark, number);
        return mark;
    }

    public static FrameworkElement LegendItem(FrameworkElement icon, string words)
    {
        var grid = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Centring the icon and the label on the same axis lines them up even when the icon is
        // taller than the caption.
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);
        // The word centres beside its glyph.
        var label = Kit.Text(words, "SXCaption", "SXText2Brush");
        label.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>One recorded thing: a rail column, date and time, trigger and notes.</summary>
    public static FrameworkElement Entry(string date, string time, string? trigger,
        string? notes, bool above, bool below, bool picked,
        Action onPick, Action onEdit, Action onDelete)
    {
        // The 14px first column matches Gap's, so the rail line runs straight through entries and
        // gap labels.
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The rail is the seed in both themes and lives in its own fixed column.
        grid.Children.Add(Rail(above, below, SlipSeed));
        var content = new StackPanel { Spacing = 6 };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel();
        left.Children.Add(Kit.Fredoka(date, 18, "SXTextBrush"));
        left.Children.Add(Kit.Text(time, "SXCaption", "SXText2Brush"));
        head.Children.Add(left);
        var keys = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        keys.Children.Add(IconKey("\uE70F", SlipWords.Edit, onEdit, 36, size: 15));
        keys.Children.Add(IconKey("\uE74D", SlipWords.Delete, onDelete, 36, size: 15));
        // The keys show on a picked well; on a resting one they wait for the pointer.
        keys.Opacity = picked ? 1 : 0;
        Grid.SetColumn(keys, 1);
        head.Children.Add(keys);
        content.Children.Add(head);
        if (trigger is not null)
        {
            content.Children.Add(Kit.Text(SlipWords.Trigger.ToUpperInvariant(), "SXOverline", "SXSunInkBrush"));
            content.Children.Add(Kit.Text(trigger, "SXBody", "SXTextBrush"));
        }
        if (notes is not null)
        {
            content.Children.Add(Kit.Text(SlipWords.Notes.ToUpperInvariant(), "SXOverline", "SXBrandInkBrush"));
            content.Children.Add(Kit.Text(notes, "SXBody", "SXTextBrush"));
        }
        var well = new Border
        {
            Padding = new Thickness(picked ? 13 : 14),
            CornerRadius = new CornerRadius(18),
            Background = B("SXSurfaceBrush"),
            BorderBrush = B(picked ? "SXBrandBrush" : "SXLineSoftBrush"),
            BorderThickness = new Thickness(picked ? 2 : 1),
            Margin = new Thickness(0, 6, 0, 6),
            Child = content
        };
        if (picked) well.Shadow = new ThemeShadow();
        // Hover shows the keys; leaving hides them again unless the well is picked.
        well.PointerEntered += (_, _) => keys.Opacity = 1;
        // Reads the picked value captured when the element was built, so a picked well never hides
        // its keys.
        well.PointerExited += (_, _) => keys.Opacity = picked ? 1 : 0;
        // Tap the well to select it; the right-click flyout mirrors the keys.
        well.Tapped += (_, e) =>
        {
            // Walks up from the tapped element. If it sits inside any Button, such as the edit or
            // delete key, the tap is ignored, so pressing a key does not also pick the entry.
            if (e.OriginalSource is DependencyObject source && Inside<Button>(source)) return;
            onPick();
        };
        // The flyout repeats the key actions, so they stay reachable with right-click while the
        // keys are hidden.
        var flyout = new MenuFlyout();
        var editItem = new MenuFlyoutItem { Text = SlipWords.Edit, Icon = new FontIcon { Glyph = "\uE70F" } };
        editItem.Click += (_, _) => onEdit();
        var deleteItem = new MenuFlyoutItem { Text = SlipWords.Delete, Icon = new FontIcon { Glyph = "\uE74D" } };
        deleteItem.Click += (_, _) => onDelete();
        flyout.Items.Add(editItem);
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(deleteItem);
        well.ContextFlyout = flyout;
        Grid.SetColumn(well, 1);
        grid.Children.Add(well);
        // Only null parts are dropped. A null trigger gives "date, time, notes", but an empty
        // string is kept and leaves an empty slot between commas.
        AutomationProperties.SetName(well, string.Join(", ",
            new[] { date, time, trigger, notes }.Where(x => x is not null)));
        // The selected state is announced through a localised item status, not through the name.
        if (picked) AutomationProperties.SetItemStatus(well, Lang.T("Selected"));
        return grid;
    }

    /// <summary>The vertical rule and its dot, in the given ink.</summary>
    public static Grid Rail(bool above, bool below, Brush dotInk, bool hollow = false)
    {
        // Rows are 22, 12 and star, so the dot's centre sits 28px from the top and the lower line
        // fills whatever height the well gives the row.
        var rail = new Grid();
        rail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
        rail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
        rail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The upper segment has no row set, so it fills only row 0 and stops where the dot begins.
        if (above)
            rail.Children.Add(new Border { Width = 2, Background = B("SXLineBrush") });
        // hollow draws a 2px ring in dotInk; otherwise the dot is a solid disc of the same 12px
        // size.
        var dot = hollow
            ? new Ellipse { Width = 12, Height = 12, Stroke = dotInk, StrokeThickness = 2 }
            : new Ellipse { Width = 12, Height = 12, Fill = dotInk };
        Grid.SetRow(dot, 1);
        rail.Children.Add(dot);
        if (below)
        {
            var line = new Border { Width = 2, Background = B("SXLineBrush") };
            Grid.SetRow(line, 2);
            rail.Children.Add(line);
        }
        // Raw view hides this decoration from screen readers, which read the well's name instead.
        AutomationProperties.SetAccessibilityView(rail, AccessibilityView.Raw);
        return rail;
    }

    private static bool Inside<T>(DependencyObject o) where T : DependencyObject
    {
        // Starts at o itself, so a Button passed in directly counts as inside. It stops when
        // GetParent returns null at the root.
        for (DependencyObject? node = o; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is T) return true;
        return false;
    }

    public static FrameworkElement Gap(string text)
    {
        // With no rows defined, the line spans the full height, at least 44px, so the rail
        // continues unbroken through the gap.
        var grid = new Grid { ColumnSpacing = 14, MinHeight = 44 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new Border { Width = 2, Background = B("SXLineBrush") });
        var label = Kit.Text(text.ToUpperInvariant(), "SXOverline", "SXLeafInkBrush");
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }
}
