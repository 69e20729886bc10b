/*
 * Builds the signed-in journey screen from the store's facts and redraws it whole when the store
 * changes, when the width crosses 700 pixels, or when a sheet closes. Draw lays out a header with
 * the friends chip, the coin chip and the garden button, then the trail, then either a side panel
 * or a bottom strip. After that it arms the stage-up sheet and the coin collection. Sheets and the
 * coin toss layer sit in a root grid above the scrolling page, and at most one sheet is open at a
 * time. Coin tosses run off the render clock and friend animations run through TryPlay; both need
 * a settled trail and no open sheet, so each holds the other back.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CalneTo.App.Journey;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Today;
using CalneTo.Core.Journey;
using CalneTo.Core.Journey.Friends;
using CalneTo.Core.Languages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;

namespace CalneTo.App.Pages;

/// <summary>Journey. Your CalneTo days as a route; signed in with real data.</summary>
public sealed partial class JourneyPage : UserControl
{
    /// <summary>
    /// Switches for the day panel's action rows; a row only gets its action once its sheet exists.
    /// </summary>
    private static bool CheckInSheetBuilt => true;
    private static bool LearnBuilt => true;

    /// <summary>
    /// Supplies facts, coins and collects. Its Changed event drives Draw from construction until
    /// the page unloads.
    /// </summary>
    private readonly JourneyStore _store;
    private readonly Account _account;
    /// <summary>
    /// Callbacks supplied by the host. The page only invokes them and keeps no state about where
    /// they lead.
    /// </summary>
    private readonly Action _signIn;
    private readonly Action _openGarden, _openShop, _openLearn;

    // The page lives in `_page`; `_root` is where the toss layer and the sheet sit OVER it, so both stay
    // full-size and clip while the page scrolls underneath — dragging a sheet must not nest a scrollbar.
    private readonly Grid _root = new();
    /// <summary>
    /// Holds whatever Draw built last. Draw swaps its Content instead of adding children, so
    /// _root's order stays page, then any sheet, then toss layer.
    /// </summary>
    private readonly ContentControl _page = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch, IsTabStop = false };
    /// <summary>
    /// Not hit-testable, so tossed coins never take clicks meant for the page or a sheet. It is
    /// cleared and refilled on every render frame.
    /// </summary>
    private readonly Canvas _tossLayer = new() { IsHitTestVisible = false };
    /// <summary>
    /// The one open sheet, or null. OpenPledge, OpenCheckIn and OpenFriendsSheet decline to open
    /// while it is set, and CloseSheet clears it and redraws.
    /// </summary>
    private FrameworkElement _sheet;
    private TrailView _trail;
    /// <summary>
    /// Null until the first Draw, so the first SizeChanged always redraws. After that, only
    /// crossing the 700-pixel line does.
    /// </summary>
    private bool? _compact;
    /// <summary>
    /// Maps pledge to 0, check-in to 1 and every other row kind to 2, so From can launch coins from
    /// the matching panel row. Cleared on each Draw.
    /// </summary>
    private readonly Dictionary<int, FrameworkElement> _slots = new();
    /// <summary>
    /// Set once the stage-up sheet has been shown, so later redraws in this page's life never show
    /// it again, even before StageUpSeen has run.
    /// </summary>
    private bool _stageUpShown;
    private Button _chip;
    /// <summary>
    /// The coin run being animated, or null. While it is set, Collect starts no new run and TryPlay
    /// plays no friend animation.
    /// </summary>
    private CollectRun _run;
    /// <summary>
    /// Restarted when a run starts. TossTime reads it, so every frame of a run shares one clock.
    /// </summary>
    private readonly Stopwatch _runClock = new();
    private readonly JourneyFriends _friends;
    private ContentControl _friendsChip;
    private JourneyModel _model;
    /// <summary>
    /// The day friends were last fetched for, so a redraw refetches only when the model's day
    /// moves.
    /// </summary>
    private int? _friendsDay;
    /// <summary>
    /// Cancellation for the friend animation now playing. Non-null means a show owns the trail
    /// stage.
    /// </summary>
    private CancellationTokenSource _show;
    /// <summary>
    /// Builds the friends body now on screen, kept so FriendsChanged can rebuild it inside the open
    /// sheet. Null for any other sheet.
    /// </summary>
    private Func<UIElement> _friendsBody;

    /// <summary>Journey needs the store for the facts and the account for the signed-in gate.</summary>
    public JourneyPage(JourneyStore store, Account account, Action signIn,
        Action openGarden, Action openShop, Action openLearn) {
        _store = store; _account = account; _signIn = signIn;
        _openGarden = openGarden; _openShop = openShop; _openLearn = openLearn;
        _root.Children.Add(_page);
        _root.Children.Add(_tossLayer);
        Content = _root;
        // The store handler is attached here, but the friends handler waits for Loaded and is
        // detached on Unloaded.
        _friends = FriendsLink.For(account);
        _store.Changed += Draw;
        Loaded += (_, _) => {
            _friends.Changed += FriendsChanged;
            FriendsChanged();
        };
        // Unloading cancels any friend show, detaches the toss frame handler and calls Leave on
        // the collects, so nothing keeps drawing into a detached page.
        Unloaded += (_, _) => { _store.Changed -= Draw; _friends.Changed -= FriendsChanged;
            EndShow(); EndToss(); _store.Collects.Leave(); };
        // Stacking the columns matches what a narrow window gets.
        SizeChanged += (_, e) => { var c = e.NewSize.Width < 700; if (_compact != c) Draw(); };
        // Ctrl+Up scrolls the trail back to today. The accelerator is hidden so no tooltip
        // advertises it, and it does nothing while no trail exists.
        var today = new KeyboardAccelerator { Key = VirtualKey.Up, Modifiers = VirtualKeyModifiers.Control };
        today.Invoked += (_, e) => { e.Handled = true; _trail?.GoToToday(true); };
        KeyboardAccelerators.Add(today);
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // Draws at once from whatever the store holds, then refreshes without awaiting. The result
        // arrives later through Changed.
        Draw();
        _ = _store.RefreshAsync();
    }

    /// <summary>
    /// Rebuilds the whole page from scratch, and most state changes end up here. The gates run in a
    /// fixed order: the sign-in card when signed out and not onboard, then the reading line until
    /// the store has loaded, and only after both are facts read.
    /// </summary>
    private void Draw() {
        if (!_account.SignedIn && !JourneyStore.OnBoard) {
            // Nulling the trail makes ShowFriends, TryPlay and the keyboard shortcut all stand
            // down while a gate card is up.
            _trail = null;
            _page.Content = Kit.Page(Lang.T("Journey"), Kit.Card(Kit.Stack(14,
                Kit.Text(Lang.T("Sign in to walk your journey"), "SXTitle"),
                Kit.Text(Lang.T("Your days, Ember’s chapters and today’s pledge follow your CalneTo account on every device."), "SXBody"),
                Kit.Primary(Lang.T("Sign in"), (_, _) => _signIn())), "SXBrandWashBrush", "SXBrandTintBrush"));
            return;
        }
        if (!_store.Loaded) {
            // Registering with nothing on screen reads as frozen, not as busy — one quiet line until facts arrive.
            _trail = null;
            _page.Content = Kit.Page(Lang.T("Journey"), Kit.Card(Kit.Text(Lang.T("Reading your journey…"), "SXBody")));
            return;
        }
        var now = JourneyStore.Now();
        var facts = _store.Facts(now);
        var model = JourneyLogic.Model(facts);
        // ActualWidth is 0 before layout and counts as wide. For example, a window first measured
        // at 650 is drawn wide, then redrawn compact when SizeChanged reports the width.
        var compact = ActualWidth > 0 && ActualWidth < 700;
        _compact = compact;
        var scrollTo = _trail?.Offset;       // keep the reader where they were while money arrives
        EndShow();                            // the next read decides whether another plays
        _model = model;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var headStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _friendsChip = new ContentControl { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
        headStack.Children.Add(_friendsChip);
        // The coin chip exists only when the store reports a balance. ShowBalance finds its label
        // through Tag, so with no chip every balance update does nothing.
        _chip = _store.Coins() is { } coins ? PanelKit.CoinChip(coins, _openShop) : null;
        if (_chip != null) headStack.Children.Add(_chip);
        // Row references from the discarded panel are dropped before DayPath refills them. Until
        // then, From falls back to the bottom centre.
        _slots.Clear();
        headStack.Children.Add(PanelKit.GardenButton(_openGarden));
        var head = Kit.Header(Lang.T("Journey"), null, null, headStack);
        head.Margin = new Thickness(32, 4, 32, 20);
        root.Children.Add(head);

        var body = new Grid { ColumnSpacing = 28, Padding = new Thickness(32, 0, 32, 0) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Wide windows get a fixed 360-pixel column for the panel; compact windows keep a single
        // column.
        if (!compact) body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        // StartAt carries the old scroll offset into the fresh trail. Settled calls TryPlay, so
        // friend animations wait until the trail comes to rest.
        _trail = new TrailView(model, OpenChapter, OpenStop) { StartAt = scrollTo };
        AutomationProperties.SetName(_trail, Lang.T("Your journey"));
        _trail.Settled += TryPlay;

        ShowFriends();
        // Friends are refetched only when the day moves, not on every redraw. The task is not
        // awaited, and its data lands through FriendsChanged.
        if (_friendsDay != model.Day) { _friendsDay = model.Day; _friends.RefreshAsync(model.Day); }

        // A compact window with dailies puts the strip under the trail in a second row. A compact
        // window without dailies shows the trail alone, and a wide one puts the panel beside it.
        if (compact && model.Dailies) {
            var left = new Grid();
            left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            left.Children.Add(_trail);
            var strip = PanelKit.Strip(model.Strip, model.Coins is not null, OpenNext, OpenCheckIn);
            Grid.SetRow(strip, 1);
            left.Children.Add(strip);
            body.Children.Add(left);
        } else {
            body.Children.Add(_trail);
        }
        if (!compact) {
            var panel = Panel(facts, model);
            Grid.SetColumn(panel, 1);
            body.Children.Add(panel);
        }
        _page.Content = root;
        // The stage-up sheet shows at most once per page instance and never over another sheet.
        // Its close callback records it as seen before closing, and CloseSheet's redraw then skips
        // it because the flag is already set.
        if (!_stageUpShown && _sheet == null
            && _store.StageUpDue(now) is { } show) {
            _stageUpShown = true;
            ShowSheet(JourneySheet.StageUp(show, () => { _store.StageUpSeen(show); CloseSheet(); },
                Waving(show)));
        }
        // Runs last so the toss reads the chip and slot rows this draw has just built.
        Collect(now);
    }

    /// <summary>
    /// Builds the side column: a heading for the streak day, then either the day path or a
    /// no-streak card, then the stops. It has its own scroller, so it scrolls apart from the trail.
    /// </summary>
    private FrameworkElement Panel(JourneyFacts facts, JourneyModel model) {
        var stack = new StackPanel { Padding = new Thickness(0, 0, 0, 32) };
        var over = Kit.Overline(JourneyPanel.Title(facts.StreakDay));
        over.Foreground = Theme.Get("SXText3Brush");
        over.Margin = new Thickness(4, 0, 4, 12);
        AutomationProperties.SetHeadingLevel(over, AutomationHeadingLevel.Level2);
        stack.Children.Add(over);
        if (model.Dailies)
            stack.Children.Add(DayPath(model.Strip, _store.Earning ? facts.RulesInForce : null));
        else {
            var card = new Grid { ColumnSpacing = 14 };
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            card.Children.Add(PanelKit.Node(DayNodeState.Next, TrailIcon.Flag));
            var line = Kit.Text(JourneyPanel.Copy.NoStreak, "SXBody", "SXText2Brush");
            line.TextWrapping = TextWrapping.Wrap;
            line.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(line, 1);
            card.Children.Add(line);
            stack.Children.Add(PanelKit.Surface(card, new Thickness(18)));
        }
        // The stops sit below the day panel, not beside the trail — one place for quests, not a second strip of trail.
        var stops = Stops(model);
        stops.Margin = new Thickness(0, 20, 0, 0);
        stack.Children.Add(stops);
        var scroll = new ScrollViewer {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Disabled,
            IsTabStop = false
        };
        AutomationProperties.SetName(scroll, JourneyPanel.Copy.TodayOnJourney);
        return scroll;
    }

    /// <summary>The day spelled out as a path, with the golden step last when there is one.</summary>
    private FrameworkElement DayPath(Strip s, CoinRules pays) {
        // Rows and glyphs line up index for index. A golden step adds one more glyph, so the last
        // row still gets a link drawn to it.
        var rows = JourneyPanel.Rows(s, pays);
        var golden = JourneyPanel.GoldenStepOf(s, pays);
        var glyphs = rows.Select(r => JourneyPanel.Node(r.Slot)).ToList();
        if (golden != null) glyphs.Add(golden.Earned ? DayNodeState.Golden : DayNodeState.Gold);

        var list = new StackPanel { Spacing = 14 };
        for (var i = 0; i < rows.Count; i++) {
            var row = rows[i];
            Button act = null;
            // A row gets a button only when it has a key and its kind's switch is on. Pledge rows
            // always qualify, learn rows need LearnBuilt, and every other kind needs
            // CheckInSheetBuilt.
            if (row.Key is { } key && (row.Kind switch {
                JourneyPanel.Kind.Pledge => true,
                JourneyPanel.Kind.Read => LearnBuilt,
                _ => CheckInSheetBuilt
            })) {
                var kind = row.Kind;
                act = PanelKit.Key(key, row.Slot is Core.Journey.Slot.Next, () => Act(kind), row.Help);
            }
            var state = glyphs[i];
            // Each step links to the next glyph. With three rows and a golden step the third row
            // still gets a link; the final glyph gets none.
            DayLink? link = i + 1 < glyphs.Count ? JourneyPanel.Link(state, glyphs[i + 1]) : null;
            var step = PanelKit.Step(state, row.Icon, row.Title, row.Line,
                Theme.Get(row.Slot is Core.Journey.Slot.Done ? "SXLeafInkBrush" : "SXText3Brush"),
                Theme.Get("SXTextBrush"), link, act);
            // Every kind other than pledge and check-in lands in slot 2, so if two such rows
            // appear, the later one wins.
            _slots[row.Kind is JourneyPanel.Kind.Pledge ? 0
                : row.Kind is JourneyPanel.Kind.CheckIn ? 1 : 2] = step;
            list.Children.Add(step);
        }
        if (golden != null)
            list.Children.Add(PanelKit.Step(golden.Earned ? DayNodeState.Golden : DayNodeState.Gold,
                TrailIcon.Star, golden.Title, golden.Line,
                Theme.Get(golden.Earned ? "SXSunInkBrush" : "SXText2Brush"), Theme.Get("SXSunInkBrush"), null, null));
        return PanelKit.Surface(list, new Thickness(18, 14, 18, 14));
    }

    /// <summary>
    /// Routes a row's button to its sheet or to the learn callback. Kinds not listed do nothing.
    /// </summary>
    private void Act(JourneyPanel.Kind kind) {
        switch (kind) {
            case JourneyPanel.Kind.Pledge: OpenPledge(); break;
            case JourneyPanel.Kind.CheckIn: OpenCheckIn(); break;
            case JourneyPanel.Kind.Read: _openLearn(); break;
        }
    }

    /// <summary>
    /// With no next paying stop, the garden cell stands alone. Otherwise the next stop comes first
    /// and the garden sits beside it, and the stop's mark falls back to a flame at the Ember stage
    /// when the stop carries no stage.
    /// </summary>
    private FrameworkElement Stops(JourneyModel model) {
        var next = JourneyPanel.NextPay(model);
        var yard = PanelKit.Cell(JourneyPanel.Copy.OpenGarden,
            _store.Garden is { } glance ? JourneyPanel.GardenLine(glance) : null,
            Art.Pot(30), _openGarden);
        if (next == null) return PanelKit.CellPair(yard, null);
        var mark = next.Kind switch {
            Stop.Chest => Art.Chest(30),
            Stop.Badge => Art.Glyph(TrailIcon.Medal, 26, 2.3, Theme.Get("SXSunInkBrush")),
            _ => TodayKit.Flame(next.Stage ?? EmberStage.Glow, 28)
        };
        return PanelKit.CellPair(PanelKit.Cell(next.Title, next.Line, mark, null), yard);
    }

    /// <summary>
    /// A late check-in reuses the check-in sheet too; other values do nothing.
    /// </summary>
    private void OpenNext(Core.Journey.Next next) {
        switch (next) {
            case Core.Journey.Next.Pledge: OpenPledge(); break;
            case Core.Journey.Next.CheckIn: case Core.Journey.Next.CheckInLate: case Core.Journey.Next.CheckInLater: OpenCheckIn(); break;
            case Core.Journey.Next.Read: _openLearn(); break;
        }
    }

    /// <summary>This morning's explicit pledge. The cost reads the rule in force, never a constant.</summary>
    public void OpenPledge() {
        var now = JourneyStore.Now();
        var facts = _store.Facts(now);
        if (facts.Pledged || _sheet != null) return;         // the panel carries it, and a sheet never stacks
        // The price is null whenever the store is not earning; otherwise it comes from the rules
        // in force at this moment.
        int? price = _store.Earning ? facts.RulesInForce.Pledge : null;
        // A missing streak day counts as day 0 for the stage lookup, and both close callbacks
        // simply close the sheet.
        ShowSheet(PledgeSheet.Make(facts.StreakDay, EmberStages.ForDay(facts.StreakDay.GetValueOrDefault()),
            price, _store.Pledge, CloseSheet, CloseSheet));
    }

    /// <summary>Tonight's three questions.</summary>
    public void OpenCheckIn() => OpenCheckIn(null);

    /// <summary>
    /// Passes pick through to the sheet, and the public overload always passes null. Returns null
    /// when a sheet is already open or the check-in is no longer asked; otherwise returns the sheet
    /// it opened.
    /// </summary>
    private CheckInSheet OpenCheckIn(bool? pick) {
        if (!CheckInSheetBuilt || _sheet != null) return null;
        // One timestamp serves the facts, the stored answer, the slip test and the save, so the
        // sheet stays tied to the moment it opened, however long it stays up.
        var opened = JourneyStore.Now();
        var facts = _store.Facts(opened);
        if (!JourneyLogic.CheckInAsk(JourneyLogic.Model(facts).Strip)) return null;   // Ember already let it go
        var stage = EmberStages.ForDay(facts.StreakDay.GetValueOrDefault());
        var check = new CheckInSheet(facts.StreakDay, stage, _store.CheckIn(opened),
            answer => _store.IsNewSlip(answer, opened),
            answer => _store.SaveCheckIn(answer, opened),
            CloseSheet,
            (_, newSlip) => { CloseSheet(); if (newSlip) OpenSlip(); },
            pick);
        ShowSheet(check.Sheet);
        return check;
    }

    /// <summary>
    /// step lets the flow start past its first screen. Each extra step calls Next, and the step
    /// from 2 toggles the late-night trigger first. For example, step 3 runs Next at i=1, then the
    /// toggle and Next at i=2.
    /// </summary>
    private void OpenSlip(int step = 1) {
        var flow = new SlipFlow(_store.SlipFacts(), new SlipFlow.Doors(_store.Slipped, _store.TurnOnAsync, _store.IsOn));
        for (var i = 1; i < step; i++) { if (i == 2) flow.Toggle(SlipTrigger.LateNight); flow.Next(); }
        var slip = new SlipSheet(flow, CloseSheet);
        ShowSheet(slip.Sheet);
    }

    /// <summary>One chapter's beats.</summary>
    private void OpenChapter(Chapter chapter) {
        // Builds the model from current facts instead of reusing _model, so the chapter reads the
        // latest store.
        ShowSheet(JourneySheet.ForChapter(JourneyLogic.Model(_store.Facts(JourneyStore.Now())), chapter, CloseSheet));
    }

    /// <summary>A journey stop's reason for being there, or nothing for a stop it can't say about.</summary>
    private void OpenStop(int day) {
        var s = StopLogic.Stop(day, _store.Facts(JourneyStore.Now()));
        if (s != null) ShowSheet(JourneySheet.ForStop(s, CloseSheet));
    }

    /// <summary>Lays one sheet over the page, below the toss layer; a new sheet replaces the old one.</summary>
    private void ShowSheet(FrameworkElement sheet) {
        // Inserting at the toss layer's index puts the sheet between the page and the coins. For
        // example, children [page, toss] become [page, sheet, toss], so coins fly over sheets.
        if (_sheet != null) _root.Children.Remove(_sheet);
        _sheet = sheet;
        _root.Children.Insert(Math.Min(_root.Children.Count, _root.Children.IndexOf(_tossLayer)), sheet);
    }

    private void CloseSheet() {
        if (_sheet == null) return;
        _root.Children.Remove(_sheet);
        _sheet = null;
        // Dropping the body stops FriendsChanged from rebuilding a sheet that is gone.
        _friendsBody = null;
        Draw();       // picks up anything armed while the sheet sat on top
    }

    /// <summary>
    /// Reports the current collect facts, then either shows the settled balance or starts a toss
    /// for the head of the queue. A run starts only with no sheet open, and only for a daily
    /// collect with a range; any other head is marked done without animating. While a run is
    /// active, each call just repaints the chip at the run's current balance and bump.
    /// </summary>
    private void Collect(DateTimeOffset now) {
        var facts = _store.CollectFacts(now);
        _store.Collects.See(facts);
        if (_run == null) {
            if (_store.Collects.Shown(facts) is { } seen) ShowBalance(seen, 1);
            if (_sheet == null && _store.Collects.Head is { } head) {
                if (head is not Core.Journey.Collect.Daily || _store.Collects.Range(facts) is not { } range) {
                    _store.Collects.Done(head);   // unreconstructible; burn, never keep
                    return;
                }
                _run = new CollectRun(head, range.Item1, range.Item2, EmberView.ReduceMotion);
                _runClock.Restart();
                // Rendering fires once per frame, so OnTossFrame drives the run until the run's
                // length is reached.
                CompositionTarget.Rendering += OnTossFrame;
            }
        }
        if (_run is { } run) ShowBalance(run.Balance(TossTime), run.Bump(TossTime));
    }

    /// <summary>Toss animation clock — milliseconds since the current run began.</summary>
    private long TossTime => _runClock.ElapsedMilliseconds;

    /// <summary>
    /// The chip's label is found through its Tag. A bump of exactly 1 clears the transform, and any
    /// other value scales the chip about its centre; for example, 1.2 grows it by a fifth.
    /// </summary>
    private void ShowBalance(int balance, double bump) {
        if (_chip?.Tag is not TextBlock label) return;
        label.Text = KipWords.Number(balance);
        _chip.RenderTransformOrigin = new Point(0.5, 0.5);
        _chip.RenderTransform = bump == 1 ? null : new ScaleTransform { ScaleX = bump, ScaleY = bump };
    }

    /// <summary>
    /// Repaints the whole toss layer each frame: it clears the layer, then redraws every coin still
    /// in flight and the rising plus label. It stops itself once the page is unloaded or the run is
    /// gone.
    /// </summary>
    private void OnTossFrame(object sender, object e) {
        var run = _run;
        if (run == null || !IsLoaded) { EndToss(); return; }
        var now = TossTime;
        ShowBalance(run.Balance(now), run.Bump(now));
        _tossLayer.Children.Clear();
        // Coins fly only for a daily collect that names a slot, and only while the chip exists;
        // otherwise just the balance counts up.
        if (run.Tosses && _chip != null && run.Collect is Core.Journey.Collect.Daily { Slot: { } slot }) {
            // The target is a point inside the chip, mapped into toss-layer coordinates every
            // frame, so scrolling or resizing mid-run keeps the aim.
            var to = _chip.TransformToVisual(_tossLayer).TransformPoint(new Point(20, 18));
            var from = From(slot);
            for (var i = 0; i < run.Count; i++)
                if (CoinToss.At(i, now, (from.X, from.Y), (to.X, to.Y), run.Launch) is { } c) {
                    var face = Art.Coin(24);
                    face.RenderTransformOrigin = new Point(0.5, 0.5);
                    face.RenderTransform = new ScaleTransform {
                        ScaleX = Math.Max(Math.Abs(c.FlipX), 0.08) * c.Scale, ScaleY = c.Scale
                    };
                    face.Opacity = c.Alpha;
                    // Offsets of 12 centre the 24-pixel coin on its computed point.
                    Canvas.SetLeft(face, c.X - 12); Canvas.SetTop(face, c.Y - 12);
                    _tossLayer.Children.Add(face);
                }
            if (run.Plus(now) is { } rise) {
                var plus = Kit.Fredoka($"+{run.Amount}", 16, "SXSunInkBrush");
                // The label starts 22 pixels below the target and fades as it climbs. At rise 0.5
                // it is half transparent and 7 pixels above its start.
                plus.Opacity = 1 - rise;
                Canvas.SetLeft(plus, to.X - 4); Canvas.SetTop(plus, to.Y + 22 - 14 * rise);
                _tossLayer.Children.Add(plus);
            }
        }
        // The collect is marked done before EndToss, so the following Collect call moves on to the
        // next head.
        if (now >= run.Length) {
            _store.Collects.Done(run.Collect);
            EndToss();
            Collect(JourneyStore.Now());                  // the next one in line may be earned
            TryPlay();                                    // a read that waited for the tosses lands now
        }
    }

    /// <summary>Where a slot's coins launch from — its own row, or the bottom centre when the row is gone.</summary>
    private Point From(int slot) => _slots.TryGetValue(slot, out var e) && e.XamlRoot != null
        ? e.TransformToVisual(_tossLayer).TransformPoint(new Point(16, 26))
        : new Point(_root.ActualWidth / 2, Math.Max(_root.ActualHeight - 60, 0));

    /// <summary>
    /// Also runs with no run active, as on unload. It detaches the frame handler, empties the
    /// layer, and resets the chip at normal size to the shown balance, or 0 when none is shown.
    /// </summary>
    private void EndToss() {
        CompositionTarget.Rendering -= OnTossFrame;
        _run = null;
        _tossLayer.Children.Clear();
        ShowBalance(_store.Collects.Shown(_store.CollectFacts(JourneyStore.Now())) ?? 0, 1);   // the purse balance, once it's here
    }

    /// <summary>
    /// Both bounds read 0 with no model or an empty trail, and FriendsNow and OpenStone pass that
    /// on as it is.
    /// </summary>
    private int FirstDay => _model is { Nodes.Count: > 0 } m ? m.Nodes[0].Day : 0;
    private int LastDay => _model is { Nodes.Count: > 0 } m ? m.Nodes[^1].Day : 0;

    /// <summary>
    /// Friends named in the planned motion, arriving or hopping, are gathered as riding and handed
    /// to TrailFriendsNow.Of with the trail's day bounds. Ordinal comparison matches ids exactly.
    /// </summary>
    private TrailFriendsNow? FriendsNow(JourneyModel model) {
        var planned = _friends.Planned?.Motion;
        var extra = planned?.Arrive ?? System.Array.Empty<string>();
        var travel = planned?.Hops.Select(h => h.Id) ?? System.Array.Empty<string>();
        var riding = new HashSet<string>(extra.Concat(travel), StringComparer.Ordinal);
        return TrailFriendsNow.Of(_friends.State, model.Day, FirstDay, LastDay, riding);
    }

    private TrailView.FriendDoors TrailDoors => new(
        OpenCard, OpenStone, OpenInvite);

    /// <summary>
    /// Does nothing until both a model and a trail exist. The chip is cleared whenever the friends
    /// view is null.
    /// </summary>
    private void ShowFriends() {
        if (_model is not { } model || _trail == null) return;
        var tf = FriendsNow(model);
        _trail.SetFriends(tf, TrailDoors);  // null while loading, or nothing to show — the chip says so too
        if (_friendsChip != null) _friendsChip.Content = tf is null ? null : Chip(tf);
    }

    /// <summary>The crew chip is also how someone asks people to walk along.</summary>
    private Button Chip(TrailFriendsNow tf) => tf is { Lonely: false, Crew: var crew } && crew is not null
        ? FriendsKit.Chip(crew.Faces, KipWords.Number(crew.Walking), FriendsWords.ChipDescription(crew.Walking),
            () => OpenCrew(null, null))
        : FriendsKit.Chip(System.Array.Empty<TrailFriend>(), null, FriendsWords.ChipEmptyDescription, OpenInvite);

    /// <summary>Service data landed. Refresh the friends, redraw an open friends sheet, then try the reveal.</summary>
    private void FriendsChanged() {
        ShowFriends();
        // Only a sheet opened through OpenFriendsSheet has a body to rebuild, and the rebuild goes
        // into that same sheet instead of replacing it.
        if (_friendsBody is { } body && _sheet is JourneySheet js) js.Show(body());
        TryPlay();
    }

    /// <summary>
    /// fromCard decides how a spark goes out. From a card, the sheet closes and SparkAndShow plays
    /// the result on the trail; otherwise the spark is sent and the sheet stays open. The hide and
    /// walking toggles also leave the sheet open, and the other doors close it first.
    /// </summary>
    private FriendsSheets.Doors SheetDoors(bool fromCard) => new(
        id => { if (fromCard) { CloseSheet(); _ = SparkAndShow(id); } else _ = _friends.SparkAsync(id); },
        f => { CloseSheet(); FriendsLink.Profile(f); },
        (id, hidden) => _ = _friends.HideAsync(id, hidden),
        OpenCard,
        on => _ = _friends.SetWalkingAsync(on),
        () => { CloseSheet(); FriendsLink.Community?.Invoke(); },
        () => { CloseSheet(); _signIn(); },
        CloseSheet);

    /// <summary>Open a friends body, remembering it so a landing redraws it.</summary>
    private void OpenFriendsSheet(Func<UIElement> body, string name) {
        if (_sheet != null && _friendsBody == null) return;     // another sheet got there first
        EndShow();                                               // taps beat the landing reveal
        ShowSheet(new JourneySheet(body(), CloseSheet, width: 460, background: JourneyColors.P(0x19171Fu), name: name));
        // Set after ShowSheet, so a friends sheet that replaces another friends sheet keeps its
        // rebuild on landings.
        _friendsBody = body;
    }

    private void OpenCard(TrailFriend f) =>
        OpenFriendsSheet(() => FriendsSheets.Card(f, _friends, SheetDoors(true)), FriendsWords.NameOf(f));

    /// <summary>
    /// day and only narrow the crew to one stone's walkers; both null shows everyone walking. The
    /// body captures the model current at opening and reuses it on every rebuild.
    /// </summary>
    private void OpenCrew(int? day, IReadOnlySet<string> only) {
        if (_model is not { } model) return;
        OpenFriendsSheet(() => FriendsSheets.Crew(day, only, _friends,
            model.Day, model.Stage, SheetDoors(false)),
            day is { } d ? FriendsWords.OnDayTitle(d) : FriendsWords.WalkingTitle);
    }

    private void OpenStone(int day) {
        if (_model is not { } m || FriendsNow(m) is not { } tf) return;
        // A friend with no Day counts as standing on the first day before their stone is compared
        // with the tapped one.
        var here = tf.OnTrail.Where(f => (f.Day ?? FirstDay) is var fd
            && FriendsLogic.StoneOf(fd, FirstDay, LastDay) == day).Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        OpenCrew(day, here);
    }

    private void OpenInvite() => OpenFriendsSheet(
        () => FriendsSheets.Invite(_friends.State.Kind == FriendsKind.Guest, SheetDoors(false)),
        FriendsWords.InviteTitle);

    /// <summary>Whoever joined with this promotion walks up with it — `null` while loading.</summary>
    private FrameworkElement Waving(StageUpShow show) =>
        _friends.Read is { } read ? FriendsSheets.Waving(FriendsLogic.Waving(read.Friends, show.Day, show.Stage)) : null;

    /// <summary>Stop playing and remember nothing — a sheet, a poll, turning the page.</summary>
    private void EndShow() {
        // Cancelling only flags the token. The awaiting TryPlay or SparkAndShow unwinds in its own
        // catch and finally.
        if (_show == null) return;
        _show.Cancel(); _show = null;
    }

    /// <summary>One animation at a time, and only on a settled, unobstructed page: a planned travel first,
    /// otherwise the incoming sparks; after one plays, the next is tried.</summary>
    private async void TryPlay() {
        // Every gate must hold: no show playing, a ready trail, no open sheet, no coin run, a
        // loaded page, and friends to show. A planned motion wins over incoming sparks, and one
        // call never plays both.
        if (_show != null || _trail is not { Ready: true } trail || _sheet != null || _run != null
            || !IsLoaded || _model is not { } model || FriendsNow(model) is not { } tf) return;
        var still = EmberView.ReduceMotion;
        var cancel = new CancellationTokenSource();
        var played = false;
        if (_friends.Planned is { } planned) {
            _show = cancel;
            try {
                await Task.Delay(350, cancel.Token);                // after the settle, only once it holds
                await new FriendsShow(trail, tf, model.Day, still, cancel.Token).Motion(planned);
                if (_show == cancel) _show = null;                   // this read's show is done
                _friends.MotionPlayed(planned);
                played = true;
            } catch (OperationCanceledException) { }
            finally { if (_show == cancel) _show = null; if (_show == null) trail.Stage.Reset(); }
        } else if (_friends.Incoming.Count > 0) {
            _show = cancel;                                          // held from this settle, through the beat
            var got = _friends.Incoming;
            try {
                await Task.Delay(250, cancel.Token);
                await new FriendsShow(trail, tf, model.Day, still, cancel.Token).SparksIn(got);
                if (_show == cancel) _show = null;
                _friends.SparksPlayed(got.Max(s => s.Id));           // max-id, never "clear earlier rows"
                played = true;
            } catch (OperationCanceledException) { }
            finally { if (_show == cancel) _show = null; if (_show == null) trail.Stage.Reset(); }
        }
        // Disposed on every path, including when neither branch played.
        cancel.Dispose();
        // After a successful show, tries again so a motion can be followed by sparks. A cancelled
        // show ends the chain.
        if (played) TryPlay();
    }

    /// <summary>
    /// Sends a spark, then after a pause reports the outcome on the trail stage. It returns early
    /// when there is no last spark or the friend is not in the current read, and again after the
    /// wait if the trail, model or page is gone.
    /// </summary>
    private async Task SparkAndShow(string id) {
        await _friends.SparkAsync(id);
        var r = _friends.LastSpark;
        if (r == null || _friends.Read?.Friends.FirstOrDefault(f => f.Id == r.Id) is not { } covered) return;
        await Task.Delay(420);
        if (_trail is not { Ready: true } trail || _model is not { } model || !IsLoaded) return;
        switch (r.Sent) {
            case SparkSent.Sent or SparkSent.Already:
                trail.Stage.Say(FriendsWords.SparkSentToast(covered.First));
                if (r.Sent == SparkSent.Sent && FriendsNow(model) is { } tf && _show == null && _sheet == null) {
                    // The reveal belongs to the UI, never the link.
                    using var cancel = _show = new CancellationTokenSource();
                    try { await new FriendsShow(trail, tf, model.Day, EmberView.ReduceMotion, cancel.Token).SparkOut(covered); }
                    catch (OperationCanceledException) { }
                    finally { if (_show == cancel) _show = null; }
                }
                break;
            case SparkSent.NoneLeft: trail.Stage.Say(FriendsWords.SparkNoneLeftLine); break;
            case SparkSent.NotFriend: trail.Stage.Say(FriendsWords.SparkNotFriend(covered.First)); break;
            default: trail.Stage.Say(FriendsWords.SparkFailed); break;   // rejected or no route
        }
    }
}
