/*
 * Builds the shop page. The constructor wires the resize, keyboard and store-change events, and
 * every change ends in Draw. Draw shows a loading or unavailable frame, or else builds the room
 * from the store's coins, shelf and look. Each layout builds the room once around long-lived
 * holders, and each draw swaps only their contents, so tabs, tiles and dock refresh while Kip's
 * stage stays put. Taps run through Choose, Hover and the dock buttons, which set the shared
 * picks, hover, asking and moment fields and redraw. BuyAsync moves the moment through paying,
 * slow, bought or refused on timers, while wearing, taking off and saving report through a short
 * toast.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using CalneTo.App.Plans;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Kip;
using CalneTo.Core.Languages;

namespace CalneTo.App.Shop;

/// <para>
/// The Mirror, assembled and alive. Three things at once and never at the
/// expense of each other: Kip turns when you drag him and hops when a piece
/// becomes his; the hover only tries a piece on him and leaves yours alone;
/// whatever you do next happens in one dock that holds the whole decision, so
/// the row never reflows and the piece never moves.
/// </para>
/// <para>
/// <see cref="ShopPage"/> is the encounter: the room around Kip, the tiles that
/// pick, the moment a purchase takes. The picks it holds are owned by
/// <see cref="ShopPicks"/>; the handling of a tap is <see cref="MirrorLogic"/>;
/// the Kip look is drawn through <see cref="RigView"/>.
/// </para>
public sealed class ShopPage : UserControl
{
    private readonly KipStore _store;
    /// <summary>
    /// Read on every use, so the day and streak always follow the latest values rather than those
    /// at construction.
    /// </summary>
    private readonly Func<(int Day, int Streak)> _streak;
    private readonly Action _back;
    private readonly RigView _hero;
    /// <summary>
    /// Wraps the hero and its turntable, given an action that plays the hop animation on the hero.
    /// </summary>
    private readonly HeroBox _heroBox;

    /// <summary>
    /// What this shopper has picked, by place. A missing key is what Kip
    /// already wears. A <see cref="Pick.Nothing"/> means none at that place.
    /// Nothing is put on or taken off until you buy or wear it.
    /// </summary>
    private Dictionary<string, Pick> _picks = [];

    /// <summary>The place whose tab is open.</summary>
    private string? _place;

    /// <summary>
    /// What the pointer rests on, tried on Kip from the moment the pointer
    /// arrives to the moment it leaves.
    /// </summary>
    private (string Place, Pick Pick)? _hovered;

    /// <summary>The piece a second look at its price is open for.</summary>
    private KipItem? _asking;

    /// <summary>The piece paid for and still on his way on, for as long as the moment of it is.</summary>
    private KipItem? _buying;

    /// <summary>
    /// Where a purchase stands. Paying and PayingSlow make Choose ignore taps, and Dock shows any
    /// moment before a piece's action.
    /// </summary>
    private Moment _moment;

    /// <summary>Why the bank said no, for as long as <see cref="Moment.Refused"/> stands.</summary>
    private Refusal? _refusal;

    /// <summary>
    /// The toast text on screen. Say compares against it after its delay, so an older timer never
    /// clears a newer toast.
    /// </summary>
    private string? _toast;

    /// <summary>Whether the shop has already opened, on a drop if there is one.</summary>
    private bool _opened;

    /// <summary>
    /// Whether the window counts as narrow, set by the root's SizeChanged handler. Room compares it
    /// with _roomCompact to decide whether to rebuild.
    /// </summary>
    private bool _compact;

    /// <summary>
    /// A button to focus once it has loaded after the next draw. Dock sets it to the price check's
    /// buy button, and Draw consumes it so it applies once.
    /// </summary>
    private Button? _focusAfterDraw;

    /// <summary>
    /// The one sheet laid over the root, if any. While it is set, Escape leaves the price check
    /// alone.
    /// </summary>
    private FrameworkElement? _sheet;

    /// <summary>
    /// <see cref="Room"/> is the whole shop and nothing else. The tiles live in
    /// holders, and the room is torn down and built again around them when the
    /// window switches between narrow and wide.
    /// </summary>
    private Grid? _room;
    /// <summary>
    /// The layout that _room was built for.
    /// </summary>
    private bool _roomCompact;

    /// <summary>
    /// Below this width the stage stands above the pieces instead of beside them.
    /// </summary>
    private const double Compact = 724;

    /// <summary>
    /// The scroller of the current room, scrolled back to the top when a different tab is drawn.
    /// </summary>
    private ScrollViewer? _piecesScroll;
    /// <summary>
    /// The tab drawn last, so redrawing the same tab keeps the scroll position.
    /// </summary>
    private string? _shownPlace;

    /// <summary>
    /// The holders are not tab stops, so keyboard focus passes to the tabs, tiles and dock inside
    /// them.
    /// </summary>
    private static ContentControl Holder() => new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
        IsTabStop = false,
    };

    /// <summary>
    /// Holds the page, the toast layer above it and any sheet added on top of both.
    /// </summary>
    private readonly Grid _root = new();
    private readonly ContentControl _page = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    /// <summary>
    /// Not hit-testable, so a toast never blocks taps on the page beneath it.
    /// </summary>
    private readonly Grid _toastLayer = new() { IsHitTestVisible = false };
    private readonly RigTurntable _turntable = new();
    /// <summary>
    /// These holders outlive any one room. Detach pulls them and the hero box out of their old
    /// parents before a new room adopts them, because an element can have only one parent.
    /// </summary>
    private readonly ContentControl _tabsHolder = Holder();
    private readonly ContentControl _piecesHolder = Holder();
    private readonly ContentControl _dockHolder = Holder();
    private readonly ContentControl _titleHolder = Holder();

    public ShopPage(KipStore store, Func<(int Day, int Streak)> streak, Func<bool> signedIn, Action back, Action signIn)
    {
        _store = store;
        _streak = streak;
        _back = back;
        // The hero starts happy with an empty look. DressHero replaces its stage, look and mood on
        // every full draw.
        _hero = new RigView(new RigView.Spec(Stage, "happy", new RigLook(), ShopPicks.Hero, false, false))
        {
            Turntable = _turntable,
        };
        _heroBox = new HeroBox(_hero, _turntable, () => _hero.Play("hop"));

        _root.Children.Add(_page);
        _root.Children.Add(_toastLayer);
        Content = _root;
        // Narrow does not mean unusable, only that the room stops pretending it
        // has both columns to spare.
        _root.SizeChanged += (_, e) =>
        {
            // 64 is taken off the width before comparing with Compact, so a root 780 wide counts
            // as 716 and goes narrow. Only a flip between narrow and wide redraws.
            var compact = e.NewSize.Width - 64 < Compact;
            if (compact == _compact) return;
            _compact = compact;
            Draw();
        };
        // Alt+Left goes back.
        var backKey = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        backKey.Invoked += (_, e) => { e.Handled = true; _back(); };
        KeyboardAccelerators.Add(backKey);
        KeyDown += (_, e) =>
        {
            // Escape only closes the price check, and only when no sheet is open. Other keys and
            // states pass through unhandled.
            if (e.Key != VirtualKey.Escape || _sheet != null || _asking == null) return;
            e.Handled = true;
            _asking = null;
            Draw();
        };

        store.Changed += Draw;
        // Torn down when the page leaves, or an owner that outlives it paints into
        // a tree nobody can see.
        Unloaded += (_, _) => store.Changed -= Draw;
        // Draws before awaiting the refresh, so something shows while it runs. This refresh passes
        // false, where the retry button passes true.
        Loaded += async (_, _) =>
        {
            Draw();
            await store.RefreshAsync(false);
        };
    }

    /// <summary>
    /// Recomputed from the current day each time it is read.
    /// </summary>
    private EmberStage Stage => EmberStages.ForDay(_streak().Day);

    /// <summary>
    /// The room needs both coins and a catalogue. Otherwise the spinner shows while the store is
    /// loading or idle, and the unavailable panel shows in any other state.
    /// </summary>
    private void Draw()
    {
        var coins = _store.Coins;
        if (coins != null && _store.Catalogue != null)
        {
            _page.Content = Wide(coins);
        }
        else
        {
            // Frees the holders and drops _room, so the next full draw builds a fresh room.
            Detach();
            _page.Content = Frame(
                Kit.Header(KipWords.ShopTitle, null, null, null),
                _store.Loading || _store.Now == KipStore.Phase.Unknown ? Opening() : Unavailable());
        }

        // Focus waits for Loaded because the dock button was just created in this draw and is not
        // yet in the tree.
        var focus = _focusAfterDraw;
        if (focus != null)
        {
            _focusAfterDraw = null;
            focus.Loaded += (_, _) => focus.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// The header row sizes to its content and the body takes the rest of the height. Width is
    /// capped at 1184.
    /// </summary>
    private Grid Frame(FrameworkElement header, FrameworkElement body)
    {
        var top = Kit.PushedHeader(header, _back);
        top.Margin = new Thickness(0, 0, 0, 16);
        var frame = new Grid { Padding = new Thickness(32, 4, 32, 24), MaxWidth = 1184 };
        frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        frame.Children.Add(top);
        Grid.SetRow(body, 1);
        frame.Children.Add(body);
        return frame;
    }

    private static FrameworkElement Opening()
    {
        // The ring has no text of its own, so it is given an automation name below.
        var ring = new ProgressRing { IsActive = true, Width = 32, Height = 32, Foreground = ShopKit.B("SXBrandBrush") };
        var words = Kit.Text(KipWords.Loading, "SXBody", "SXText2Brush");
        words.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = new StackPanel
        {
            Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        stack.Children.Add(ring);
        stack.Children.Add(words);
        AutomationProperties.SetName(ring, KipWords.Loading);
        return stack;
    }

    private FrameworkElement Unavailable()
    {
        static TextBlock Centered(TextBlock t)
        {
            t.TextAlignment = TextAlignment.Center;
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        var stack = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(24),
        };
        // A separate Kip in the thinking mood, drawn with body framing.
        var kip = new RigView(new RigView.Spec(Stage, "thinking", new RigLook(), RigView.Body, false, true));
        stack.Children.Add(new Grid { Width = 110, Height = 114, HorizontalAlignment = HorizontalAlignment.Center, Children = { kip } });
        var title = Centered(Kit.Text(KipWords.UnavailableTitle, "SXTitle", "SXTextBrush"));
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        stack.Children.Add(title);
        stack.Children.Add(Centered(Kit.Text(KipWords.UnavailableLine, "SXBody", "SXText2Brush")));
        // The retry passes true to RefreshAsync, and its task is discarded.
        var retry = ShopKit.Sx(KipWords.TryAgain, ShopKit.Look.Primary, () => _ = _store.RefreshAsync(true), false, true, null, false);
        retry.HorizontalAlignment = HorizontalAlignment.Center;
        retry.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(retry);
        return stack;
    }

    /// <summary>
    /// One snapshot of look, owned pieces, warrior flag, streak, coins and time, shared by tabs,
    /// captions, dimming and actions in a draw. The warrior flag is false when the store has no
    /// state.
    /// </summary>
    private MirrorLogic.Facts Facts(KipCoins coins) =>
        new(_store.Look, _store.Owned, _store.State?.Warrior ?? false, _streak().Streak, coins, DateTimeOffset.Now);

    /// <summary>
    /// The picks merged with the hover, read fresh on each access.
    /// </summary>
    private IReadOnlyDictionary<string, Pick> Tried => ShopPicks.Tried(_picks, _hovered);

    private FrameworkElement Wide(KipCoins coins)
    {
        var shelf = _store.Shelf;
        var facts = Facts(coins);
        var tabs = MirrorLogic.Tabs(shelf, facts);

        // Only on the first full draw: if ShopPicks.OpenOnDrop returns a drop, its place opens
        // with its piece picked, so the shop opens trying it on.
        if (!_opened)
        {
            _opened = true;
            if (ShopPicks.OpenOnDrop(shelf, _store.Owned, DateTimeOffset.Now) is { } drop)
            {
                _place = drop.Item1;
                _picks[drop.Item1] = drop.Item2;
            }
        }

        // An open tab wins, otherwise ShopPicks.Opening chooses. If the wanted place has no tab
        // the first tab is used, and tab is null only when there are no tabs at all.
        var wanted = _place ?? ShopPicks.Opening(shelf, _store.Owned, DateTimeOffset.Now);
        var tab = tabs.FirstOrDefault(t => t.Place == wanted) ?? tabs.FirstOrDefault();

        // Kip is dressed in the tried look before the turntable and the room are touched.
        DressHero(shelf);
        // Kip rests at a fixed turn only when the back tab is open and something is shown at the
        // back; otherwise rest is 0. Turned runs only when the rest changes, so plain redraws do
        // not re-turn him.
        var rest = tab?.Place == "back" && ShopPicks.Shown("back", Tried, shelf, _store.Look) != null ? 2.4504422698000385 : 0;
        if (rest != _turntable.Rest)
        {
            _turntable.Rest = rest;
            _hero.Turned();
        }

        // Returns the cached room unless the layout changed. Only the holders' contents change
        // below.
        var room = Room();
        _titleHolder.Content = Kit.Header(KipWords.ShopTitle, null, null, CoinsAtTheEnd(coins));
        _dockHolder.Content = Dock(tab, shelf, facts, coins);
        // With no tabs the dock still shows, but tabs and tiles are emptied.
        if (tab == null)
        {
            _tabsHolder.Content = null;
            _piecesHolder.Content = null;
            return room;
        }

        _tabsHolder.Content = Places(tabs, tab, shelf);
        var grid = new TileGrid();
        foreach (var tile in Tiles(tab, facts))
            grid.Children.Add(tile);
        _piecesHolder.Content = grid;

        // Scroll returns to the top only on a tab change. The last argument to ChangeView turns
        // off the animation.
        if (_shownPlace != tab.Place)
        {
            _shownPlace = tab.Place;
            _piecesScroll?.ChangeView(null, 0, null, true);
        }
        return room;
    }

    private Grid Room()
    {
        // A cached room is reused only if it was built for the current layout.
        if (_room != null && _roomCompact == _compact) return _room;

        // The holders must leave the old room before the new one can take them.
        Detach();
        _roomCompact = _compact;
        // The stage's callback sets the hero's Behind value from the glow it is given.
        var stage = ShopKit.Stage(_heroBox, _dockHolder, KipWords.DragToTurn, glow => _hero.Behind = glow);
        _piecesHolder.Margin = new Thickness(3);

        if (_compact)
        {
            // Narrow stacks the stage, tabs and pieces in one scroller with a fixed stage height,
            // so returning to the top on a tab change brings the stage back into view.
            var stack = new StackPanel { Spacing = 14 };
            stage.Height = 470;
            stack.Children.Add(stage);
            stack.Children.Add(_tabsHolder);
            stack.Children.Add(_piecesHolder);
            _piecesScroll = new ScrollViewer
            {
                Content = stack,
                HorizontalScrollMode = ScrollMode.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            return _room = Frame(_titleHolder, _piecesScroll);
        }

        // Wide puts the stage beside a column of tabs over scrolling pieces.
        var body = new Grid { ColumnSpacing = 24 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(stage);

        _piecesScroll = new ScrollViewer
        {
            Content = _piecesHolder,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var side = new Grid { RowSpacing = 14, MinWidth = 380 };
        side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        side.Children.Add(_tabsHolder);
        Grid.SetRow(_piecesScroll, 1);
        side.Children.Add(_piecesScroll);
        Grid.SetColumn(side, 1);
        body.Children.Add(side);

        // The stage column is half of the body width minus the 24 spacing, kept between 320 and
        // 430. A 900-wide body gives 438, cut to 430, and a 600-wide body gives 288, raised to
        // 320.
        body.SizeChanged += (_, e) =>
            body.ColumnDefinitions[0].Width = new GridLength(Math.Clamp((e.NewSize.Width - 24) / 2, 320, 430));
        return _room = Frame(_titleHolder, body);
    }

    private StackPanel CoinsAtTheEnd(KipCoins coins)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The saving line shows only when a goal name is set, and it is capped at one line.
        if (coins.GoalName is string goal)
        {
            var saving = Kit.Text(KipWords.SavingFor(goal), "SXCaption", "SXText3Brush");
            saving.VerticalAlignment = VerticalAlignment.Center;
            saving.MaxLines = 1;
            row.Children.Add(saving);
        }
        row.Children.Add(ShopKit.CoinChip(KipWords.Number(coins.Balance), KipWords.ChipInShop(coins.Balance), coins.GoalProgress, ShowCoins));
        return row;
    }

    private void Detach()
    {
        // Clears each held element from whatever panel, border or content control contains it.
        // Parents of any other kind are left alone.
        foreach (var held in new FrameworkElement[] { _heroBox, _dockHolder, _tabsHolder, _piecesHolder, _titleHolder })
        {
            switch (held.Parent)
            {
                case Panel panel:
                    panel.Children.Remove(held);
                    break;
                case Border border:
                    border.Child = null;
                    break;
                case ContentControl control:
                    control.Content = null;
                    break;
            }
        }
        // Clearing _room makes Room build again on the next full draw.
        _room = null;
    }

    private void DressHero(IReadOnlyList<KipItem> shelf)
    {
        var look = MirrorLogic.Trying(Tried, _store.Look, shelf);
        _hero.Current = _hero.Current with
        {
            Stage = Stage,
            Look = RigLook.From(look),
            Mood = _moment == Moment.Bought ? "joy" : "happy",
        };
    }

    private RigStill Still(KipItem? item, string place)
    {
        // A piece's own catalogue place wins over the tab's place when known, so framing and spin
        // follow where the piece sits. An empty slot gets an empty look.
        var at = item != null ? EmberCatalogue.Place(item.Id) ?? place : place;
        var look = item == null ? new RigLook() : RigLook.Plus(new RigLook(), item);
        return new RigStill(_hero, new RigView.Still(Stage, look, ShopPicks.Frame(at), RigLook.StillSpin(at), false, false, "happy"));
    }

    private Grid Places(IReadOnlyList<MirrorLogic.Tab> tabs, MirrorLogic.Tab here, IReadOnlyList<KipItem> shelf)
    {
        var row = new Grid { ColumnSpacing = 6 };
        var tried = Tried;
        for (var i = 0; i < tabs.Count; i++)
        {
            var place = tabs[i].Place;
            // One equal-width column per tab. Each tab shows what would be shown at its place
            // under the current picks and hover, or None.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var shown = ShopPicks.Shown(place, tried, shelf, _store.Look);
            var button = ShopKit.PlaceTab(KipWords.Place(place), shown?.Name ?? KipWords.None, shown == null, place == here.Place, Still(shown, place), () =>
            {
                // Switching tab drops the hover and any open price check.
                _place = place;
                _hovered = null;
                _asking = null;
                Draw();
            });
            Grid.SetColumn(button, i);
            row.Children.Add(button);
        }
        return row;
    }

    private IEnumerable<Button> Tiles(MirrorLogic.Tab tab, MirrorLogic.Facts f)
    {
        var picked = _picks.TryGetValue(tab.Place, out var pick);
        // The None tile comes first, and only for tabs that take none. Tiles are yielded lazily as
        // the grid is filled.
        if (tab.TakesNone)
        {
            // Selected when the pick is Nothing, or, with no pick, when nothing is worn at the
            // place.
            var none = picked ? pick.IsNothing : MirrorLogic.Worn(tab.Place, _store.Look).Count == 0;
            yield return ShopKit.Tile(KipWords.None, new Grid(), none, false, KipWords.None, Still(null, tab.Place),
                () => Choose(Pick.Nothing, tab.Place),
                inside => Hover(inside, Pick.Nothing, tab.Place));
        }

        foreach (var item in tab.Items)
        {
            // Without a pick for the place, selection falls back to what Kip wears.
            var selected = picked ? pick == Pick.Of(item.Id) : MirrorLogic.IsWorn(item, f.Look);
            var caption = MirrorLogic.CaptionOf(item, f);
            // The accessible name joins the piece name and its caption words.
            yield return ShopKit.Tile(item.Name, ShopKit.CaptionLabel(caption, tab.Place), selected, MirrorLogic.Dim(item, f),
                item.Name + ", " + ShopKit.CaptionWords(caption, tab.Place), Still(item, tab.Place),
                () => Choose(Pick.Of(item.Id), tab.Place),
                inside => Hover(inside, Pick.Of(item.Id), tab.Place));
        }
    }

    private void Choose(Pick pick, string place)
    {
        // Taps are ignored while a payment runs. A new choice closes the price check and clears a
        // refusal, and Bought is left to its timer.
        if (_moment is Moment.Paying or Moment.PayingSlow) return;
        _asking = null;
        _picks = ShopPicks.Choose(_picks, pick, place, _store.Look);
        if (_moment == Moment.Refused) _moment = Moment.None;
        Draw();
    }

    private void Hover(bool inside, Pick pick, string place)
    {
        (string Place, Pick Pick) hovered = (place, pick);
        // A leave clears the hover only if it still points at this tile. When entering one tile
        // fires before leaving another, the late leave then does not erase the newer hover, and it
        // returns without redrawing.
        if (inside)
        {
            _hovered = hovered;
        }
        else if (_hovered == hovered)
        {
            _hovered = null;
        }
        else
        {
            return;
        }

        var shelf = _store.Shelf;
        // Only Kip and the tab row refresh. Tiles and dock are not rebuilt, so the tile under the
        // pointer stays the same element.
        DressHero(shelf);
        // The tab row is rebuilt only once a room exists and coins are loaded.
        if (_room == null || _store.Coins is not { } coins) return;

        var tabs = MirrorLogic.Tabs(shelf, Facts(coins));
        // Picks the open tab the same way Wide does.
        var here = tabs.FirstOrDefault(t => t.Place == (_place ?? ShopPicks.Opening(shelf, _store.Owned, DateTimeOffset.Now))) ?? tabs.FirstOrDefault();
        if (here != null)
            _tabsHolder.Content = Places(tabs, here, shelf);
    }

    private Border Dock(MirrorLogic.Tab? tab, IReadOnlyList<KipItem> shelf, MirrorLogic.Facts f, KipCoins coins)
    {
        var asking = _asking;
        // A price check shows only for a priced piece. The balance left after buying never shows
        // below 0: with 40 coins and a price of 60 it shows 0.
        if (asking?.Price is int price)
        {
            // Closes the check and starts BuyAsync, which redraws on its own.
            var buy = ShopKit.Sx(KipWords.BuyFor(price), ShopKit.Look.Primary, () =>
            {
                _asking = null;
                _ = BuyAsync(asking);
            }, false, true, null, false);
            var notNow = ShopKit.Sx(KipWords.NotNow, ShopKit.Look.Quiet, () =>
            {
                _asking = null;
                Draw();
            }, true, true, null, false);
            _focusAfterDraw = buy;
            return ShopKit.Dock(KipWords.Trying, KipWords.BuyTitle(asking.Name), KipWords.BuyBody(price, Math.Max(coins.Balance - price, 0)), [buy, notNow]);
        }

        // A purchase moment takes the dock before any action for the picked piece.
        switch (_moment)
        {
            case Moment.Paying:
            case Moment.PayingSlow:
                // The body switches to the slow line once PayingSlow is set.
                return ShopKit.Dock(KipWords.Trying, _buying?.Name ?? "", _moment == Moment.PayingSlow ? KipWords.Slow : KipWords.Snipping,
                    [ShopKit.Sx(KipWords.Buying, ShopKit.Look.Primary, null, false, false, null, false)]);
            // Refused without a recorded refusal falls through to the action dock.
            case Moment.Refused when _refusal is { } refusal:
            {
                var (title, line) = KipWords.Refusal(refusal);
                // Try again only returns to the normal dock. It does not repeat the purchase.
                return ShopKit.Dock(null, title, line, [ShopKit.Sx(KipWords.TryAgain, ShopKit.Look.Secondary, () =>
                {
                    _moment = Moment.None;
                    Draw();
                }, false, true, null, false)]);
            }
            case Moment.Bought:
                return ShopKit.Dock(KipWords.YoursTitle, _buying?.Name ?? "", KipWords.YoursLine, []);
        }

        if (tab != null)
        {
            // Null when nothing is picked at this place.
            Pick? picked = _picks.TryGetValue(tab.Place, out var pick) ? pick : null;
            var action = MirrorLogic.Action(picked, tab.Place, shelf, f);
            if (action != null) return ActionDock(action, tab, shelf, coins);
        }

        // With no action, shows what is worn at the tab's place; the empty dictionary leaves picks
        // and hover out. With no tab it shows the head.
        var worn = ShopPicks.Shown(tab?.Place ?? "head", new Dictionary<string, Pick>(), shelf, _store.Look);
        return ShopKit.Dock(KipWords.WearingLabel, worn?.Name ?? KipWords.None, null, []);
    }

    private Border ActionDock(MirrorAction action, MirrorLogic.Tab tab, IReadOnlyList<KipItem> shelf, KipCoins coins)
    {
        // Builds a button with no handler, for states that cannot be acted on.
        static Button Off(string words) => ShopKit.Sx(words, ShopKit.Look.Primary, null, false, false, null, false);

        KipItem? item = null;
        // Null when the pick is Nothing, when there is no pick, or when its id is not on the
        // shelf.
        if (_picks.TryGetValue(tab.Place, out var pick) && pick.Piece is string id)
            item = shelf.FirstOrDefault(i => i.Id == id);
        var name = item?.Name ?? KipWords.None;

        switch (action.Kind)
        {
            case MirrorActionKind.TakeOff:
            {
                // Slots default to none when the action gives none.
                IReadOnlyList<string> slots = action.Slots ?? Array.Empty<string>();
                return ShopKit.Dock(KipWords.Trying, KipWords.None, null,
                    [ShopKit.Sx(KipWords.TakeOff, ShopKit.Look.Quiet, () => _ = TakeOffAsync(slots, tab.Place), false, true, null, false)]);
            }
            case MirrorActionKind.Wear:
                return ShopKit.Dock(KipWords.Trying, name, KipWords.Yours,
                    [ShopKit.Sx(KipWords.WearIt, ShopKit.Look.Leaf, () => _ = WearAsync(item, tab.Place), false, true, null, false)]);
            case MirrorActionKind.Warrior:
                return ShopKit.Dock(KipWords.Trying, name, KipWords.ComesWithWarrior,
                    [ShopKit.Sx(KipWords.GetWarrior, ShopKit.Look.Primary, ShowWarrior, false, true, null, false)]);
            case MirrorActionKind.Opens:
                return ShopKit.Dock(KipWords.Trying, name, KipWords.LockedLine(action.Day, action.Price), [Off(KipWords.OpensAt(action.Day))]);
            case MirrorActionKind.Gate:
                // Days until the gate, at least 1: a gate on day 30 shows 2 on day 28, and 1 on
                // day 30 or later.
                return ShopKit.Dock(KipWords.Trying, name, KipWords.GateLine(Math.Max(1, action.Day - _streak().Day)), [Off(KipWords.FreeAtGate(action.Day))]);
            case MirrorActionKind.Closed:
                return ShopKit.Dock(KipWords.Trying, name, KipWords.ClosedLine, [Off(KipWords.Closed)]);
            case MirrorActionKind.Save:
                // The button reads Saving when the action says this piece is already being saved
                // for.
                return ShopKit.Dock(KipWords.Trying, name, ShopWords.SaveLine(action.ToGo, coins.PacePerWeek),
                    [ShopKit.Sx(action.Saving ? KipWords.Saving : KipWords.SaveFor, ShopKit.Look.Quiet, () => _ = SaveForAsync(item), false, !action.Saving, null, false)]);
            // Any other kind is a buy. A live drop with a name shows its days left, otherwise the
            // tier and price show. Tapping opens the price check rather than buying at once.
            default:
            {
                var line = item != null
                           && KipLogic.Drop(item, DateTimeOffset.Now) is { Kind: DropPhaseKind.On } drop
                           && item.DropName is string dropName
                    ? KipWords.DropLine(dropName, drop.DaysLeft)
                    : KipWords.PriceLine(KipWords.Tier(item?.Tier), action.Price);
                return ShopKit.Dock(KipWords.Trying, name, line,
                    [ShopKit.Sx(KipWords.Buy(action.Price), ShopKit.Look.Primary, () =>
                    {
                        _asking = item;
                        Draw();
                    }, false, true, null, false)]);
            }
        }
    }

    private async Task BuyAsync(KipItem item)
    {
        var started = DateTimeOffset.Now;
        _buying = item;
        _moment = Moment.Paying;
        Draw();

        var slow = new CancellationTokenSource();
        // After 1500 ms a purchase still in Paying turns PayingSlow. The continuation runs on the
        // UI context only if the delay was not cancelled, and the moment check keeps it from
        // overwriting a finished purchase.
        _ = Task.Delay(1500, slow.Token).ContinueWith(_ =>
        {
            if (_moment != Moment.Paying) return;
            _moment = Moment.PayingSlow;
            Draw();
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());

        var refused = await _store.BuyAsync(item);
        // An answer stops the slow switch from firing.
        slow.Cancel();

        // Paying shows for at least 650 ms: a 200 ms answer waits 450 ms more, and one slower than
        // 650 ms waits none.
        var took = (DateTimeOffset.Now - started).TotalMilliseconds;
        if (took < 650)
            await Task.Delay(TimeSpan.FromMilliseconds(650 - took));

        if (refused == null)
        {
            // The pick at the piece's tab is dropped, so the tab falls back to what the store says
            // Kip wears.
            _picks.Remove(MirrorLogic.TabOf(item));
            _moment = Moment.Bought;
            Draw();
            // Plays after the draw that set the joy mood.
            _hero.Play("hop");
            await Task.Delay(1600);
            // After 1.6 s Bought ends, unless something else has already replaced it.
            if (_moment == Moment.Bought) _moment = Moment.None;
            Draw();
        }
        else
        {
            _refusal = refused;
            _moment = Moment.Refused;
            Draw();
            await Task.Delay(4200);
            // Clears after 4.2 s only if this same refusal still stands, so a newer one keeps its
            // full time.
            if (_moment == Moment.Refused && _refusal == refused)
            {
                _moment = Moment.None;
                Draw();
            }
        }
    }

    private async Task WearAsync(KipItem? item, string place)
    {
        // On success the pick is dropped, so the tab follows the worn look. On failure the pick
        // stays and only a toast shows.
        if (await _store.WearAsync(item))
        {
            _picks.Remove(place);
            Draw();
            Say(KipWords.YoursLine);
        }
        else
        {
            Say(KipWords.FailedToast);
        }
    }

    private async Task TakeOffAsync(IReadOnlyList<string> slots, string place)
    {
        // On success the pick at the tab is dropped. On failure only a toast shows.
        if (await _store.TakeOffAsync(slots))
        {
            _picks.Remove(place);
            Draw();
        }
        else
        {
            Say(KipWords.FailedToast);
        }
    }

    private async Task SaveForAsync(KipItem? item)
    {
        // Does nothing without a picked piece.
        if (item == null) return;
        var saved = await _store.SaveAsync(item);
        Say(saved ? KipWords.GoalToast(item.Name) : KipWords.FailedToast);
    }

    private async void Say(string text)
    {
        // Replaces any toast on screen. After 2.6 s it clears only if no other text has been said
        // since.
        _toast = text;
        _toastLayer.Children.Clear();
        _toastLayer.Children.Add(ShopKit.Toast(text));
        await Task.Delay(2600);
        if (_toast != text) return;
        _toast = null;
        _toastLayer.Children.Clear();
    }

    private void ShowCoins()
    {
        var coins = _store.Coins;
        if (coins == null) return;

        // English uses a fixed 12-hour pattern with the invariant culture, such as 9:05 PM. Other
        // languages use the current culture's short time.
        var pledged = coins.PledgedAt?.ToLocalTime();
        string? at = pledged is { } p
            ? Lang.Current == "en"
                ? p.ToString("h:mm tt", CultureInfo.InvariantCulture)
                : p.ToString("t", CultureInfo.CurrentCulture)
            : null;
        // The sheet is handed CloseSheet so it can dismiss itself.
        Show(ShopSheet.Coins(CoinsSheetModel.Of(coins, _store.State, _store.Catalogue, DateTime.Now, at), CloseSheet));
    }

    private static void ShowWarrior() => PlansDoor.Open(null);

    private void Show(FrameworkElement sheet)
    {
        // At most one sheet: any open one goes first. It is added last, so it sits above the page
        // and the toast layer.
        CloseSheet();
        _sheet = sheet;
        _root.Children.Add(sheet);
    }

    private void CloseSheet()
    {
        // Does nothing when no sheet is open.
        if (_sheet == null) return;
        _root.Children.Remove(_sheet);
        _sheet = null;
    }

    /// <summary>
    /// None shows the normal dock. Paying and PayingSlow block choices. Refused and Bought clear
    /// themselves on timers.
    /// </summary>
    private enum Moment
    {
        None,
        Paying,
        PayingSlow,
        Refused,
        Bought,
    }
}
