/*
 * Builds the garden screen from two scenes that share one cell: the user's own windowsill and the
 * shared view of everyone's plants, swapped by a switcher in the header. Before anything is
 * fetched it draws what the store kept. On Loaded it starts fresh reads of both scenes together,
 * and each read updates the state fields and calls its Draw method, which rebuilds that scene's
 * whole content from those fields. The facts and counts on screen are remembered across a fresh
 * read, so new flowers and a changed shared count can be marked. A sheet for one bed is laid over
 * the whole page and closes from Escape, Alt+Left, the scrim or its Done button.
 */
using System.Globalization;
using Windows.Foundation;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.Garden;
using CalneTo.Core.Journey;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace CalneTo.App.Garden;

/// <summary>
/// The Garden: each good day grows a flower to keep. Yours is your windowsill of what you kept; the shared face gathers everyone's.
/// </summary>
public sealed class GardenPage : UserControl
{
    /// <summary>
    /// Source of the kept copies, the fresh reads and the user's day; every load in both scenes
    /// goes through it.
    /// </summary>
    private readonly GardenStore _store;
    /// <summary>
    /// Called by the header's back control, and by Alt+Left only when no sheet is open.
    /// </summary>
    private readonly Action _back;
    /// <summary>
    /// Read once when the page is built, so all number formatting on this page uses the culture
    /// current at that moment.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// Outer grid of the page; an open sheet is added as a further child so it sits over everything
    /// else.
    /// </summary>
    private readonly Grid _root = new();
    private readonly ContentControl _header = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ContentControl _yours = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    /// <summary>
    /// Starts collapsed because tab 0, the yours scene, is the one shown first.
    /// </summary>
    private readonly ContentControl _everyone = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Visibility = Visibility.Collapsed };
    /// <summary>The days whose flowers are new since the garden that was on screen, so they can be marked. Empty until a fresh read shows something changed.</summary>
    private IReadOnlySet<DateTimeOffset> _news = new HashSet<DateTimeOffset>();
    /// <summary>
    /// The overlay now open, or null; there is at most one, because OpenStage closes any earlier
    /// sheet before adding its own.
    /// </summary>
    private FrameworkElement? _sheet;
    /// <summary>
    /// 0 for the yours scene, 1 for the shared scene.
    /// </summary>
    private int _tab;
    /// <summary>
    /// True while the page is narrower than 700; it narrows the switcher and is passed to the
    /// windowsill.
    /// </summary>
    private bool _compact;
    /// <summary>The facts on screen.</summary>
    private GardenFacts? _facts;
    /// <summary>
    /// Starts as Loading; Prime moves it to Checking when a kept copy exists, and LoadAsync later
    /// sets Fresh, Offline or ServerError.
    /// </summary>
    private GardenState _state = GardenState.Loading;
    /// <summary>How many flowers there were before an update arrived, so the newest one can be told from every other by entering alone. Set only when the update changed the total.</summary>
    private int? _totalBefore;
    /// <summary>The pot whose seedlings are being shown, by its key.</summary>
    private string? _chosen;
    /// <summary>
    /// Set 150 ms after Loaded; until then a yours scene with no facts draws nothing rather than
    /// the loading view.
    /// </summary>
    private bool _waited;

    /// <summary>
    /// Null before any shared answer; afterwards either ready facts or an unavailable result
    /// carrying the offline and server flags.
    /// </summary>
    private EveryoneLoad? _everyoneLoad;
    /// <summary>Everyone's flowers before an update arrived, so a new one can be named only when it is told apart from a plant that grew.</summary>
    private long? _everyoneBefore;
    /// <summary>True while a shared load is in flight, so a tab switch back does not start a second one over the first.</summary>
    private bool _askingEveryone;

    /// <summary>
    /// Builds the layout, wires the keys and draws both scenes from kept data; the fresh reads wait
    /// until the page is Loaded.
    /// </summary>
    public GardenPage(GardenStore store, Action back)
    {
        _store = store;
        _back = back;

        // Column capped at 1240 wide, with an auto-height header row above a star row that takes
        // the remaining height.
        var column = new Grid { MaxWidth = 1240 };
        column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _header.Margin = new Thickness(0, 0, 0, 16);
        column.Children.Add(_header);

        // The two scenes share a cell and swap, so switching between them costs nothing.
        var scenes = new Grid();
        scenes.Children.Add(_yours);
        scenes.Children.Add(_everyone);
        Grid.SetRow(scenes, 1);
        column.Children.Add(scenes);

        var page = new Grid { Padding = new Thickness(32, 4, 32, 0) };
        page.Children.Add(column);
        _root.Children.Add(page);
        Content = _root;

        // Redraws only when the width crosses 700: going from 900 to 650 redraws, from 650 to 600
        // does not. The shared scene takes no compact flag, so only the header and the yours scene
        // are rebuilt.
        SizeChanged += (_, e) =>
        {
            var compact = e.NewSize.Width < 700;
            if (compact == _compact)
            {
                return;
            }
            _compact = compact;
            DrawHeader();
            DrawYours();
        };

        var goBack = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Left, Modifiers = Windows.System.VirtualKeyModifiers.Menu };
        // Alt+Left closes an open sheet and stops there; only a second press with no sheet open
        // leaves the page, so one press never does both.
        goBack.Invoked += (_, e) =>
        {
            e.Handled = true;
            if (_sheet is not null)
            {
                CloseSheet();
                return;
            }
            _back();
        };
        KeyboardAccelerators.Add(goBack);
        // Escape is handled only while a sheet is open; otherwise the key is left for other
        // handlers.
        KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape && _sheet is not null)
            {
                e.Handled = true;
                CloseSheet();
            }
        };

        // Prime runs before DrawYours, so a kept garden is drawn straight away instead of the
        // blank first state.
        DrawHeader();
        Prime();
        DrawYours();
        DrawEveryone();

        Loaded += async (_, _) =>
        {
            // The loading place waits a beat before it shows, so an answer that comes back sooner is drawn straight over nothing.
            _ = Task.Delay(150)
                .ContinueWith(_ => DispatcherQueue.TryEnqueue(() =>
                {
                    // The continuation runs on a pool thread, so the flag and the redraw go
                    // through the dispatcher; DrawYours then shows the loading view only if there
                    // are still no facts.
                    _waited = true;
                    DrawYours();
                }), TaskScheduler.Default);

            // The two scenes are asked for at once, so the yours wait cannot hold the shared load behind it, and a tab switch finds an answer already there or close.
            var everyone = LoadEveryoneAsync(refresh: false);
            // The yours read is awaited first, then the shared read that has been running
            // alongside it.
            await LoadAsync(refresh: false);
            await everyone;
        };
    }

    private void DrawHeader()
    {
        // The switcher is built with the current tab selected and is 220 wide when compact, 300
        // otherwise; the whole header content is replaced.
        var switcher = GardenKit.Switch([GardenWords.TabYours, GardenWords.TabEveryone], _tab, Pick, _compact ? 220 : 300);
        _header.Content = Kit.PushedHeader(Kit.Header(GardenWords.Title, null, null, switcher), _back);
    }

    private void Pick(int tab)
    {
        // Both scenes stay built; only their visibility changes.
        _tab = tab;
        _yours.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
        _everyone.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
        DrawHeader();

        // Entering the shared tab asks again, so a change since the last read lands without reopening the page.
        if (tab == 1)
        {
            _ = LoadEveryoneAsync(refresh: false);
        }

        // The switch was rebuilt, so the focus is put back on the button for the chosen tab.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Looks in the rebuilt header for the button named with the chosen tab's label; if
            // none is found, focus is left where it was.
            if (_header.Content is FrameworkElement header
                && FindNamed(header, tab == 0 ? GardenWords.TabYours : GardenWords.TabEveryone) is Control button)
            {
                button.Focus(FocusState.Keyboard);
            }
        });
    }

    /// <summary>
    /// Depth-first over the visual tree, returning the first Button whose automation name equals
    /// the label, or null when no button matches.
    /// </summary>
    private static DependencyObject? FindNamed(DependencyObject root, string name)
    {
        if (root is Button b && AutomationProperties.GetName(b) == name)
        {
            return b;
        }
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = FindNamed(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i), name);
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>Shows the kept garden at once, before a fresh read arrives.</summary>
    private void Prime()
    {
        // With no kept garden the state stays Loading; a kept copy is marked Checking because a
        // fresh read is still to come.
        var kept = _store.Kept(DateTimeOffset.Now);
        if (kept is not null)
        {
            _facts = kept;
            _state = GardenState.Checking;
        }
    }

    /// <summary>The load is asked again only from the unavailable place.</summary>
    private async Task LoadAsync(bool refresh)
    {
        // An automatic call after a garden is shown does nothing; only refresh, sent by the retry
        // button, forces another read.
        if (_state == GardenState.Fresh && !refresh)
        {
            return;
        }
        // Checking keeps the copy already held on screen; Loading means there is nothing to show
        // yet.
        _state = _facts is null ? GardenState.Loading : GardenState.Checking;
        // Only the retry path redraws before the read, so the unavailable message gives way to the
        // waiting state at once.
        if (refresh)
        {
            DrawYours();
        }

        var read = await _store.FreshAsync();
        var fresh = read.Got;
        if (fresh is not null)
        {
            // What was on screen is set next to what came back, before the new facts replace it, so a flower that was not there before can be given the ribbon.
            if (_facts is { } earlier)
            {
                _news = GardenLogic.Planted(earlier, fresh);
                // With 12 flowers before and 13 after, _totalBefore becomes 12; with 12 and 12 it
                // is cleared to null, so no flower enters alone. When nothing was on screen, _news
                // and _totalBefore keep their earlier values.
                var before = GardenLogic.Garden(earlier).Total;
                _totalBefore = before == GardenLogic.Garden(fresh).Total ? null : before;
            }
            _facts = fresh;
            _state = GardenState.Fresh;
        }
        else
        {
            // An unavailable garden keeps the copy already on screen instead of replacing it with nothing.
            _state = read.Offline ? GardenState.Offline : GardenState.ServerError;
        }
        DrawYours();
    }

    private void DrawYours()
    {
        if (_facts is { } facts)
        {
            if (GardenLogic.Garden(facts).Pots.Count > 0)
            {
                // The windowsill gets a callback that stores the chosen pot's key, so the choice
                // is passed back in when a resize or a fresh read rebuilds it.
                _yours.Content = new Windowsill(facts, _state, _news, _totalBefore, _chosen, key => _chosen = key, _culture, _compact);
                return;
            }
            // Facts with no pots show the empty message, with Ember drawn at the stage for the
            // facts' day.
            _yours.Content = GardenKit.Message(GardenWords.EmptyTitle, GardenWords.EmptyLine, 26, 14, [new EmberView(150, EmberMood.Happy, EmberStages.ForDay(facts.EmberDay))], button: null, action: null, retryGlyph: false);
            return;
        }

        if (_state is GardenState.Loading or GardenState.Checking)
        {
            // Before the 150 ms wait ends this is null, so a quick answer replaces an empty scene
            // rather than a flash of the loading view.
            _yours.Content = _waited ? LoadingView() : null;
            return;
        }

        // ServerError picks the server line and Offline the other one; both offer a retry that calls
        // LoadAsync with refresh set.
        var server = _state == GardenState.ServerError;
        _yours.Content = GardenKit.Message(GardenWords.UnavailableTitle, server ? GardenWords.UnavailableServerLine : GardenWords.UnavailableLine, 24, 12, [GardenKit.Cloud(), new EmberView(132, EmberMood.Worried)], button: GardenWords.Retry, action: () => LoadAsync(refresh: true), retryGlyph: true);
    }

    /// <summary>The stand-in drawn while the garden is read for the first time: a hero card and two rows of unfilled pots.</summary>
    private static FrameworkElement LoadingView()
    {
        // Fixed layout: a hero card at least 174 high, a lead line, and two rows of three seed
        // pots, each with two bars below the plant.
        var column = new StackPanel { Spacing = 14, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Center };

        var hero = new Grid
        {
            MinHeight = 174,
            CornerRadius = new CornerRadius(26),
            Background = GardenKit.Pair(0xF3FAE6, 0x262529, 1),
            BorderBrush = GardenKit.Pair(0xE4F4C8, 0x37363C, 1),
            BorderThickness = new Thickness(2),
        };
        hero.Children.Add(GardenKit.Hill(70));

        // The right padding of 160 keeps the words clear of the 128-wide Ember set 14 in from the
        // bottom-right corner.
        var words = new StackPanel { Spacing = 8, Padding = new Thickness(18, 18, 160, 18) };
        words.Children.Add(GardenKit.Eyebrow(GardenWords.Eyebrow, GardenKit.B("SXLeafInkBrush")));
        words.Children.Add(new Border
        {
            Width = 118,
            Height = 44,
            CornerRadius = new CornerRadius(12),
            Background = GardenKit.Pair(0xE4F4C8, 0x37363C, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Opacity = 0.75,
        });
        words.Children.Add(GardenKit.Nunito(GardenWords.Loading, 13, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"), false));
        hero.Children.Add(words);

        var ember = new EmberView(128, EmberMood.Happy)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 14, 14),
        };
        hero.Children.Add(ember);
        AutomationProperties.SetName(hero, GardenWords.Loading);
        column.Children.Add(hero);
        column.Children.Add(GardenKit.Lead(GardenWords.Lead, false));

        for (var row = 0; row < 2; row++)
        {
            var pots = new Grid { ColumnSpacing = 10 };
            for (var slot = 0; slot < 3; slot++)
            {
                pots.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var stack = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom };
                var plant = PlantArt.Framed(PlantStage.Seed, 70, true, false);
                plant.HorizontalAlignment = HorizontalAlignment.Center;
                plant.Opacity = 0.8;
                stack.Children.Add(plant);
                stack.Children.Add(new Border { Width = 54, Height = 12, CornerRadius = new CornerRadius(6), Background = GardenKit.B("SXSunkBrush") });
                stack.Children.Add(new Border { Width = 40, Height = 9, CornerRadius = new CornerRadius(4.5), Background = GardenKit.B("SXSunkBrush") });

                var card = new Border
                {
                    MinHeight = 178,
                    Padding = new Thickness(6, 10, 6, 12),
                    CornerRadius = new CornerRadius(20),
                    Background = GardenKit.B("SXSurfaceBrush"),
                    BorderBrush = GardenKit.B("SXLineBrush"),
                    BorderThickness = new Thickness(2, 2, 2, 6),
                    Child = stack,
                };
                Grid.SetColumn(card, slot);
                pots.Children.Add(card);
            }
            column.Children.Add(pots);
        }

        return new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // ------------------------------------------------------ everyone scene

    /// <summary>Fetches the shared garden, showing the copy this device kept while the fresh one is read.</summary>
    private async Task LoadEveryoneAsync(bool refresh)
    {
        // A call made while another shared load runs returns at once; the finally clears the flag
        // even when the load throws.
        if (_askingEveryone)
        {
            return;
        }
        _askingEveryone = true;
        try
        {
            // A retry with nothing ready drops the old unavailable result, so the loading words
            // show during the new read; a retry with data in hand keeps that data on screen.
            if (refresh && _everyoneLoad?.Ready is null)
            {
                _everyoneLoad = null;
                DrawEveryone();
            }

            if (_everyoneLoad is null)
            {
                // What this device last kept is already shown while the fresh sweep is read, so the wait is not charged to a screen that has something to show now.
                var kept = _store.KeptSnapshot;
                if (kept is not null)
                {
                    _everyoneLoad = EveryoneLoad.Of(EveryoneFactsOf(kept));
                    DrawEveryone();
                }
            }

            // Taken after the kept copy may have been set, so a first load compares the fresh
            // sweep with the kept one.
            var before = _everyoneLoad?.Ready?.Snapshot;
            var (snapshot, fresh, offline, server) = await _store.LoadGlobalAsync(refresh);
            if (snapshot is not null)
            {
                // A new sweep is one built at a different time with a different count; a refresh that returns the copy already in hand must not move the count. The comparison uses what was on screen when this load began.
                if (before is not null && before.BuiltAtMs != snapshot.BuiltAtMs && before.Growing != snapshot.Growing)
                {
                    _everyoneBefore = before.Growing;
                }
                // The scene is rebuilt only when the sweep differs from the one in hand, so an
                // equal answer causes no redraw.
                if (before is null || !before.Equals(snapshot))
                {
                    _everyoneLoad = EveryoneLoad.Of(EveryoneFactsOf(snapshot));
                    DrawEveryone();
                }
            }
            else if (_everyoneLoad?.Ready is null)
            {
                _everyoneLoad = EveryoneLoad.Unavailable(offline, server);
                DrawEveryone();
            }
        }
        finally
        {
            _askingEveryone = false;
        }
    }

    /// <summary>
    /// Each call stamps the facts with the current time and the user's day for that moment, so a
    /// kept sweep and a fresh one are each given the time they were turned into facts.
    /// </summary>
    private EveryoneFacts EveryoneFactsOf(GardenSnapshot snapshot) =>
        new(DateTimeOffset.Now, snapshot, _store.YourDay(DateTimeOffset.Now));

    /// <summary>Draws the everyone scene as it stands.</summary>
    private void DrawEveryone()
    {
        // A null load means no answer and no failure yet, shown as the loading words.
        if (_everyoneLoad is not { } load)
        {
            _everyone.Content = new EveryoneWide(GardenWords.EveryoneLoading);
            return;
        }

        if (load.Ready is { } facts)
        {
            // A sweep no model can be built from shows the unavailable place instead.
            if (EveryoneLogic.Of(facts) is { } model)
            {
                _everyone.Content = new EveryoneWide(model, facts.Snapshot, _everyoneBefore, _culture, OpenStage);
            }
            else
            {
                // Passed as offline, so the message offers a retry.
                _everyone.Content = Unavailable(offline: true);
            }
            return;
        }

        _everyone.Content = Unavailable(load.Offline, load.Server);
    }

    /// <summary>
    /// Server wins when both flags are set; with neither set the Off words appear and no retry is
    /// offered.
    /// </summary>
    private FrameworkElement Unavailable(bool offline, bool server = false)
    {
        var title = server ? GardenWords.ServerTitle : offline ? GardenWords.OfflineTitle : GardenWords.OffTitle;
        var line = server ? GardenWords.ServerLine : offline ? GardenWords.OfflineLine : GardenWords.OffLine;
        return GardenKit.Message(title, line, 22, 12, [new EmberView(120, EmberMood.Sleepy)], button: offline || server ? GardenWords.Retry : null, action: offline || server ? () => LoadEveryoneAsync(refresh: true) : null, retryGlyph: false);
    }

    /// <summary>Opens one bed's sheet: the plant itself, how many are growing it, and the odds of moving on.</summary>
    private void OpenStage(EveryoneLogic.Bed bed)
    {
        // The read is the one the bed itself was put together from, so what the number says about time is the time the bed is counted with.
        if (_everyoneLoad?.Ready is not { } facts)
        {
            return;
        }
        var odds = EveryoneLogic.OddsFor(bed, facts.Snapshot);

        var body = new StackPanel { Spacing = 12, Padding = new Thickness(24) };
        FrameworkElement plant = PlantArt.Framed(bed.Stage, 84, true, false);
        plant.HorizontalAlignment = HorizontalAlignment.Center;
        var column = new StackPanel { Spacing = 12 };
        column.Children.Add(plant);
        var name = GardenKit.Fredoka(GardenWords.Plant(bed.Stage), 28, GardenKit.B("SXTextBrush"));
        name.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetHeadingLevel(name, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level1);
        column.Children.Add(name);
        var range = GardenKit.Nunito(GardenWords.BedRange(bed), 15, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"), false);
        range.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(range);
        body.Children.Add(column);

        var figures = new List<Border> { GardenKit.Tile(bed.N > 0 ? GardenWords.Count(bed.N, _culture) : GardenWords.Nobody, GardenWords.SheetGrowing, 26) };
        // With no odds only the growing tile is shown.
        if (odds is not null)
        {
            figures.Add(GardenKit.Tile(GardenWords.Pct(odds.Pct), GardenWords.SheetOdds(odds.To), 26));
        }
        body.Children.Add(GardenKit.Tiles([.. figures]));
        body.Children.Add(GardenKit.Lead(GardenWords.SheetLine, true));

        var done = Kit.Primary(GardenWords.Done, (_, _) => CloseSheet());
        done.HorizontalAlignment = HorizontalAlignment.Stretch;
        body.Children.Add(done);

        // Black at alpha 102 of 255, about 40%; tapping it closes the sheet like Done does.
        var scrim = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 0, 0, 0)),
        };
        scrim.Tapped += (_, _) => CloseSheet();

        var panel = new Border
        {
            Width = 420,
            Background = GardenKit.B("SXSurfaceBrush"),
            BorderBrush = GardenKit.B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = body,
        };

        // Scrim and panel share one cell, so the scrim fills the page behind the centred 420-wide
        // panel.
        var overlay = new Grid { Children = { scrim, panel } };
        AutomationProperties.SetName(overlay, GardenWords.Plant(bed.Stage));
        // Focus moves to Done once the overlay is in the tree, which puts keyboard users inside
        // the sheet.
        overlay.Loaded += (_, _) => done.Focus(FocusState.Keyboard);

        // Any sheet already open is removed first, so opening a second bed replaces the first
        // instead of stacking on it.
        CloseSheet();
        _sheet = overlay;
        _root.Children.Add(overlay);
    }

    /// <summary>
    /// Does nothing when no sheet is open, which lets OpenStage and every close path call it
    /// without checking.
    /// </summary>
    private void CloseSheet()
    {
        if (_sheet is null)
        {
            return;
        }
        _root.Children.Remove(_sheet);
        _sheet = null;
    }
}
