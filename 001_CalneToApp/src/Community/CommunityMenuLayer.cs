/*
 * Shows one message's pop-up in a single layer stretched over the chat view: a transparent
 * full-size catcher sits under a canvas that holds the menu. Open stores the message, the anchor
 * element, a point in the anchor's coordinates, the mode, the action list and the user's own
 * reaction. Draw then builds the panel and Place positions it in this layer's coordinates. _line
 * doubles as the open flag, so every public entry point returns early once Close has cleared it.
 * Emoji and action clicks close the layer first and then hand the captured line back to the page.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.Community;

namespace CalneTo.App.Community;

/// <summary>
/// The per-message context menu and its reaction bar, drawn in one top layer above the chat view.
/// <see cref="Follow"/> pins the menu to its line when the surface scrolls, and the catcher
/// dismisses a click away.
/// </summary>
internal sealed class CommunityMenuLayer : Grid
{
    /// <summary>
    /// Full draws the reaction bar above the action list, Bar draws only the reaction bar, and
    /// Picker replaces the bar with the emoji grid and has no list.
    /// </summary>
    public enum Mode { Full, Bar, Picker }

    private readonly CommunityPage _page;
    private readonly Canvas _canvas = new();
    /// <summary>
    /// The catcher is added before the canvas, so it lies underneath the menu and fills the layer.
    /// Its transparent brush keeps it hit-testable, so taps outside the menu land on it.
    /// </summary>
    private readonly Border _catcher = new() { Background = Theme.Clear };

    private IReadOnlyList<CommunityAction> _actions = Array.Empty<CommunityAction>();
    private ChatLine? _line;
    private FrameworkElement? _anchor;
    private Windows.Foundation.Point _at;
    private Mode _mode;
    /// <summary>
    /// The emoji this user already reacted with; each bar and picker button compares against it to
    /// pick the tinted background and the "yours" automation name.
    /// </summary>
    private string _mine = "";
    private FrameworkElement? _menu;

    public bool IsOpen => _line != null;

    public CommunityMenuLayer(CommunityPage page)
    {
        _page = page;
        Visibility = Visibility.Collapsed;
        _catcher.Tapped += (_, _) => Close();
        // The right tap is marked handled before closing, so it does not bubble on to other
        // handlers.
        _catcher.RightTapped += (_, e) => { e.Handled = true; Close(); };
        Children.Add(_catcher);
        Children.Add(_canvas);
        // KeyDown reaches the layer only while focus is inside it, which is why Open moves focus
        // into the canvas.
        KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Escape) return;
            e.Handled = true;
            Close();
        };
    }

    public void Open(ChatLine line, FrameworkElement anchor, Windows.Foundation.Point at, Mode mode,
                     IReadOnlyList<CommunityAction> actions, string mine)
    {
        _line = line;
        _anchor = anchor;
        _at = at;
        _mode = mode;
        _actions = actions;
        _mine = mine;
        Visibility = Visibility.Visible;
        Draw();
        // The focus search is queued on the dispatcher rather than run at once, so the controls
        // Draw just added are in the tree when FindFirstFocusableElement looks for them.
        DispatcherQueue.TryEnqueue(() =>
            (FocusManager.FindFirstFocusableElement(_canvas) as Control)?.Focus(FocusState.Programmatic));
    }

    /// <summary>Swap this menu in place for the emoji picker on the same spot.</summary>
    public void ShowPicker()
    {
        // Keeps _anchor and _at unchanged, so the picker redraws at the same point the menu used.
        if (_line == null) return;
        _mode = Mode.Picker;
        Draw();
    }

    public void Close()
    {
        // Calling Close again is harmless, and _menu is left set but is never placed while _line
        // is null.
        if (_line == null) return;
        _line = null;
        _anchor = null;
        _canvas.Children.Clear();
        Visibility = Visibility.Collapsed;
    }

    /// <summary>Keep the menu at its line's bottom edge while the surface scrolls; close once the line is out of the view.</summary>
    public void Follow()
    {
        if (_line == null) return;
        // An anchor without a XamlRoot is no longer in a live tree, so there is nothing left to
        // follow.
        if (_anchor == null || _anchor.XamlRoot == null) { Close(); return; }
        Place();
    }

    private void Draw()
    {
        var line = _line;
        if (line == null) return;
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(_mode == Mode.Picker ? Picker(line) : Bar(line));
        if (_mode == Mode.Full) panel.Children.Add(List(line));
        _menu = panel;
        _canvas.Children.Clear();
        _canvas.Children.Add(panel);
        Place();
    }

    private void Place()
    {
        if (_menu == null || _anchor == null || _line == null) return;
        Windows.Foundation.Point p;
        // TransformToVisual throws ArgumentException when the anchor and this layer no longer
        // share a visual tree, and that case closes the menu.
        try { p = _anchor.TransformToVisual(this).TransformPoint(_at); }
        catch (ArgumentException) { Close(); return; }
        // Measuring with unbounded space gives the panel's natural size before the canvas has
        // arranged it.
        _menu.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _menu.DesiredSize;
        var width = Parent is FrameworkElement root ? root.ActualWidth : ActualWidth;
        var height = Parent is FrameworkElement parent ? parent.ActualHeight : ActualHeight;
        // Outgoing lines put the menu's right edge at the point, while other lines start it 16px
        // to the left. For example, an incoming point (300,400) with a 220x180 menu in a 400x500
        // layer gives x=284 and y=406.
        double x = _line.Outgoing ? p.X - size.Width : p.X - 16;
        double y = p.Y + 6;
        // When the menu would run past the bottom margin it flips above the point. In the example,
        // 406+180 > 492, so y = max(8, 400-180-6) = 214.
        if (y + size.Height > height - 8) y = Math.Max(8, p.Y - size.Height - 6);
        // The inner Math.Max keeps the upper bound at least 8, because Math.Clamp throws when min
        // exceeds max, as it would when the menu is wider than the layer. In the example, x=284 is
        // clamped to 400-220-8 = 172.
        x = Math.Clamp(x, 8, Math.Max(8, width - size.Width - 8));
        Canvas.SetLeft(_menu, x);
        Canvas.SetTop(_menu, y);
    }

    private static Border Shell(UIElement child, double radius, Thickness padding) => new()
    {
        Child = child,
        Background = ChatColor.Elevated,
        BorderBrush = ChatColor.MenuShadowEdge,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
        Padding = padding,
        // ThemeShadow casts off the element's Translation.
        Shadow = new ThemeShadow(),
        Translation = new System.Numerics.Vector3(0, 0, 24),
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    // The reaction bar: the quick set, then a button that opens the picker.
    private Border Bar(ChatLine line)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var emoji in CommunityRules.Quick)
        {
            var b = EmojiButton(emoji, emoji == _mine, 36);
            // Close runs before React and clears _line, but the lambda captured line, so the page
            // still gets the message.
            b.Click += (_, _) => { Close(); _page.React(emoji, line); };
            row.Children.Add(b);
        }
        // A round 36px button that swaps the bar for the picker in place without closing the
        // layer.
        var more = new Button { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Padding = new Thickness(0),
                                BorderThickness = new Thickness(0), Background = Theme.Get("SXLineSoftBrush"),
                                Margin = new Thickness(2, 0, 0, 0),
                                Content = new FontIcon { Glyph = "\uE710", FontSize = 14, Foreground = Theme.Get("SXTextBrush") } };
        AutomationProperties.SetName(more, Core.Languages.Lang.T("More reactions"));
        ToolTipService.SetToolTip(more, Core.Languages.Lang.T("More reactions"));
        more.Click += (_, _) => ShowPicker();
        row.Children.Add(more);
        var bar = Shell(row, 24, new Thickness(6));
        AutomationProperties.SetName(bar, Core.Languages.Lang.T("Reactions"));
        return bar;
    }

    // One round button per emoji, on the system emoji font.
    private static Button EmojiButton(string emoji, bool mine, double size)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = emoji, FontSize = size * 0.6, FontFamily = new FontFamily("Segoe UI Emoji"),
                                      HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = mine ? Theme.Get("SXBrandTintBrush") : Theme.Clear,
        };
        AutomationProperties.SetName(button, mine ? emoji + ", " + Core.Languages.Lang.T("yours") : emoji);
        return button;
    }

    // Every emoji, nine to a row, in a scrolling grid.
    private Border Picker(ChatLine line)
    {
        var grid = new Grid { RowSpacing = 2, ColumnSpacing = 2 };
        // Nine fixed 34px columns, with a row added each time i reaches a multiple of nine. For
        // example, 20 emoji create rows at i=0, 9 and 18, and the last row holds two buttons.
        for (var c = 0; c < 9; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        var all = CommunityRules.Picker(_page.Recent);
        for (var i = 0; i < all.Count; i++)
        {
            if (i % 9 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
            var emoji = all[i];
            var b = EmojiButton(emoji, emoji == _mine, 34);
            // Only picker choices pass record: true; the quick bar calls React without it.
            b.Click += (_, _) => { Close(); _page.React(emoji, line, record: true); };
            Grid.SetRow(b, i / 9); Grid.SetColumn(b, i % 9);
            grid.Children.Add(b);
        }
        // The fixed 250px height makes a long emoji list scroll inside the card instead of growing
        // past the view.
        var glass = Shell(new ScrollViewer { Content = grid, Height = 250, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 16, new Thickness(8));
        AutomationProperties.SetName(glass, Core.Languages.Lang.T("Every reaction"));
        return glass;
    }

    // The action rows after the reaction bar: a 15px icon, a 14px Nunito title, the whole
    // row clicks; coral where something is destroyed; dimmed where it cannot apply; a divider above
    // the first destructive row.
    private static string Glyph(CommunityAction action) => action switch
    {
        CommunityAction.Reply => "\uE97A",
        CommunityAction.React => "\uE76E",
        CommunityAction.Copy or CommunityAction.CopyText => "\uE8C8",
        CommunityAction.Share => "\uE72D",
        CommunityAction.Edit => "\uE70F",
        CommunityAction.Delete => "\uE74D",
        CommunityAction.Pin => "\uE7C1",
        CommunityAction.Translate => "\uE716",
        CommunityAction.OpenLink => "\uE77B",
        CommunityAction.Select => "\uE8F8",
        CommunityAction.Info => "\uE740",
        _ => "\uE74E",
    };

    // Ordinary rows ink in the text colour, destructive ones in coral.
    private Border List(ChatLine line)
    {
        var panel = new StackPanel { Width = 220 };
        // The divider is drawn once, just above the first destructive action in _actions order.
        // Destructive actions placed after ordinary ones get no second divider.
        var divided = false;
        foreach (var action in _actions)
        {
            var destructive = CommunityMenu.Destructive(action);
            if (destructive && !divided)
            {
                divided = true;
                panel.Children.Add(new Border { Height = 1, Background = Theme.Get("SXLineBrush"),
                                                Margin = new Thickness(10, 5, 10, 5) });
            }
            // Dimming only changes opacity; the row still gets the same Click handler as any
            // other.
            var dimmed = _page.Dimmed(action);
            var ink = destructive ? "SXCoralInkBrush" : "SXTextBrush";
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            content.Children.Add(new FontIcon { Glyph = Glyph(action), FontSize = 15, Width = 18,
                                                Foreground = Theme.Get(ink) });
            content.Children.Add(Kit.Nunito(CommunityMenu.Title(action, line), 14, FontWeights.Bold,
                                            ink));
            var row = new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(8),
                Background = Theme.Clear,
                BorderThickness = new Thickness(0),
                // Dimmed rather than hidden: the row keeps its place.
                Opacity = dimmed ? 0.45 : 1,
            };
            // Hover and pressed backgrounds are overridden per row with 6% and 10% washes of the
            // text colour, so rows on the clear background still show pointer feedback.
            row.Resources["ButtonBackgroundPointerOver"] = Theme.Wash(row, "SXTextBrush", 0.06);
            row.Resources["ButtonBackgroundPressed"] = Theme.Wash(row, "SXTextBrush", 0.10);
            AutomationProperties.SetName(row, CommunityMenu.Title(action, line));
            row.Click += (_, _) =>
            {
                // React stays open and redraws as the picker, keeping the same line and position.
                if (action == CommunityAction.React) { ShowPicker(); return; }
                // The layer closes before the page runs the action; line is captured, so Close
                // clearing _line does not affect the call.
                Close();
                _page.Run(action, line);
            };
            panel.Children.Add(row);
        }
        var stack = Shell(panel, 12, new Thickness(6));
        AutomationProperties.SetName(stack, Core.Languages.Lang.T("Message options"));
        return stack;
    }
}
