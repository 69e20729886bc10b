/*
 * Hosts the challenges screen as a root grid holding a coverable layer around one scroll viewer,
 * with sheets and toasts added to the root above that layer. Navigation state is a board-level
 * pick (`_pick` and `_chosen`) plus a stack of pushed targets, and `Draw` rebuilds the whole
 * column from the store's model each time. The one exception is the longest-streaks board, which
 * is built once and only updated. Store and board `Changed` events are wired on `Loaded` and
 * dropped on `Unloaded`. Challenge views are cached and re-hosted in fresh borders on every draw.
 * Creating and joining go through `Gate`, which asks for sign-in first when the user is not a
 * member.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

using Windows.System;

using CalneTo.App.Learn;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core;
using CalneTo.Core.Challenges;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;

namespace CalneTo.App.Challenges;

/// <summary>The place itself: the board at the top level, a page pushed by the strip, and sheets over it.</summary>
internal sealed class ChallengesPlace : UserControl
{
    /// <summary>
    /// The store supplies the board model, results, challenge pages, join phases and the `Failed`
    /// flag. Its `LoadAsync` runs on construction, on `Refresh`, after `GoTo` and from each retry
    /// button.
    /// </summary>
    private readonly ChallengesStore _store;
    private readonly TopStreaksStore _board;
    private readonly Func<ChallengeStreaks> _streaks;
    private readonly Func<bool> _member;
    private readonly Func<int?> _yourDays;
    private readonly Action _signIn;
    private readonly Action _turnOn;
    /// <summary>
    /// `_pick` and `_chosen` hold the board-level choice. `ChallengesBoard.Reconcile` combines them
    /// with the current model to get the id shown when nothing is pushed.
    /// </summary>
    private string? _pick;
    private bool _chosen;
    /// <summary>
    /// The chosen results filter survives redraws. If the current model no longer offers it,
    /// `Results` shows All without overwriting this field.
    /// </summary>
    private ResultsFilter _results;
    /// <summary>
    /// The zone is read once at construction and used for every model, name and grouping call.
    /// </summary>
    private readonly TimeZoneInfo _zone = TimeZoneInfo.Local;
    internal Func<string> You { get; set; } = () => null;
    internal Action<string, string>? OpenPerson { get; set; }

    private readonly Grid _root = new();
    private readonly ScrollViewer _scroll = new()
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    /// <summary>
    /// Holds the single open sheet. `Show` always closes the previous one before adding a new one.
    /// </summary>
    private FrameworkElement? _sheet;
    /// <summary>
    /// Holds the newest toast, so showing another removes it at once.
    /// </summary>
    private Border? _toast;
    /// <summary>
    /// The layer wraps the scroll viewer and is covered and made hit-test invisible while a sheet
    /// is open.
    /// </summary>
    private readonly Slips.CoverableLayer _layer = new();
    /// <summary>
    /// The cache is keyed by id for the board copy and by "own:" plus id for a pushed copy. This
    /// lets the same challenge live on the board and on a pushed page with separate views and
    /// doors.
    /// </summary>
    private readonly Dictionary<string, ChallengeView> _views = new();
    /// <summary>
    /// Pushed targets, with the top at the end. An empty stack means the board level is showing.
    /// </summary>
    private readonly List<RowTarget> _stack = new();
    /// <summary>
    /// Keeps each toast timer referenced until it ticks and removes itself.
    /// </summary>
    private readonly List<Microsoft.UI.Dispatching.DispatcherQueueTimer> _timers = new();

    public ChallengesPlace(ChallengesStore store, TopStreaksStore board, Func<ChallengeStreaks> streaks,
        Func<bool> member, Func<int?> yourDays, Action signIn, Action turnOn)
    {
        _store = store;
        _board = board;
        _streaks = streaks;
        _member = member;
        _yourDays = yourDays;
        _signIn = signIn;
        _turnOn = turnOn;
        _layer.Children.Add(_scroll);
        _root.Children.Add(_layer);
        Content = _root;
        Background = ChallengesKit.B("SXPageBrush");
        // `Loaded` can fire more than once, so each handler is removed before being added, leaving
        // exactly one subscription. Drawing here picks up anything that changed while unloaded.
        Loaded += (_, _) =>
        {
            _store.Changed -= StoreChanged;
            _store.Changed += StoreChanged;
            _board.Changed -= BoardChanged;
            _board.Changed += BoardChanged;
            Draw();
        };
        Unloaded += (_, _) =>
        {
            _store.Changed -= StoreChanged;
            _board.Changed -= BoardChanged;
        };
        // Alt+Left is only handled when a page is pushed. At board level the event is left
        // unhandled.
        var back = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        back.Invoked += (_, e) =>
        {
            if (_stack.Count == 0) return;
            e.Handled = true;
            Back();
        };
        KeyboardAccelerators.Add(back);
        // Ctrl+N is always marked handled but opens the create sheet only when no sheet is open.
        var make = new KeyboardAccelerator { Key = VirtualKey.N, Modifiers = VirtualKeyModifiers.Control };
        make.Invoked += (_, e) =>
        {
            e.Handled = true;
            if (_sheet is null) OpenCreate();
        };
        KeyboardAccelerators.Add(make);
        // Hidden placement keeps the shortcuts out of the control's tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // Drawing before the first load completes lets the board show its loading or failure state
        // straight away.
        Draw();
        _store.LoadAsync();
    }

    /// <summary>
    /// Reloads the store, then refreshes only what is visible: the longest board when it is on top,
    /// otherwise the challenge view currently shown, if any.
    /// </summary>
    public void Refresh()
    {
        _store.LoadAsync();
        var pushed = Top;
        if (pushed?.Kind == TargetKind.Longest)
        {
            Longest().Refresh();
            return;
        }
        var shown = ShownId;
        if (shown is not null) View(shown, own: pushed is not null).Refresh();
    }

    /// <summary>
    /// While the longest board is on top the page does not depend on the store, so store changes
    /// skip the rebuild.
    /// </summary>
    private void StoreChanged() { if (Top?.Kind != TargetKind.Longest) Draw(); }
    /// <summary>
    /// Board changes only reach the longest board when it is on top. `_longest` may still be null
    /// if it was never opened.
    /// </summary>
    private void BoardChanged() { if (Top?.Kind == TargetKind.Longest) _longest?.Update(); }

    internal void OpenLongest() => Push(RowTarget.Longest);

    /// <summary>Where to hand off when going back from the last pushed page.</summary>
    internal System.Action? Leave { get; set; }

    private RowTarget? Top => _stack.Count > 0 ? _stack[^1] : null;
    /// <summary>The challenge currently shown at this level.</summary>
    private string? ShownId => Top switch
    {
        null => ChallengesBoard.Reconcile(_pick, _chosen, _store.Model(_streaks(), _zone)),
        { Kind: TargetKind.Challenge, Id: { } id } => id,
        _ => null,
    };

    /// <summary>
    /// Rebuilds the page for the current target and keeps the reader's scroll position. The offset
    /// is read before the content is replaced, and `UpdateLayout` measures the new content so
    /// `ChangeView` can reach that offset without animation. An offset of 0 skips the restore.
    /// </summary>
    private void Draw()
    {
        // The longest board is reused rather than rebuilt.
        if (Top?.Kind == TargetKind.Longest) { ShowLongest(); return; }
        // `Results` narrows this same column to 760.
        var column = new StackPanel { MaxWidth = 1120 };
        switch (Top)
        {
            case null: Board(column); break;
            case { Kind: TargetKind.Results }: Results(column); break;
            // A pushed challenge gets a bare back button and its own view copy, which has no
            // switcher.
            case { Kind: TargetKind.Challenge, Id: { } id }:
                column.Children.Add(PushedHeader(null));
                column.Children.Add(Host(View(id, own: true)));
                break;
        }
        var frame = new Grid { Padding = Kit.FramePadding() };
        frame.Children.Add(column);
        var scrolled = _scroll.VerticalOffset;
        _scroll.Content = frame;
        if (scrolled > 0)
        {
            _scroll.UpdateLayout();
            _scroll.ChangeView(null, scrolled, null, true);
        }
    }

    /// <summary>
    /// A cached view is redrawn and returned as is. A new view gets doors that depend on the copy.
    /// On a pushed copy, home goes back and open pushes. On the board copy, home clears the pick so
    /// `Reconcile` chooses again, and open picks the target.
    /// </summary>
    private ChallengeView View(string id, bool own = false)
    {
        var key = own ? "own:" + id : id;
        if (_views.TryGetValue(key, out var shown)) { shown.Draw(); return shown; }
        var doors = new ChallengeDoors(_member, _signIn, _turnOn,
            Show: Show, Close: Close, Toast: Toast,
            Left: () =>
            {
                if (own) { Back(); return; }
                _chosen = false;
                _pick = null;
                Draw();
            },
            Open: target =>
            {
                if (own) Push(RowTarget.Show(target));
                else Pick(target);
            });
        shown = new ChallengeView(
            _store.Page(id),
            _streaks,
            doors,
            own ? null : () => Switcher());
        // Views stay cached for the life of the control. They are only dropped by `Host`'s
        // recovery path.
        _views[key] = shown;
        return shown;
    }

    /// <summary>Parents move between the board and a pushed page, so a page's own Border can't keep one.</summary>
    private Border Host(ChallengeView view)
    {
        // Detaching the view from its old border first lets a fresh border take it, since an
        // element can have only one parent.
        if (view.Parent is Border from) from.Child = null;
        try { return new Border { Child = view }; }
        catch (ArgumentException)
        {
            // A view that can't be re-hosted is dropped and built afresh under the same key.
            var pair = _views.FirstOrDefault(v => ReferenceEquals(v.Value, view));
            // If the view is not in the cache there is nothing to rebuild, so the original
            // exception is rethrown.
            var key = pair.Key;
            if (key is null) throw;
            _views.Remove(key);
            var own = key.StartsWith("own:", StringComparison.Ordinal);
            // Removing the 4-character "own:" prefix recovers the id, so "own:abc" is rebuilt as
            // the pushed copy of "abc". Because the key was removed above, `View` builds a new
            // instance.
            return new Border { Child = View(own ? key[4..] : key, own) };
        }
    }

    /// <summary>
    /// Adds the header, then the strip when it applies, then one body. The body is the shown
    /// challenge, the first-time panel, a failure panel with retry, or a loading skeleton, tried in
    /// that order.
    /// </summary>
    private void Board(StackPanel column)
    {
        var model = _store.Model(_streaks(), _zone);
        var shown = ChallengesBoard.Reconcile(_pick, _chosen, model);
        var head = Kit.Header(Lang.T("Challenges"), trailing: HeaderKeys());
        column.Children.Add(head);
        // The strip needs a loaded model that is not first-time and a shown challenge. A null
        // model yields no strip.
        var strip = model is { FirstTime: false } && shown is not null ? ChallengesBoard.Strip(model, _zone) : null;
        if (strip is { Shows: true })
        {
            var row = Strip(strip, shown!);
            row.Margin = new Thickness(0, 16, 0, 0);
            column.Children.Add(row);
        }
        FrameworkElement body;
        if (shown is not null)
        {
            var page = new StackPanel { Spacing = 28 };
            var banner = model?.Result;
            // The banner for a finished challenge is hidden when that challenge is the one already
            // shown, so it never points at itself.
            if (banner is not null && banner.Id != shown)
                page.Children.Add(ResultBanner(banner, model!.StreakDay));
            page.Children.Add(Host(View(shown)));
            body = page;
        }
        else if (model is not null) body = FirstTime(model);
        else if (_store.Failed)
            body = ChallengesKit.Problem(Lang.T("Couldn’t load the challenges"), Lang.T("Check your connection and try again."),
                (Lang.T("Retry"), () => _store.LoadAsync()));
        else body = ChallengesKit.Skeleton(Lang.T("Loading"));
        body.Margin = new Thickness(0, 22, 0, 0);
        column.Children.Add(body);
    }

    /// <summary>
    /// Builds a horizontally scrolling row with one card per current challenge, one grouped card
    /// for upcoming ones and one for results. A grouped card is lit when the shown challenge is
    /// among its rows.
    /// </summary>
    private FrameworkElement Strip(BoardStrip strip, string shown)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        foreach (var r in strip.Now)
            row.Children.Add(StripCard(r.Title, r.Sub, r.Challenge == shown, false,
                ChallengesKit.Lead(r.Lead, 30), () => Open(r.Target)));
        if (strip.Next.Count > 0)
        {
            // The card is declared before it is assigned so the click handler can use it as the
            // flyout anchor. It is assigned before any click can happen.
            Button? card = null;
            card = StripCard(Lang.T("Next up"), ChallengeFormat.Challenges(strip.Next.Count),
                strip.Next.Any(r => r.Challenge == shown), true,
                ChallengesKit.GlyphTile(ChallengesKit.CalendarGlyph, "SXSunkBrush", "SXText2Brush", 30),
                () => SwitcherOf([new("next", Lang.T("Next up"), strip.Next, null, null)], shown!).ShowAt(card));
            row.Children.Add(card);
        }
        if (strip.Results > 0)
        {
            // When past rows exist, the results card opens a flyout listing them plus an "All n"
            // row leading to the results page. Otherwise it goes straight to that page and shows
            // no chevron.
            var listed = strip.Past.Count > 0;
            Button? card = null;
            card = StripCard(Lang.T("Results"), ChallengeFormat.Challenges(strip.Results),
                strip.Past.Any(r => r.Challenge == shown), listed,
                ChallengesKit.Lead(new RowLead(LeadKind.Results, false, 0), 30),
                () =>
                {
                    if (listed)
                        SwitcherOf([new("results", Lang.T("Results"), strip.Past, Lang.F("All {0}", ChallengeFormat.Number(strip.Results)),
                            RowTarget.Results)], shown!).ShowAt(card);
                    else Open(RowTarget.Results);
                });
            row.Children.Add(card);
        }
        return new ScrollViewer { Content = row, HorizontalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollMode = ScrollMode.Disabled };
    }

    /// <summary>
    /// A lit card marks the shown challenge with brand colors and a 1.5 border. Hover only swaps
    /// the background of unlit cards, so the lit look is never overwritten. The accessible name and
    /// the tooltip both read "title · line".
    /// </summary>
    private static Button StripCard(string title, string? line, bool lit, bool opens, FrameworkElement lead, Action action)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        lead.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(lead);
        var words = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 200 };
        words.Children.Add(ChallengesKit.Words(title, 14, FontWeights.Black, lit ? "SXBrandInkBrush" : "SXTextBrush"));
        if (line is not null) words.Children.Add(ChallengesKit.Words(line, 12, FontWeights.ExtraBold, "SXText3Brush"));
        content.Children.Add(words);
        if (opens)
        {
            var chevron = ShopKit.Glyph(ChallengesKit.DownGlyph, 10, ChallengesKit.B("SXText3Brush"), true);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(chevron);
        }
        var face = new Border
        {
            Height = 52, CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 0, 14, 0),
            Background = lit ? ChallengesKit.B("SXBrandTintBrush") : ChallengesKit.B("SXSurfaceBrush"),
            BorderBrush = lit ? ChallengesKit.B("SXBrandBrush") : ChallengesKit.B("SXLineSoftBrush"),
            BorderThickness = new Thickness(lit ? 1.5 : 1),
            Child = content,
        };
        var button = LearnKit.Plain(face, action, line is null ? title : title + " · " + line);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        ToolTipService.SetToolTip(button, line is null ? title : title + " · " + line);
        button.PointerEntered += (_, _) => { if (!lit) face.Background = ChallengesKit.B("SXSunkBrush"); };
        button.PointerExited += (_, _) => { if (!lit) face.Background = ChallengesKit.B("SXSurfaceBrush"); };
        return button;
    }

    private FrameworkElement HeaderKeys()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new SheetKey(Lang.T("Join with a code"), SheetKey.Look.Quiet, OpenJoin, SheetPieces.TicketGlyph, null));
        var make = new SheetKey(Lang.T("New challenge"), SheetKey.Look.Primary, OpenCreate, ChallengesKit.AddGlyph, null);
        // The tooltip names the Ctrl+N shortcut registered in the constructor.
        ToolTipService.SetToolTip(make, Lang.T("Create a challenge") + " (Ctrl+N)");
        row.Children.Add(make);
        return row;
    }

    /// <summary>Every section of the board, with the challenge shown at this level marked.</summary>
    private Flyout Switcher()
    {
        // With no model yet, the switcher opens over an empty list of sections.
        var model = _store.Model(_streaks(), _zone);
        var sections = model is null ? Array.Empty<BoardSection>() : ChallengesBoard.Sections(model, _zone);
        return SwitcherOf(sections, ShownId);
    }

    /// <summary>A flyout over the given sections; joining from it asks for sign-in first.</summary>
    private Flyout SwitcherOf(IReadOnlyList<BoardSection> sections, string? shown) =>
        ChallengesKit.SwitcherFlyout(sections, shown, _store.Joins,
            target => Open(target),
            id =>
            {
                Gate(() =>
                {
                    _store.JoinAsync(id);
                });
            });

    /// <summary>The result that just ended, with how it went and a door in.</summary>
    private FrameworkElement ResultBanner(ChallengeCard r, int? streakDay)
    {
        // Three columns: the ember, the words in the star column, and the button.
        var row = new Grid { ColumnSpacing = 20, Padding = new Thickness(22, 18, 22, 18) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A missing streak day is treated as day 0 when choosing the ember stage.
        row.Children.Add(new EmberView(76, EmberMood.Happy, EmberStages.ForDay(streakDay ?? 0), EmberPose.Idle));
        var words = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Kit.Fredoka(ChallengesBoard.Over(ChallengeFormat.Name(r.Challenge, _zone)), 26, "SXTextBrush"));
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        line.Children.Add(ShopKit.Glyph(ChallengesKit.StarGlyph, 13, ChallengesKit.B("SXSunBrush"), true));
        line.Children.Add(ChallengesKit.Words(Lang.T("See how you did"), 14, FontWeights.ExtraBold, "SXText2Brush"));
        words.Children.Add(line);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        // The button picks the finished challenge at board level, which also hides this banner on
        // the next draw.
        var button = ShopKit.Sx(Lang.T("See my result"), ShopKit.Look.Primary, () => Pick(r.Id));
        button.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(button, 2);
        row.Children.Add(button);
        return ChallengesKit.Surface(row, new Thickness(0), 20);
    }

    /// <summary>
    /// Shown when nothing is selected but the model is loaded: an intro with create and join
    /// buttons above any challenges already available.
    /// </summary>
    private FrameworkElement FirstTime(ChallengesModel model)
    {
        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(32, 28, 32, 28) };
        var ember = new EmberView(120, EmberMood.Calm, EmberStage.Spark, EmberPose.Idle, EmberWear.None);
        ember.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(ember);
        var title = Kit.Fredoka(Lang.T("Better together"), 30, "SXTextBrush");
        title.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(title);
        var body = ChallengesKit.Words(
            Lang.T("Pick how many days, invite friends with a code, and see who’s still standing at the end. A slip never kicks anyone out."),
            15, FontWeights.ExtraBold, "SXText2Brush", wrap: true);
        body.TextAlignment = TextAlignment.Center;
        body.MaxWidth = 520;
        body.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(body);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        actions.Children.Add(ShopKit.Sx(Lang.T("Create a challenge"), ShopKit.Look.Primary, OpenCreate, glyph: ChallengesKit.AddGlyph));
        actions.Children.Add(ShopKit.Sx(Lang.T("Join with a code"), ShopKit.Look.Secondary, OpenJoin));
        panel.Children.Add(actions);
        // Challenges already on the board are listed below the two ways of starting one.
        var available = ChallengesBoard.Sections(model, _zone).SelectMany(s => s.Rows)
            .Where(r => r.Target.Kind is not (TargetKind.Create or TargetKind.Join)).ToList();
        if (available.Count > 0)
        {
            var list = new StackPanel { Spacing = 2, MaxWidth = 620, Margin = new Thickness(0, 14, 0, 0) };
            foreach (var r in available)
            {
                // Only joinable rows have a phase, taken from the store's join map. Missing
                // entries count as `Idle`.
                var phase = r.Joinable is { } jid && _store.Joins.TryGetValue(jid, out var jp) ? jp : JoinPhase.Idle;
                // Rows that cannot be joined show a chevron instead of a join key.
                FrameworkElement door = r.Joinable is not { } id ? ChallengesKit.Chevron() : ChallengesKit.JoinKey(Lang.T("Join"), phase,
                    () => Gate(() => _store.JoinAsync(id)), small: true);
                // A failed join replaces the row's second line with a retry message.
                list.Children.Add(ChallengesKit.ListRow(r.Title, phase == JoinPhase.Failed ? Lang.T("That didn’t go through. Try again.") : r.Sub, ChallengesKit.Lead(r.Lead), door,
                    () => Open(r.Target)));
            }
            panel.Children.Add(ChallengesKit.Surface(list, new Thickness(8), 20));
        }
        return ChallengesKit.Surface(panel, new Thickness(0), 20);
    }

    /// <summary>A back button, with the page's header under it when there is a title.</summary>
    private FrameworkElement PushedHeader(string? title, string? line = null, UIElement? trailing = null)
    {
        // The 12 bottom margin applies only when no header follows the back button.
        var back = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 4, 0, title is null ? 12 : 0) };
        back.Children.Add(LearnKit.BackButton(Back));
        if (title is null) return back;
        var head = Kit.Header(title, line, null, trailing);
        return new StackPanel { Children = { back, head } };
    }

    /// <summary>
    /// Builds the results page from the store's results model: a header with a summary line,
    /// optional filters, then cards grouped under year headings.
    /// </summary>
    private void Results(StackPanel column)
    {
        // The column is new on every draw, so narrowing it here does not affect other pages.
        column.MaxWidth = 760;
        var model = _store.Results(_streaks(), _zone);
        column.Children.Add(PushedHeader(Lang.T("Your results"), model is null ? null : ChallengeResults.Line(model)));
        if (model is null)
        {
            FrameworkElement fetching = _store.Failed
                ? ChallengesKit.Problem(Lang.T("Couldn’t load your results"), Lang.T("Check your connection and try again."),
                    (Lang.T("Retry"), () => _store.LoadAsync()))
                : ChallengesKit.Skeleton(Lang.T("Loading"));
            column.Children.Add(Spaced(fetching, 16));
            return;
        }
        // All is always offered. Held and Made by you appear only when their counts are above
        // zero.
        var filters = new List<(ResultsFilter Filter, string Label)> { (ResultsFilter.All, Lang.T("All")) };
        if (model.Held > 0) filters.Add((ResultsFilter.Held, Lang.T("Held every day")));
        if (model.Made > 0) filters.Add((ResultsFilter.Made, Lang.T("Made by you")));
        // For example, if `_results` is Held but `model.Held` is 0, only All is listed, so All is
        // used for this draw.
        var current = filters.Any(f => f.Filter == _results) ? _results : ResultsFilter.All;
        // A single option gets no segmented control.
        if (filters.Count > 1)
        {
            var labels = filters.Select(f => f.Label).ToList();
            var group = ChallengesKit.Segmented(labels, filters.FindIndex(f => f.Filter == current), i =>
            {
                _results = filters[i].Filter;
                Draw();
            }, Lang.T("Your results"));
            group.HorizontalAlignment = HorizontalAlignment.Left;
            // Each option gets 150 wide, so three filters make the control 450 wide.
            group.Width = 150 * filters.Count;
            column.Children.Add(Spaced(group, 16));
        }
        var shown = ChallengesLogic.Filter(model.Cards, current);
        if (shown.Count == 0)
            column.Children.Add(Spaced(ChallengesKit.Words(Lang.T("Nothing here yet."), 15, FontWeights.ExtraBold, "SXText3Brush"), 24));
        var groups = ChallengeResults.Groups(shown, _zone);
        for (var g = 0; g < groups.Count; g++)
        {
            var group = groups[g];
            // A year heading goes before the first group and wherever the year changes. For groups
            // with years A, A and B, headings appear before the first and third groups.
            if (g == 0 || groups[g - 1].Year != group.Year)
                column.Children.Add(Spaced(Kit.Fredoka(group.Year.ToString(System.Globalization.CultureInfo.InvariantCulture), 26, "SXText3Brush"), 24));
            column.Children.Add(Spaced(ChallengesKit.ListHeader(group.Title), 8));
            var list = new StackPanel { Spacing = 8 };
            foreach (var card in group.Cards)
            {
                var row = ChallengesBoard.Row(card, _zone);
                // Cards that produce no row are skipped.
                if (row is null) continue;
                list.Children.Add(ChallengesKit.Surface(ChallengesKit.ListRow(row.Title, row.Sub,
                    ChallengesKit.Lead(row.Lead), ChallengesKit.Chevron(), () => Push(RowTarget.Show(card.Id))), new Thickness(4), 16));
            }
            column.Children.Add(list);
        }
    }

    private LongestBoard? _longest;
    private Grid? _longestFrame;

    /// <summary>
    /// The board is created on first use and kept. `OpenPerson` is read through a lambda, so a
    /// value assigned later is still used. The header factory receives the board's refresh element
    /// as its trailing part.
    /// </summary>
    private LongestBoard Longest() => _longest ??= new LongestBoard(_board,
        _yourDays, () => You(), () => OpenPerson,
        refresh => PushedHeader(Lang.F("Longest streaks on {0}", ChallengeFormat.Brand), Lang.T("Everyone’s current streak, the all-time board"), refresh));

    /// <summary>
    /// Content is only replaced when another page is showing, so the frame never needs
    /// re-parenting. The board updates on every call.
    /// </summary>
    private void ShowLongest()
    {
        var board = Longest();
        // The frame is built once, so the board keeps a single parent.
        if (_longestFrame is null)
        {
            _longestFrame = new Grid { Padding = Kit.FramePadding() };
            board.MaxWidth = 1120;
            _longestFrame.Children.Add(board);
        }
        if (!ReferenceEquals(_scroll.Content, _longestFrame)) _scroll.Content = _longestFrame;
        board.Update();
    }

    /// <summary>
    /// Replaces the whole margin, not just its top.
    /// </summary>
    private static FrameworkElement Spaced(FrameworkElement e, double top)
    {
        e.Margin = new Thickness(0, top, 0, 0);
        return e;
    }

    /// <summary>
    /// Members run the action at once. Others are sent to sign-in, and the action is not run or
    /// kept.
    /// </summary>
    private void Gate(Action then)
    {
        if (_member()) { then(); return; }
        _signIn();
    }

    /// <summary>
    /// A challenge opens in place at board level and is pushed when deeper. A challenge target
    /// without an id matches no case and does nothing.
    /// </summary>
    private void Open(RowTarget target)
    {
        switch (target.Kind)
        {
            case TargetKind.Challenge when target.Id is { } id:
                if (Top is null) Pick(id); else Push(target);
                break;
            case TargetKind.Results:
            case TargetKind.Longest:
                Push(target); break;
            case TargetKind.Create: OpenCreate(); break;
            case TargetKind.Join: OpenJoin(); break;
        }
    }

    /// <summary>
    /// Ignored when the create sheet is already open. Any other sheet is replaced through `Show`.
    /// </summary>
    internal void OpenCreate() => Gate(() =>
    {
        if (_sheet is CreateSheetHost) return;
        var sheet = new CreateChallengeSheet(_store, _streaks, Close, GoTo, Toast);
        Show(new CreateSheetHost(sheet.View));
    });

    internal void OpenJoin() => Gate(() =>
    {
        // The new join sheet's "create instead" path closes it first, then opens the create sheet.
        if (_sheet is JoinSheetHost && _join is not null) return;
        _join = new JoinCodeSheet(_store, _streaks, Close, () => { Close(); OpenCreate(); }, GoTo);
        Show(new JoinSheetHost(_join.View));
    });

    private JoinCodeSheet? _join;

    /// <summary>
    /// Used after a create or a join succeeds. It closes the sheet, clears the stack straight back
    /// to board level without calling `Leave`, reloads, and picks the challenge.
    /// </summary>
    private void GoTo(string id)
    {
        Close();
        _stack.Clear();
        _store.LoadAsync();
        Pick(id);
    }

    /// <summary>
    /// Marks the id as an explicit choice, redraws and jumps to the top.
    /// </summary>
    private void Pick(string id)
    {
        _pick = id;
        _chosen = true;
        Draw();
        _scroll.ChangeView(null, 0, null, true);
    }

    /// <summary>
    /// Scrolls to the top after drawing the new page. Opening the longest board also starts loading
    /// it.
    /// </summary>
    private void Push(RowTarget target)
    {
        _stack.Add(target);
        Draw();
        _scroll.ChangeView(null, 0, null, true);
        if (target.Kind == TargetKind.Longest) _board.LoadAsync();
    }

    /// <summary>
    /// Popping the last page hands off to `Leave` when it is set, instead of redrawing the board.
    /// </summary>
    private void Back()
    {
        if (_stack.Count == 0) return;
        _stack.RemoveAt(_stack.Count - 1);
        if (_stack.Count == 0 && Leave is { } leave) { leave(); return; }
        Draw();
    }

    /// <summary>An element that carries an accessible name, so a sheet announces what it is on screen and to assistive tech.</summary>
    private sealed class CreateSheetHost : Grid
    {
        /// <summary>
        /// The host type itself is what `OpenCreate` checks to tell whether the create sheet is
        /// already open.
        /// </summary>
        public CreateSheetHost(ChallengeSheet sheet)
        {
            Children.Add(sheet);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, Lang.T("New challenge"));
        }
    }

    private sealed class JoinSheetHost : Grid
    {
        /// <summary>
        /// `OpenJoin` checks this type, together with `_join`, to avoid opening the join sheet
        /// twice.
        /// </summary>
        public JoinSheetHost(ChallengeSheet sheet)
        {
            Children.Add(sheet);
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, Lang.T("Join a challenge"));
        }
    }

    /// <summary>
    /// Closing first keeps at most one sheet open. Adding the sheet to the root after the layer
    /// puts it on top, while the layer stops taking input.
    /// </summary>
    private void Show(FrameworkElement sheet)
    {
        Close();
        _sheet = sheet;
        // Shift+Tab from the first field walks around the modal instead of out of it to what it covers.
        sheet.TabFocusNavigation = KeyboardNavigationMode.Cycle;
        _layer.IsHitTestVisible = false;
        _layer.Covered = true;
        _root.Children.Add(sheet);
    }

    /// <summary>
    /// Safe to call with no sheet open. It always restores input and uncovers the layer.
    /// </summary>
    private void Close()
    {
        if (_sheet is not null) _root.Children.Remove(_sheet);
        _sheet = null;
        _layer.IsHitTestVisible = true;
        _layer.Covered = false;
    }

    /// <summary>
    /// Replaces any visible toast and starts a one-shot 2.2 second timer per toast. Each tick
    /// removes only its own toast and clears `_toast` only if that is still the current one, so a
    /// newer toast is never forgotten.
    /// </summary>
    private void Toast(string text)
    {
        if (_toast is not null) _root.Children.Remove(_toast);
        var toast = ShopKit.Toast(text);
        _toast = toast;
        _root.Children.Add(toast);
        var timer = DispatcherQueue.CreateTimer();
        _timers.Add(timer);
        timer.Interval = TimeSpan.FromSeconds(2.2);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            _root.Children.Remove(toast);
            if (ReferenceEquals(_toast, toast)) _toast = null;
            _timers.Remove(timer);
        };
        timer.Start();
    }
}
