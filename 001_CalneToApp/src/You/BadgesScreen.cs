/*
 * Shows the badge collection as a control built entirely in code, with no markup. The constructor
 * sets `_page` from a page it was given, or to Loading if none was given. It draws once and then
 * starts a background refresh, whose result goes back into `_page` and triggers a redraw. `Draw`
 * rebuilds everything inside `_layer` from `_page`. Tapping a grid cell calls `Open`, which builds
 * a detail sheet, and `Show` stacks that sheet in `_root` above the covered layer. `CloseSheet`
 * undoes this, and toasts are also added to `_root`, so they float over both the layer and the
 * sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Journey;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.App.Slips;
using CalneTo.Core.Journey;
using CalneTo.Core.Me;
using CalneTo.Core.Moments;
using static CalneTo.App.Shell.Kit;
using Border = Microsoft.UI.Xaml.Controls.Border;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using SettingsKit = CalneTo.App.You.SettingsKit;
using ProfileWords = CalneTo.App.You.ProfileWords;
using Button = Microsoft.UI.Xaml.Controls.Button;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;

namespace CalneTo.App.You;

/// <summary>
/// バッジの一覧と、1枚ずつ開く詳しいシート.
/// </summary>
public sealed class BadgesScreen : UserControl
{
    /// <summary>
    /// `ColumnWidth` caps the width of the content column. `Gap` serves as content spacing, card
    /// padding, grid row spacing and sheet padding.
    /// </summary>
    private const double ColumnWidth = 720;
    private const double Gap = 16;

    private readonly ProfileLink _link;
    /// <summary>
    /// Wraps the caller's day source. While `ProfileLink.Demo` is set it returns a fixed 23
    /// instead, and `Demo` is checked on every call rather than once.
    /// </summary>
    private readonly Func<int?> _day;
    private readonly Action _back;
    /// <summary>
    /// Maps a badge key to a share link. If this is null, or it returns null for a badge, the Share
    /// button is left out of that badge's sheet.
    /// </summary>
    private readonly Func<string, string>? _share;
    /// <summary>
    /// Non-null exactly while a sheet is in `_root`. Alt+Left checks it, and `Show`/`CloseSheet`
    /// keep it in step.
    /// </summary>
    private FrameworkElement? _sheet;
    /// <summary>
    /// The toast currently on screen. A newer toast replaces it, and an older toast's timer uses it
    /// to tell that it has been replaced.
    /// </summary>
    private Border? _toast;
    /// <summary>
    /// Ready, Loading or Unavailable. `Draw` chooses what to show only from which of these it
    /// holds.
    /// </summary>
    private Known<BadgesPage> _page;
    /// <summary>
    /// `_layer` is the first child, so the sheet and toast added later draw on top of it.
    /// </summary>
    private readonly Grid _root = new Grid();
    private readonly CoverableLayer _layer = new CoverableLayer();

    internal BadgesScreen(ProfileLink link, BadgesPage? known, Func<int?> day, Action back,
        Func<string, string>? share = null)
    {
        _link = link;
        _day = () => ProfileLink.Demo ? 23 : day();
        _back = back;
        _share = share;
        // A page given up front is shown at once as Ready, but the refresh still runs and may
        // replace it.
        _page = known is { } k ? (Known<BadgesPage>)new Known<BadgesPage>.Ready(k) : new Known<BadgesPage>.Loading();

        Background = SettingsKit.B("SXPageBrush");
        _root.Children.Add(_layer);
        Content = _root;

        // Alt+← で戻る. シートが前にあるあいだは戻りません.
        var backKey = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        // The key press is marked handled even while a sheet is open, so it is swallowed instead
        // of going back.
        backKey.Invoked += (_, e) => { e.Handled = true; if (_sheet is null) _back(); };
        KeyboardAccelerators.Add(backKey);
        // Hidden placement keeps the shortcut from appearing in tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        Draw();
        // The refresh is started and not awaited, so the constructor returns while Loading or the
        // given page is on screen.
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        var fresh = await _link.BadgesAsync(_day());
        // A null result keeps a page that is already Ready, so earlier data stays on screen. Only
        // a page that was never loaded becomes Unavailable.
        if (fresh is not null) _page = new Known<BadgesPage>.Ready(fresh);
        else if (_page is not Known<BadgesPage>.Ready) _page = new Known<BadgesPage>.Unavailable();
        // Redraws after the await, rebuilding the whole layer from the new `_page`.
        Draw();
    }

    // ============================================================ 描く

    private void Draw()
    {
        // Clears only `_layer`. An open sheet or toast lives in `_root` and survives the redraw.
        _layer.Children.Clear();
        var content = new StackPanel { Spacing = Gap, MaxWidth = ColumnWidth, HorizontalAlignment = HorizontalAlignment.Stretch };

        // The header's back action calls `_back` without checking for a sheet. While a sheet is
        // open, though, `_layer` is not hit-testable, so the pointer cannot reach it.
        var head = Kit.PushedHeader(Kit.Header(ProfileWords.Badges), _back);
        head.Margin = new Thickness(0, 0, 0, 0);
        content.Children.Add(head);

        switch (_page)
        {
            case Known<BadgesPage>.Ready { Value: var p }:
                content.Children.Add(Summary(p));
                // Only the streak grid gets `p.Next`, so only streak cells can word their line
                // relative to the next badge. Challenges pass null.
                if (p.Streaks.Count > 0) { content.Children.Add(Label(ProfileWords.StreakBadges)); content.Children.Add(BadgeGrid(p.Streaks, p.Next)); }
                if (p.Challenges.Count > 0) { content.Children.Add(Label(ProfileWords.Challenges)); content.Children.Add(BadgeGrid(p.Challenges, null)); }
                var note = Kit.Text(ProfileWords.Note, "SXBody", "SXText2Brush");
                note.TextAlignment = TextAlignment.Center;
                note.HorizontalAlignment = HorizontalAlignment.Center;
                content.Children.Add(note);
                break;
            case Known<BadgesPage>.Unavailable:
                {
                    var empty = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 40, 24, 0) };
                    // A null day falls back to 0 when choosing the ember stage.
                    empty.Children.Add(new EmberView(110, EmberMood.Hopeful, EmberStages.ForDay(_day() ?? 0)) { HorizontalAlignment = HorizontalAlignment.Center });
                    var title = Kit.Text(ProfileWords.FailedTitle, "SXTitle", "SXTextBrush");
                    title.TextAlignment = TextAlignment.Center;
                    title.HorizontalAlignment = HorizontalAlignment.Center;
                    empty.Children.Add(title);
                    var line = Kit.Text(ProfileWords.FailedLine, "SXBody", "SXText2Brush");
                    line.TextAlignment = TextAlignment.Center;
                    line.HorizontalAlignment = HorizontalAlignment.Center;
                    empty.Children.Add(line);
                    var retry = ShopKit.Sx(ProfileWords.TryAgain, ShopKit.Look.Primary, () =>
                    {
                        // Sets Loading and redraws before fetching, so the spinner replaces the
                        // error straight away.
                        _page = new Known<BadgesPage>.Loading(); Draw(); _ = RefreshAsync();
                    }, false, true, null, false);
                    retry.HorizontalAlignment = HorizontalAlignment.Center;
                    empty.Children.Add(retry);
                    content.Children.Add(empty);
                    break;
                }
            // Reached only for Loading, which shows a spinner.
            default:
                // 取得済みの値か否かだけで描き分けます.空のまま「できなかった」と言いません.
                content.Children.Add(new ProgressRing
                {
                    IsActive = true, Width = 32, Height = 32,
                    Margin = new Thickness(0, 60, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
                });
                break;
        }

        var stack = new Grid { Padding = FramePadding() };
        stack.Children.Add(content);
        _layer.Children.Add(new ScrollViewer
        {
            Content = stack,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
    }

    private static TextBlock Label(string text)
    {
        var t = SettingsKit.Head(text);
        // The negative bottom margin pulls the grid that follows closer to its label, offsetting
        // part of the stack's `Gap`.
        t.Margin = new Thickness(4, 4, 4, -4);
        return t;
    }

    private static Border Card(UIElement content)
    {
        var b = Kit.Card(content);
        b.Padding = new Thickness(Gap);
        return b;
    }

    /// <summary>章ごとの色の見本.</summary>
    private static Microsoft.UI.Xaml.Media.Brush Swatch(BadgeTier t) => ShopKit.Fixed(
        t switch { BadgeTier.Rare => 0x8FD3FFu, BadgeTier.Epic => 0xBBA2FAu, BadgeTier.Legendary => 0xFFD866u, _ => 0xF0AE74u }, 1.0);

    /// <summary>進み具合の棒.</summary>
    private static Grid Bar(double value, double height)
    {
        var track = new Grid { Height = height, CornerRadius = new CornerRadius(height / 2), Background = SettingsKit.B("SXSunkBrush") };
        var fill = new Border { CornerRadius = new CornerRadius(height / 2), Background = SettingsKit.B("SXSunBrush"), HorizontalAlignment = HorizontalAlignment.Left };
        var v = Math.Clamp(value, 0, 1);
        track.SizeChanged += (_, e) => fill.Width = Math.Max(e.NewSize.Width * v, v > 0 ? height : 0);
        track.Children.Add(fill);
        return track;
    }

    /// <summary>
    /// Builds the summary card: the earned count, a bar when a positive total is known, the next
    /// badge, and a key of tier colours.
    /// </summary>
    private static FrameworkElement Summary(BadgesPage page)
    {
        var stack = new StackPanel { Spacing = 12 };

        var headline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Uses N0 in the current culture, so 1234 shows as "1,234" under en-US.
        headline.Children.Add(Kit.Fredoka(page.Earned.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                                   52, "SXTextBrush"));
        // With a known total the caption reads as "of total"; without one it uses the earned
        // wording.
        var of = Kit.Text(page.Total is { } all ? ProfileWords.Of(all) : ProfileWords.Earned(page.Earned),
                          "SXSubtitle", "SXText2Brush");
        of.TextWrapping = TextWrapping.NoWrap;
        of.VerticalAlignment = VerticalAlignment.Bottom;
        of.Margin = new Thickness(0, 0, 0, 13);
        headline.Children.Add(of);
        // 数と言葉をひとまとまりに読ませる.
        AutomationProperties.SetName(headline, $"{page.Earned} {of.Text}");
        stack.Children.Add(headline);

        // The `total > 0` check keeps a zero total from being divided by. If earned exceeds total,
        // `Bar` clamps the fill to full.
        if (page.Total is { } total && total > 0)
            stack.Children.Add(Bar(page.Earned / (double)total, 12));

        if (page.Next is { } next)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(BadgeFace.Of(next, 40));
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
            text.Children.Add(Kit.Text(ProfileWords.Next(ProfileWords.Name(next)), "SXSubtitle", "SXTextBrush"));
            // A null `ToGo` means Locked, a positive one shows the count left, and zero or less
            // shows the on-the-way text.
            text.Children.Add(Kit.Text(next.ToGo is { } g ? g > 0 ? ProfileWords.ToGo(g) : ProfileWords.OnWay : ProfileWords.Locked, "SXBody", "SXText2Brush"));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            // 絵の横の二行を、ひとつの名前として読ませます.
            AutomationProperties.SetName(row, string.Join(", ", text.Children.OfType<TextBlock>().Select(w => w.Text)));
            stack.Children.Add(row);
        }

        // 章の色の見方.
        var key = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Walks every value of `BadgeTier` in declared order, so each tier appears in the key. One
        // without its own swatch gets the fallback colour.
        foreach (var t in Enum.GetValues<BadgeTier>())
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            item.Children.Add(new Ellipse
            {
                Width = 14, Height = 14, Fill = Swatch(t), VerticalAlignment = VerticalAlignment.Center,
            });
            var itemText = Text(ProfileWords.Tier(t), "SXCaption", "SXTextBrush");
            itemText.VerticalAlignment = VerticalAlignment.Center;
            item.Children.Add(itemText);
            key.Children.Add(item);
        }
        // The Raw view keeps the purely visual key out of the control and content views that
        // screen readers navigate.
        AutomationProperties.SetAccessibilityView(key, AccessibilityView.Raw);
        stack.Children.Add(key);

        return Card(stack);
    }

    /// <summary>
    /// Lays cells out in four equal columns, adding an auto-height row every fourth cell. Cell i
    /// goes to row i / 4, column i % 4, so i = 5 lands in row 1, column 1.
    /// </summary>
    private FrameworkElement BadgeGrid(IReadOnlyList<BadgeCell> cells, BadgeCell? next)
    {
        var grid = new Grid { RowSpacing = Gap, ColumnSpacing = 8 };
        for (var i = 0; i < 4; i++) grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        for (var i = 0; i < cells.Count; i++)
        {
            if (i % 4 == 0) grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var cell = cells[i];
            // `BadgesLogic` picks the cell's line using `next`, and `ProfileWords` turns that into
            // text.
            var line = ProfileWords.Line(BadgesLogic.Line(cell, next));

            var stack = new StackPanel
            {
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(2, 6, 2, 6),
            };
            var face = BadgeFace.Of(cell, 64, earned: cell.Earned, named: null);
            face.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(face);
            var name = Kit.Nunito(ProfileWords.Name(cell), 15, FontWeights.Black,
                                  cell.Earned ? "SXTextBrush" : "SXText2Brush", wrap: false);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.TextAlignment = TextAlignment.Center;
            stack.Children.Add(name);
            // 次の行が空でも同じ高さを取る.
            var lineText = Kit.Text(line.Length == 0 ? " " : line, "SXCaption", "SXText2Brush");
            lineText.TextWrapping = TextWrapping.NoWrap;
            lineText.TextTrimming = TextTrimming.CharacterEllipsis;
            lineText.HorizontalAlignment = HorizontalAlignment.Center;
            lineText.TextAlignment = TextAlignment.Center;
            stack.Children.Add(lineText);

            // The wash starts clear and is tinted only while the pointer is over the cell.
            var wash = new Border { CornerRadius = new CornerRadius(14), Background = Theme.Clear, Child = stack };
            // 押すとシートを開きます.
            var button = SlipKit.Pressable(wash, () => Open(cell),
                line.Length == 0 ? ProfileWords.Spoken(cell) : $"{ProfileWords.Spoken(cell)}, {line}");
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Top;
            button.PointerEntered += (_, _) => wash.Background = Theme.Wash(button, "SXText", 0.05);
            button.PointerExited += (_, _) => wash.Background = Theme.Clear;

            // Row and column come from the same four-wide split that added the rows.
            Grid.SetRow(button, i / 4);
            Grid.SetColumn(button, i % 4);
            grid.Children.Add(button);
        }

        return Card(grid);
    }

    // ============================================================ 開く

    private void Open(BadgeCell cell)
    {
        var sheet = new StackPanel { Spacing = 12, Padding = new Thickness(Gap), HorizontalAlignment = HorizontalAlignment.Stretch };

        var face = BadgeFace.Of(cell, 132, earned: cell.Earned, named: ProfileWords.Spoken(cell));
        face.HorizontalAlignment = HorizontalAlignment.Center;
        face.Margin = new Thickness(0, 12, 0, 0);
        sheet.Children.Add(face);

        // 章の名前.
        var tier = Kit.Nunito(ProfileWords.TierBadge(cell.Tier).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                              12, FontWeights.Black, "SXBrandInkBrush");
        tier.CharacterSpacing = 80;
        tier.HorizontalAlignment = HorizontalAlignment.Center;
        sheet.Children.Add(tier);

        // 題名はシートの見出しとして読ませます.
        var title = Kit.Fredoka(ProfileWords.SheetTitle(cell), 26, "SXTextBrush");
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.TextWrapping = TextWrapping.Wrap;
        title.TextAlignment = TextAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        sheet.Children.Add(title);

        var desc = Kit.Nunito(ProfileWords.SheetLine(cell), 17, FontWeights.Bold, "SXText2Brush", wrap: true);
        desc.LineHeight = 26;
        desc.TextAlignment = TextAlignment.Center;
        desc.HorizontalAlignment = HorizontalAlignment.Center;
        sheet.Children.Add(desc);

        // 進み具合と、授かった勝ちの中身.
        if (BadgesLogic.Progress(cell, _day()) is (var done, var goal, var togo))
        {
            var head = new Grid();
            head.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var numbers = Kit.Text(ProfileWords.DayOf(done, goal), "SXSubtitle", "SXTextBrush");
            head.Children.Add(numbers);
            var to = Kit.Text(togo > 0 ? ProfileWords.ToGo(togo) : ProfileWords.OnWay, "SXCaption", "SXText2Brush");
            to.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(to, 1);
            head.Children.Add(to);
            sheet.Children.Add(Card(Stack(8, head, Bar(done / (double)goal, 10))));
        }

        // The wins card is only for earned Win badges. It lists at most three wins plus a count of
        // the rest, so five wins give three rows and `AndMore(2)`.
        if (cell.Earned && cell.Kind is BadgeKind.Win && cell.Wins.Count > 0)
        {
            var wins = new StackPanel { Spacing = 6 };
            foreach (var w in cell.Wins.Take(3))
                wins.Children.Add(Row(8,
                    SettingsKit.Glyph("\uE734", 13, SettingsKit.B("SXSunInkBrush"), false),
                    Kit.Text(w, "SXBody", "SXTextBrush")));
            if (cell.Wins.Count > 3) wins.Children.Add(Kit.Text(ProfileWords.AndMore(cell.Wins.Count - 3), "SXCaption", "SXText2Brush"));
            sheet.Children.Add(Card(wins));
        }

        var doneButton = ShopKit.Sx(ProfileWords.Done, ShopKit.Look.Primary, CloseSheet, false, true, null, true);
        doneButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        doneButton.Margin = new Thickness(0, 8, 0, 0);
        sheet.Children.Add(doneButton);
        // `_share` is called with the badge key each time an earned badge opens, and a non-null
        // link adds the Share button.
        if (cell.Earned && _share?.Invoke(cell.Key) is { } link)
        {
            var send = ShopKit.Sx(ProfileWords.Share, ShopKit.Look.Secondary, () => Copy(link), false, true, "\uE72D", true);
            send.HorizontalAlignment = HorizontalAlignment.Stretch;
            sheet.Children.Add(send);
        }

        // `CloseSheet` is given to the sheet as its dismiss action, so closing from inside the
        // sheet also restores the layer.
        Show(new JourneySheet(sheet, CloseSheet, width: 420, background: SettingsKit.B("SXPageBrush"), name: ProfileWords.SheetTitle(cell)));
    }

    /// <summary>
    /// Puts the link on the system clipboard as plain text. The toast appears only if `SetContent`
    /// does not throw, and any failure is ignored.
    /// </summary>
    private void Copy(string link)
    {
        var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
        data.SetText(link);
        try { Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data); Toast(ProfileWords.BadgeCopied); }
        catch (Exception) { /* クリップボードが使えない環境では黙る */ }
    }

    /// <summary>
    /// An async void method started without awaiting. It removes any earlier toast first, then
    /// after three seconds removes its own only if it is still `_toast`. A second toast shown two
    /// seconds after the first makes the first's check fail, and the second stays until its own
    /// delay ends.
    /// </summary>
    private async void Toast(string text)
    {
        if (_toast is not null) _root.Children.Remove(_toast);
        var t = ShopKit.Toast(text);
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.VerticalAlignment = VerticalAlignment.Bottom;
        t.Margin = new Thickness(0, 0, 0, 28);
        // A polite live region lets screen readers announce the toast without interrupting.
        AutomationProperties.SetLiveSetting(t, AutomationLiveSetting.Polite); // 端末が読む
        _toast = t;
        _root.Children.Add(t);
        // 3秒で消します.
        await Task.Delay(TimeSpan.FromSeconds(3));
        if (_toast != t) return;
        _root.Children.Remove(t); _toast = null;
    }

    /// <summary>
    /// Closes any open sheet first, so at most one sheet is ever in `_root`.
    /// </summary>
    private void Show(FrameworkElement sheet)
    {
        CloseSheet();
        _sheet = sheet;
        // Tab はシートの中にとどめ、後ろの層は押せず覆われた姿にします.
        sheet.TabFocusNavigation = KeyboardNavigationMode.Cycle;
        // Turning off hit testing and marking the layer covered stops pointer input reaching the
        // screen behind the sheet.
        _layer.IsHitTestVisible = false;
        _layer.Covered = true;
        _root.Children.Add(sheet);
    }

    /// <summary>
    /// With no sheet open, this only resets the layer's hit testing and covered state.
    /// </summary>
    private void CloseSheet()
    {
        if (_sheet is not null) _root.Children.Remove(_sheet);
        _sheet = null;
        _layer.IsHitTestVisible = true;
        _layer.Covered = false;
    }
}
