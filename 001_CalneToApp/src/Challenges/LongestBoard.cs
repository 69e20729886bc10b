/*
 * Builds a leaderboard panel that shows the top three rows on a podium, your rank, streak and the
 * user count as three stats, and the remaining rows in a ranked list. The constructor assembles
 * the elements once, and Update redraws them from TopStreaksStore whenever it is called: from the
 * constructor, on Loaded, and before and after Refresh. Each loading element sits in the same spot
 * as a pulsing placeholder, and Update switches between the two, fading in the real content only
 * on the change from loading to loaded. List rows are cached by key and the podium by its three
 * rows, so a redraw with the same data keeps the existing elements on screen. A failed or empty
 * board replaces the whole grid with one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Challenges;
using CalneTo.Core.Languages;

namespace CalneTo.App.Challenges;

/// <summary>The longest-streak leaderboard (global or circle): the podium of
/// the top three, then the rest ranked.</summary>
internal sealed class LongestBoard : StackPanel
{
    /// <summary>
    /// The number of placeholder rows shown in the ranked list while the board loads.
    /// </summary>
    const int SkeletonRows = 5;

    public LongestBoard(
        TopStreaksStore board,
        Func<int?> yourDays,
        Func<string> you,
        Func<Action<string, string>> open,
        Func<UIElement, FrameworkElement> header)
    {
        _board = board;
        _yourDays = yourDays;
        _you = you;
        _open = open;
        // The refresh button is built before the header callback runs, because the callback
        // receives the button so it can place it.
        _refreshKey = RefreshKey();
        Children.Add(header(_refreshKey));
        // The left pane takes one star share of the width, capped at 420 pixels, and the ranked
        // list takes 1.45 shares.
        _grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star),
            MaxWidth = 420,
        });
        _grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.45, GridUnitType.Star),
        });

        var pane = new StackPanel { Spacing = 18 };
        // Calling Podium with null rows and a null open callback gives a placeholder podium in the
        // same shape as the loaded one.
        _podiumSkeleton = SkeletonMotion.Pulse<FrameworkElement>(LongestPodium.Podium(null, null));
        _podiumHost.Children.Add(_podiumSkeleton);
        pane.Children.Add(ChallengesKit.Surface(_podiumHost, new Thickness(16, 20, 16, 0)));

        // Fixed columns, not Auto: long localized labels wrap to a second line
        // instead of pushing the stats out of line.
        var stats = new Grid { ColumnSpacing = 8 };
        for (var i = 0; i < 3; i++)
        {
            stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Puts the value text and a pulsing pill in the same grid cell, one on top of the other.
        // Update then shows the pill and hides the text (opacity 0) while loading, and does the
        // reverse once loaded, so neither the cell size nor the layout changes between the two.
        TextBlock Stat(int col, string label)
        {
            var cell = new StackPanel { Spacing = 4 };
            var value = Kit.Fredoka("–", 28, "SXText3Brush");
            value.MaxLines = 1;
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            var pill = new Border
            {
                Width = 46,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = ChallengesKit.B("SXSunkBrush"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The pill is stored by column index, so Update can toggle all three pills together.
            _statPills[col] = SkeletonMotion.Pulse(pill);
            var slot = new Grid { MinHeight = 38 };
            slot.Children.Add(value);
            slot.Children.Add(pill);
            cell.Children.Add(slot);
            cell.Children.Add(ChallengesKit.Words(label, 14, FontWeights.ExtraBold, "SXText2Brush"));
            Grid.SetColumn(cell, col);
            stats.Children.Add(cell);
            return value;
        }

        _rank = Stat(0, Lang.T("Rank"));
        _streak = Stat(1, Lang.T("Streak"));
        _warriors = Stat(2, Lang.T("Warriors"));
        var detail = new StackPanel { Spacing = 16 };
        detail.Children.Add(stats);
        detail.Children.Add(new Border
        {
            Height = 1,
            Background = ChallengesKit.B("SXLineSoftBrush"),
        });
        _context = ChallengesKit.Words("", 14, FontWeights.ExtraBold, "SXText2Brush", wrap: true);
        detail.Children.Add(_context);
        pane.Children.Add(ChallengesKit.Surface(detail, new Thickness(20, 22, 20, 18)));
        _grid.Children.Add(pane);
        var rankings = new StackPanel();
        var rankingHeader = ChallengesKit.ListHeader(Lang.T("Top streaks"));
        AutomationProperties.SetHeadingLevel(rankingHeader, AutomationHeadingLevel.Level2);
        rankings.Children.Add(rankingHeader);
        // Every row after the first gets a 2-pixel top gap, the same gap Update gives the loaded
        // rows.
        for (var i = 0; i < SkeletonRows; i++) _listSkeleton.Children.Add(SkeletonRow(i > 0));
        // One accessible announcement: the Pulsing rows below are decoration,
        // not a list a screen reader should count and name one by one.
        AutomationProperties.SetAccessibilityView(_listSkeleton, AccessibilityView.Raw);
        SkeletonMotion.Pulse(_listSkeleton);
        var listHost = new Grid();
        listHost.Children.Add(_listSkeleton);
        listHost.Children.Add(_list);
        rankings.Children.Add(listHost);
        _listSurface = ChallengesKit.Surface(rankings, new Thickness(12, 14, 12, 10));
        _listSurface.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(_listSurface, 1);
        _grid.Children.Add(_listSurface);
        Children.Add(_grid);
        Children.Add(_other);

        // The spinner only turns while the page is shown.
        Unloaded += (_, _) => Spin(false);
        // Update runs again on Loaded so the spinner can restart. Spin refuses to start before
        // IsLoaded, so a refresh still running when the page comes back needs this call.
        Loaded += (_, _) => Update();
        // This first Update sets the starting state without animation, because _skeletonShown is
        // still null at this point.
        Update();
    }

    readonly TopStreaksStore _board;
    readonly Func<int?> _yourDays;
    readonly Func<string> _you;
    readonly Func<Action<string, string>> _open;
    readonly Grid _grid = new()
    {
        ColumnSpacing = 18,
        Margin = new Thickness(0, 16, 0, 0),
    };
    readonly Grid _podiumHost = new();
    readonly FrameworkElement _podiumSkeleton;
    FrameworkElement? _podium;
    /// <summary>
    /// Stays null until the first Update, which makes the first call always build the podium, even
    /// when there are no rows.
    /// </summary>
    IReadOnlyList<LeaderRow>? _podiumRows;
    /// <summary>
    /// Indexed by stat column: 0 is rank, 1 is streak, 2 is the user count.
    /// </summary>
    readonly Border[] _statPills = new Border[3];
    readonly TextBlock _rank;
    readonly TextBlock _streak;
    readonly TextBlock _warriors;
    readonly TextBlock _context;
    readonly Border _listSurface;
    readonly StackPanel _list = new();
    readonly StackPanel _listSkeleton = new();
    // Rows are kept across updates. Rebuilding them replaces every avatar —
    // each a network fetch — with an initials placeholder on every update,
    // which reads as a flashing leaderboard even when nothing moved.
    readonly Dictionary<string, (LeaderRow Row, FrameworkElement Face)> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the failure or empty-board message. While it has content, the grid is collapsed.
    /// </summary>
    readonly ContentControl _other = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
    readonly Button _refreshKey;
    readonly RotateTransform _spin = new();
    Storyboard? _spinning;
    bool _refreshing;

    /// <summary>Null until the skeleton has been shown once, so the first
    /// transition in either direction can decide whether to animate.</summary>
    bool? _skeletonShown;
    /// <summary>
    /// The message state last shown ("failed", "empty" or null), so the message is built again only
    /// when the state changes.
    /// </summary>
    string? _otherShown;

    /// <summary>Requests a fresh board, keeping the spinner up for at least
    /// the minimum refresh time.</summary>
    public async void Refresh()
    {
        // Ignores a second request while one is running, so the fetch and the minimum spin never
        // overlap.
        if (_refreshing) return;
        _refreshing = true;
        // Calls Update before the fetch so that _refreshing turns the spinner and the placeholders
        // on at once.
        Update();
        var started = DateTimeOffset.UtcNow;
        // The minimum-spin clock runs on top of the fetch, never in its place:
        // a fetch past the minimum is shown immediately.
        await _board.LoadAsync();
        // For example, if the minimum were 0.6 s and the fetch took 0.2 s, the remaining wait
        // would be 0.4 s. A fetch of 0.6 s or longer gives a value of zero or less, and the delay
        // is skipped.
        var remaining = TopStreaksLogic.RefreshAtLeast - (DateTimeOffset.UtcNow - started);
        if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
        _refreshing = false;
        Update();
    }

    public void Update()
    {
        var board = _board.Leaders;
        // Counts as loading during a manual refresh, or when there is no board yet and no failure
        // has been recorded. A board from an earlier load stays on screen with the placeholders
        // over it only while refreshing.
        var loading = _refreshing || (board is null && !_board.Failed);
        Spin(_refreshing || _board.Loading);
        AutomationProperties.SetItemStatus(
            _refreshKey,
            _refreshing || _board.Loading ? Lang.T("Refreshing") : "");
        // Checked only when not loading. "failed" needs both a missing board and a recorded
        // failure, and "empty" needs a board with zero rows. Any other case gives null, which
        // means the grid is shown.
        var otherState = !loading && board is null && _board.Failed
            ? "failed" : !loading && board is { Count: 0 } ? "empty" : null;
        if (otherState != _otherShown)
        {
            _otherShown = otherState;
            _other.Content = otherState switch
            {
                "failed" => ChallengesKit.Problem(
                    Lang.T("Couldn’t load the board"),
                    Lang.T("Check your connection and try again."),
                    (Lang.T("Retry"), Refresh)),
                "empty" => Centred(ChallengesKit.Words(
                    Lang.T("Be the first to start your streak!"),
                    15,
                    FontWeights.ExtraBold,
                    "SXText2Brush")),
                _ => null,
            };
            if (_other.Content is FrameworkElement message)
            {
                message.Margin = new Thickness(0, 22, 0, 0);
                SkeletonMotion.FadeIn(message);
            }
        }
        _grid.Visibility = otherState is null ? Visibility.Visible : Visibility.Collapsed;
        // With a message showing, the stats, podium and list are left as they were, and the next
        // Update that returns to the grid redraws them.
        if (otherState is not null) return;

        var your = _yourDays();
        // When no board has loaded yet, rows stay empty and place stays null, so every stat shows
        // a dash and only the placeholders show.
        var rows = board is null
            ? Array.Empty<LeaderRow>()
            : TopStreaksLogic.Rows(board, your, _you());
        var place = board is null ? null : TopStreaksLogic.YourPlace(your, board);

        SetStat(_rank, place is { } r ? $"#{r}" : null, "SXTextBrush");
        SetStat(
            _streak,
            your is { } d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
            "SXBrandInkBrush");
        SetStat(_warriors, _board.TotalUsers is { } warriors ? ChallengeFormat.Number(warriors) : null,
            "SXLeafInkBrush");

        // Skeleton and loaded state are mutually exclusive: no dashes alongside
        // pulsing bars.
        foreach (Border pill in _statPills) pill.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        foreach (var stat in new[] { _rank, _streak, _warriors })
            stat.Opacity = loading ? 0 : 1;

        _context.Text = TopStreaksLogic.Context(loading, your, place);

        // The top three stand on the podium; the list below carries the rest.
        var podiumRows = rows.Take(3).ToList();
        // The top three are compared with the last ones using element-wise Equals. The podium is
        // rebuilt only when one of them changes, which spares its faces from being recreated on
        // every redraw.
        if (_podiumRows is null || !_podiumRows.SequenceEqual(podiumRows))
        {
            if (_podium is not null) _podiumHost.Children.Remove(_podium);
            // When _open() returns null, the podium gets no open callback. That check happens when
            // the podium is built, while Open checks again on every click.
            _podium = podiumRows.Count > 0
                ? LongestPodium.Podium(podiumRows, _open() is null ? null : Open)
                : null;
            _podiumRows = podiumRows;
            if (_podium is not null)
            {
                _podium.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
                _podiumHost.Children.Add(_podium);
                // Only once the skeleton has gone: leaving the skeleton fades
                // the podium in below.
                if (!loading && _skeletonShown == false) SkeletonMotion.FadeIn(_podium);
            }
        }

        var rest = rows.Skip(3).ToList();
        var items = new List<FrameworkElement>(rest.Count);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < rest.Count; i++)
        {
            var row = rest[i];
            keep.Add(row.Key);
            // A row whose key is already cached but whose contents changed gets a new element. An
            // unchanged row keeps its existing one.
            if (!_rows.TryGetValue(row.Key, out var cached) || cached.Row != row)
                _rows[row.Key] = (row, Row(row));
            cached = _rows[row.Key];
            // The first row has no top gap, and every later row gets 2 pixels, matching the
            // placeholder rows. The margin is set again each time because a cached row can move to
            // a different position.
            cached.Face.Margin = new Thickness(0, i > 0 ? 2 : 0, 0, 0);
            items.Add(cached.Face);
        }

        // Rows that left the board are dropped; an unchanged roster keeps
        // every face (and the avatar fetch behind it) on screen.
        foreach (var withdrawn in _rows.Keys.Where(key => !keep.Contains(key)).ToList())
            _rows.Remove(withdrawn);
        // The list's children are compared by reference. The list is cleared and filled again only
        // when the elements or their order differ, so an unchanged list is left alone.
        if (!_list.Children.SequenceEqual(items))
        {
            _list.Children.Clear();
            foreach (FrameworkElement item in items) _list.Children.Add(item);
        }
        // Once loaded with three rows or fewer, everything fits on the podium, and the empty list
        // surface is hidden.
        _listSurface.Visibility = loading || rest.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (loading != _skeletonShown)
        {
            // False only on the first call. That sets the starting visibility without fading
            // anything in.
            var crossed = _skeletonShown is not null;
            _skeletonShown = loading;
            _podiumSkeleton.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            _listSkeleton.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            if (_podium is not null)
                _podium.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
            _list.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
            // Only the seam the data actually arrived through. Other callers
            // rebuild a surface that is already on screen, and fading it
            // would pulse the whole list on every update.
            if (crossed && !loading)
            {
                if (_podium is not null) SkeletonMotion.FadeIn(_podium);
                SkeletonMotion.FadeIn(_list);
                foreach (var stat in new[] { _rank, _streak, _warriors })
                    SkeletonMotion.FadeIn(stat);
            }
        }
    }

    /// <summary>One stat, loading or loaded — same element either way, so
    /// loading into a number fades rather than jumps.</summary>
    static void SetStat(TextBlock value, string? text, string ink)
    {
        // Re-setting the same text would restart the entrance fade on every
        // update even though nothing about the stat changed.
        var shown = text ?? "–";
        // Sets the text only when it differs, because re-setting the same text would restart the
        // entrance fade on every redraw.
        if (value.Text != shown) value.Text = shown;
        // A missing value shows a dash in the faint text brush, whatever colour the loaded stat
        // would use.
        value.Foreground = ChallengesKit.B(text is null ? "SXText3Brush" : ink);
    }

    static FrameworkElement Centred(TextBlock text)
    {
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.TextAlignment = TextAlignment.Center;
        return text;
    }

    /// <summary>Opens a rival's profile — from the podium and the list.</summary>
    void Open(LeaderRow row)
    {
        // _open() is read at click time, so a callback that goes away after the rows were built
        // turns the click into a no-op instead of a failure.
        if (row.Opens) _open()?.Invoke(row.UserId, row.Name);
    }

    FrameworkElement Row(LeaderRow r)
    {
        var grid = new Grid
        {
            ColumnSpacing = 14,
            Padding = new Thickness(10, 10, 12, 10),
            MinHeight = 60,
        };
        // The column widths, padding and MinHeight match SkeletonRow, so the placeholders and the
        // loaded rows line up.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var rank = Kit.Fredoka(ChallengeFormat.Number(r.Place), 16, "SXText3Brush");
        rank.VerticalAlignment = VerticalAlignment.Center;
        rank.HorizontalAlignment = HorizontalAlignment.Center;
        grid.Children.Add(rank);

        var face = ChallengesKit.PersonFace(
            new Face(r.Photo, false), r.Name, r.UserId.Length > 0 ? r.UserId : r.Key);
        face.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(face, 1);
        grid.Children.Add(face);

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        var name = ChallengesKit.Words(r.Name, 15, FontWeights.Black);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        line.Children.Add(name);
        if (r.You) line.Children.Add(YouPill());
        text.Children.Add(line);
        if (r.Delta is { } delta)
            text.Children.Add(ChallengesKit.Words(delta, 13, FontWeights.ExtraBold, "SXText3Brush"));
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        var days = Kit.Fredoka(TopStreaksLogic.Days(r.Days), 16, "SXLeafInkBrush");
        days.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(days, 3);
        grid.Children.Add(days);

        // Your seat keeps its tint; only the hover and press wash differ.
        Brush rest = r.You ? ChallengesKit.B("SXBrandTintBrush") : Theme.Clear;
        var card = new Border
        {
            CornerRadius = new CornerRadius(14),
            Background = rest,
            Child = grid,
        };
        // A row that can't open is shown as a plain Border with an accessible name. Its label is
        // built with Opens set to false, so it doesn't describe the row as something that opens.
        if (!r.Opens || _open() is null)
        {
            AutomationProperties.SetName(card, TopStreaksLogic.Label(r with { Opens = false }));
            return card;
        }
        var button = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Content = card, CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(button, TopStreaksLogic.Label(r));
        ToolTipService.SetToolTip(button, r.You ? Lang.T("View your profile") : Lang.T("View profile"));
        // The button's rest background is the one picked above, so your own row goes back to its
        // tint after hover or press instead of going clear.
        Wash(button, card, rest);
        button.Click += (_, _) => Open(r);
        return button;
    }

    /// <summary>Washes a button: a soft sunk wash while the pointer rests on
    /// the face, a stronger one while it presses.</summary>
    internal static void Wash(Button button, Border face, Brush rest)
    {
        // Tracks whether the pointer is over the button, so that releasing the press or losing
        // capture restores the hover wash instead of the rest background.
        var over = false;
        void Set(bool pressed) =>
            face.Background = pressed ? ChallengesKit.B("SXLineSoftBrush")
                : over ? ChallengesKit.B("SXSunkBrush") : rest;
        button.PointerEntered += (_, _) => { over = true; Set(false); };
        button.PointerExited += (_, _) => { over = false; Set(false); };
        button.PointerCaptureLost += (_, _) => Set(false);
        // The handlers are registered with handledEventsToo set to true, because Button marks the
        // pointer press and release events as handled and handlers added the ordinary way would
        // not run.
        button.AddHandler(UIElement.PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => Set(true)), true);
        button.AddHandler(UIElement.PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => Set(false)), true);
    }

    internal static Border YouPill() => new()
    {
        Background = ChallengesKit.B("SXBrandBrush"),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(6, 0, 6, 1),
        VerticalAlignment = VerticalAlignment.Center,
        Child = ChallengesKit.Words(Lang.T("You"), 11, FontWeights.Black, "SXOnBrandBrush"),
    };

    /// <summary>A placeholder in the shape a ranked row takes once the board
    /// loads.</summary>
    static FrameworkElement SkeletonRow(bool divider)
    {
        // Each block's corner radius is half its height, which gives the bar fully rounded ends.
        static Border Block(double w, double h) => new()
        {
            Width = w,
            Height = h,
            CornerRadius = new CornerRadius(h / 2),
            Background = ChallengesKit.B("SXSunkBrush"),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var skeletonRow = new Grid
        {
            ColumnSpacing = 14,
            Padding = new Thickness(10, 10, 12, 10),
            Margin = new Thickness(0, divider ? 2 : 0, 0, 0),
            MinHeight = 60,
        };
        skeletonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        skeletonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        skeletonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        skeletonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // With no column set, this block falls in column 0, where the rank sits in a loaded row.
        skeletonRow.Children.Add(Block(14, 14));
        var pulsingFace = new Ellipse { Width = 38, Height = 38, Fill = ChallengesKit.B("SXSunkBrush") };
        Grid.SetColumn(pulsingFace, 1);
        skeletonRow.Children.Add(pulsingFace);
        var text = new StackPanel { Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Block(140, 13));
        text.Children.Add(Block(96, 10));
        Grid.SetColumn(text, 2);
        skeletonRow.Children.Add(text);
        var pulsingDays = Block(58, 14);
        Grid.SetColumn(pulsingDays, 3);
        skeletonRow.Children.Add(pulsingDays);
        return skeletonRow;
    }

    Button RefreshKey()
    {
        var icon = ShopKit.Glyph(ChallengesKit.RefreshGlyph, 15, ChallengesKit.B("SXText2Brush"));
        // Rotating around the centre keeps the glyph turning in place. _spin is already
        // initialised as a field when the constructor calls this method.
        icon.RenderTransformOrigin = new Point(.5, .5);
        icon.RenderTransform = _spin;
        var face = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Background = ChallengesKit.B("SXSurfaceBrush"),
            BorderBrush = ChallengesKit.B("SXLineSoftBrush"),
            BorderThickness = new Thickness(1),
            Child = icon,
        };
        var button = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Content = face, CornerRadius = new CornerRadius(18) };
        AutomationProperties.SetName(button, Lang.T("Refresh"));
        // The tooltip names F5, but nothing in this class handles that key. Only Click calls
        // Refresh.
        ToolTipService.SetToolTip(button, Lang.T("Refresh") + " (F5)");
        button.Click += (_, _) => Refresh();
        // Hover tints only the ring, not the fill: this sits in a card header.
        button.PointerEntered += (_, _) => face.BorderBrush = ChallengesKit.B("SXBrandBrush");
        button.PointerExited += (_, _) => face.BorderBrush = ChallengesKit.B("SXLineSoftBrush");
        return button;
    }

    // Turns the refresh glyph while a refresh runs, and only while shown.
    void Spin(bool on)
    {
        // Starts only if no storyboard is running, SkeletonMotion.Still is not set, and the panel
        // is loaded. A request that fails these checks is simply skipped, and a later Update
        // started by Loaded can try again.
        if (on && _spinning is null && !SkeletonMotion.Still && IsLoaded)
        {
            _spinning = new Storyboard();
            // One full turn every 900 ms, repeated until Spin(false) stops it.
            var animation = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromMilliseconds(900), RepeatBehavior = RepeatBehavior.Forever };
            Storyboard.SetTarget(animation, _spin);
            Storyboard.SetTargetProperty(animation, "Angle");
            _spinning.Children.Add(animation);
            _spinning.Begin();
        }
        else if (!on && _spinning is not null)
        {
            _spinning.Stop();
            _spinning = null;
            // Stopping the storyboard and resetting the angle to 0 leaves the glyph upright.
            // Setting _spinning to null lets the next refresh build a new storyboard.
            _spin.Angle = 0;
        }
    }
}
