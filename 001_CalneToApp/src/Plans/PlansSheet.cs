/*
 * Builds a modal sheet over the app that compares the free and Warrior tiers, lets the user pick a
 * billing period, starts checkout through a WebSeller, and then shows a face for checking, waiting
 * on payment, thanks, paused stores, member status or sign-in. Every change of state leads to
 * Draw. Draw asks PlansPage.Of which face the account, the seller and a few flags kept here call
 * for, and rebuilds the body only as far as needed. The async handlers turn a seller outcome into
 * those flags and then call Draw. Closing is handed to PlansDoors, and Leaving must run before the
 * sheet goes so that a shown thanks is settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.FirstRun;
using CalneTo.App.Learn;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.App.SleepMode;
using CalneTo.App.You;
using CalneTo.Core.Billing;
using CalneTo.Core.Journey;
using CalneTo.Core.Kip;
using CalneTo.Core.Languages;
using CalneTo.Core.SleepMode;

namespace CalneTo.App.Plans;

/// <summary>
/// /plans inside the app: Free against Warrior, the tiers, the checkout
/// wait, the thanks, the paused stores, the member's status and signing in.
/// Picking a tier opens the web checkout. Escape and a tap outside the card
/// step back out of sign-in, or close the sheet.
/// </summary>
internal sealed class PlansSheet : Grid
{
    /// <summary>
    /// The card's fixed width and the spacing steps used across every face; L also sets the card's
    /// margin and corner radius and the top height of the device strip.
    /// </summary>
    private const double Wide_ = 680, Xs = 8, S = 12, M = 16, L = 24;
    /// <summary>
    /// The one slot every face is put into; Draw replaces its child and never adds a second one.
    /// </summary>
    private readonly Border _body = new();   // Checking, each page, Thanks.
    /// <summary>
    /// Maps each period to the button drawn for it, so that a redraw can give the focus back to the
    /// card that was just clicked; Cards clears it on every rebuild, so it only ever holds buttons
    /// that are on screen.
    /// </summary>
    private readonly Dictionary<CalneTo.Core.Billing.Period, Button> _cards = new();

    /// <summary>
    /// Supplies the offers, the busy, waiting and landed state, and every buy, reopen, check and
    /// manage call.
    /// </summary>
    private readonly WebSeller _seller;
    /// <summary>
    /// Read for the member's standing, sign-in state and email; refreshed after a manage step or a
    /// sign-in.
    /// </summary>
    private readonly Account _account;
    /// <summary>
    /// The id of the compare row to highlight; Compare matches it against each row's Id.
    /// </summary>
    private readonly string? _marked;
    /// <summary>
    /// The exits the sheet can take: close, contact, set a lock.
    /// </summary>
    private readonly PlansDoors _doors;
    private readonly Border _card;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// The period the Buy button and the third paused step use; it starts as the enum's default
    /// until a card is clicked.
    /// </summary>
    private Period _chosen;
    /// <summary>
    /// The notice shown over the cards or on the waiting face; cleared at the start of every buy,
    /// reopen and card click.
    /// </summary>
    private PlansNote _note;
    /// <summary>
    /// Set only from a Paused outcome; while it is not null, PlansPage.Of gets the stores to show.
    /// </summary>
    private IReadOnlyList<StoreLink>? _pausedShown;
    private bool _signingIn;                  // the sign-in page, in the sheet
    private bool _thankHere;                  // /plans?plan=thank met this session
    private bool _manageFailed;               // the last Manage attempt did not reach Stripe
    private PlansPageKind? _shownKind;        // what is drawn now; the card is redrawn only when this changes
    private SignInOptions? _signIn;           // the sign-in options, kept while the sign-in page is shown
    private readonly Border _emberSlot;       // sits at the card's top edge
    private readonly RigView _ember;
    /// <summary>
    /// The two corner buttons of the strip; Draw decides which of them is visible for each face.
    /// </summary>
    private readonly Button _close, _back;
    private bool _focusChosen;           // a card was picked, so the focus CAME from it and must return to it

    /// <summary>
    /// Wires the veil, card and strip, draws once, and starts the seller's load without waiting for
    /// it, so the first face comes from whatever the seller holds at that moment.
    /// </summary>
    public PlansSheet(WebSeller seller, Account account, string? marked, PlansDoors doors)
    {
        _seller = seller;
        _account = account;
        _marked = marked;
        _doors = doors;

        // The veil over the whole app; a tap on it is Escape.
        var veil = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x66, 0, 0, 0)) };
        // The card is a sibling of the veil, not its child, so taps on the card never bubble into
        // this handler; only a tap on the dim area outside counts.
        veil.Tapped += (_, _) => Escape();
        // Added first, so the card added later sits above it in the Grid's z-order.
        Children.Add(veil);

        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // The character at the card's top; ShowEmber resizes it or hides it on every face change.
        _ember = new RigView(new RigView.Spec(EmberStage.Beacon, "happy",
            new RigLook().With("back", "cape"), (-12, -8, 284, 284), false, true))
        { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _emberSlot = new Border { HorizontalAlignment = HorizontalAlignment.Center, Child = _ember };
        var content = new StackPanel { Spacing = M, Margin = new Thickness(L) };
        content.Children.Add(_emberSlot);
        content.Children.Add(_body);
        _scroll.Content = content;

        // The close goes on the sheet itself, top corner.
        _close = Corner("\uE711", PlansWords.NotNow, () => _doors.Close(), HorizontalAlignment.Right);
        ToolTipService.SetToolTip(_close, PlansWords.Close);
        // The way back from sign-in, the other top corner.
        _back = Corner(Lang.RightToLeft ? "\uE76C" : "\uE76B", PlansWords.Title, () => { _signingIn = false; Draw(); }, HorizontalAlignment.Left);
        // The scroll view and both corner buttons share one Grid cell, so the buttons stay pinned
        // over the content as it scrolls.
        var strip = new Grid();
        strip.Children.Add(_scroll);
        strip.Children.Add(_close);
        strip.Children.Add(_back);

        _card = new Border
        {
            Width = Wide_,
            Margin = new Thickness(L),
            Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(L),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = strip,
        };
        Children.Add(_card);

        // The Escape key does what a tap on the veil does.
        KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Escape) { e.Handled = true; Escape(); } };

        AutomationProperties.SetName(this, PlansWords.Title);
        // Focus is placed only once the tree is loaded, because before then no element can take
        // it.
        Loaded += (_, _) => FocusFirst();
        // Draw must run before LoadAsync begins, so the sheet has a face at once even while the
        // load is still pending; LoadAsync does not redraw on its own.
        Draw();
        LoadAsync();
    }

    /// <summary>The reminder is settled before the sheet is ever stopped or redrawn: a navigation never comes back.</summary>
    public void Leaving() { if (_shownKind == PlansPageKind.Thanks) FinishThanks(); }

    /// <summary>The whole face is drawn again, as if it had changed.</summary>
    public void Redraw()
    {
        // Forgetting the shown kind makes Draw treat the face as new: it resets the scroll, moves
        // the focus, and rebuilds even the sign-in options.
        _shownKind = null;
        Draw();
    }

    /// <summary>
    /// Runs unawaited from the constructor, so every failure must be caught here; a failed load is
    /// passed to AppErrors and the sheet stays on whatever face it has.
    /// </summary>
    private async Task LoadAsync()
    {
        try { await _seller.LoadAsync(); }
        catch (Exception e) { AppErrors.Note(e); }
    }

    // ---- behaviour ------------------------------------------------------

    /// <summary>
    /// Escape, which is Not now. Out of sign-in it is not a door that shuts:
    /// it is the sheet, one step back, to what was being asked before.
    /// </summary>
    private void Escape()
    {
        // Inside sign-in, Escape and a veil tap only return to the face beneath; a second press
        // then closes.
        if (_signingIn) { _signingIn = false; Draw(); return; }
        _doors.Close();
    }

    // ---- the faces --------------------------------------------------------

    /// <summary>What is said now, with signing in set aside; a member has nothing to sign in to.</summary>
    private PlansPage Page => PlansPage.Of(_account.SignedIn ? _account.Standing : WarriorStanding.Free, _seller.Waiting, _seller.Landed || _thankHere, _pausedShown, _signingIn && !Member);

    /// <summary>Draws the current face. A face that did not change keeps its scroll and its focus, and the sign-in face is not rebuilt.</summary>
    public void Draw()
    {
        // A theme change repaints the card itself; the faces after it follow.
        _card.Background = Theme.Get("SXSurfaceBrush");
        _card.BorderBrush = Theme.Get("SXLineBrush");
        // Settled before Page is read, so the flag and the face agree; otherwise a member would
        // keep a dead sign-in flag that could surface later.
        if (_signingIn && Member) _signingIn = false;           // a member has no sign-in page
        // Only the Offline notice depends on the standing; it is dropped here, so a buyer
        // who has just become a Warrior no longer sees it.
        if (_account.Standing.IsWarrior && _note == PlansNote.Offline) _note = PlansNote.None;  // the standing arrived, so the notice goes
        var page = Page;

        // Example: clicking a card changes _chosen but leaves the kind at Plans, so redraw is
        // false; the body is rebuilt below, while the scroll and focus steps take their quieter
        // branch.
        var redraw = _shownKind is null || page.Kind != _shownKind;
        // The sign-in face is left alone while it stays shown, so the options
        // under the reader's hand are not rebuilt.
        if (!redraw && page.Kind == PlansPageKind.SignIn) return;
        _shownKind = page.Kind;
        // Dropping the options when another face shows means the next visit to sign-in builds
        // fresh ones.
        if (page.Kind != PlansPageKind.SignIn) _signIn = null;
        // The ember's size per face, with a disc behind it on the thanks.
        var (emberSize, emberDisc) = page.Kind switch
        {
            PlansPageKind.Checking or PlansPageKind.CheckFailed or PlansPageKind.Plans => (66.0, false),
            PlansPageKind.Thanks => (130.0, true),
            PlansPageKind.Status => (96.0, false),
            PlansPageKind.SignIn => (84.0, false),
            _ => (0.0, false),
        };
        ShowEmber(emberSize, emberDisc);
        // Only the tiers and the waiting face offer the corner close; the other faces have their
        // own Not now or Done buttons.
        _close.Visibility = page.Kind is PlansPageKind.Plans or PlansPageKind.Waiting ? Visibility.Visible : Visibility.Collapsed;
        _back.Visibility = page.Kind == PlansPageKind.SignIn ? Visibility.Visible : Visibility.Collapsed;
        // The strip sits above the card: its buttons stay whole while the
        // faces scroll under them, so their fills are painted here.
        foreach (var corner in new Button[] { _close, _back })
        {
            corner.Background = Theme.Get("SXSunkBrush");
            if (corner.Content is FontIcon icon) icon.Foreground = Theme.Get("SXText2Brush");
        }
        FrameworkElement body;
        switch (page.Kind)
        {
            case PlansPageKind.Checking: body = Checking(false); break;
            case PlansPageKind.CheckFailed: body = Checking(true); break;
            // Wait and Held are taken as non-null for these kinds; PlansPage.Of is relied on to
            // fill them.
            case PlansPageKind.Waiting: body = Waiting(page.Wait!); break;
            // A null store list is drawn as an empty one, which leaves out the row of store
            // buttons.
            case PlansPageKind.Paused: body = Paused(page.Stores ?? Array.Empty<StoreLink>()); break;
            case PlansPageKind.Thanks: body = Thanks(); break;
            case PlansPageKind.Status: body = Status(page.Held!); break;
            case PlansPageKind.SignIn: body = SignIn(); break;
            default: body = Plans(); break;
        }
        _body.Child = body;
        if (redraw)
        {
            // A page that changed goes back to its top.
            _scroll.ChangeView(null, 0, null, disableAnimation: true);
            // Queued at low priority, so the new body is in the tree and laid out before the first
            // focusable control is looked for.
            DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, FocusFirst);
        }
        else if (_focusChosen && _cards.TryGetValue(_chosen, out var card))
        {
            // The card that was picked gets the focus back after the cards were rebuilt.
            DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, () => card.Focus(FocusState.Keyboard));
        }
        // Cleared on every path, so a later redraw that was not set off by a card click never
        // moves the focus.
        _focusChosen = false;
    }

    /// <summary>The first focusable control in the card takes the focus.</summary>
    private void FocusFirst()
    {
        // Only a Control can take focus this way; if the first focusable element is not one, the
        // focus stays where it was.
        if (FocusManager.FindFirstFocusableElement(_card) is Control c) c.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Read again on every use, so each face sees the seller's current offers.
    /// </summary>
    private IReadOnlyList<PlanOffer> Offers => _seller.Offers();
    /// <summary>
    /// Falls back to the first offer when none has the chosen period; Offers[0] needs at least one
    /// offer to exist.
    /// </summary>
    private PlanOffer Current => Offers.FirstOrDefault(o => o.Period == _chosen) ?? Offers[0];

    /// <summary>A member has no use for signing in again.</summary>
    private bool Member => _account.SignedIn && _account.User is { IsGuest: false };

    private FrameworkElement Plans()
    {
        var outer = new StackPanel { Spacing = M, Children = { Head(), Compare() } };

        var needs = new StackPanel { Spacing = S };
        // An explicit note outranks the timer. Example: after a failed buy with an overdue wait,
        // the Failed notice shows and the write-to-us button does not.
        var note = _note != PlansNote.None ? _note
            : _seller.Waiting is { Overdue: true } ? PlansNote.Overdue   // the timer's verdict
            : PlansNote.None;
        if (note != PlansNote.None) needs.Children.Add(NoteLine(note));
        // Only the overdue notice comes with a way to reach a person.
        if (note == PlansNote.Overdue)
        {
            var write = ShopKit.Sx(PlansWords.WriteToUs, ShopKit.Look.Ghost, _doors.Contact, small: true);
            write.HorizontalAlignment = HorizontalAlignment.Left;
            needs.Children.Add(write);
        }

        needs.Children.Add(Cards());
        outer.Children.Add(needs);
        outer.Children.Add(BuyButton());
        outer.Children.Add(Foot());
        return outer;
    }

    /// <summary>The overlaid round button, the same in both corners.</summary>
    /// <param name="glyph">The close X, or the arrow back.</param>
    private static Button Corner(string glyph, string name, Action action, HorizontalAlignment side)
    {
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
            HorizontalAlignment = side, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(S),
            Background = Theme.Get("SXSunkBrush"),
            Content = ShopKit.Glyph(glyph, S, Theme.Get("SXText2Brush"), true),
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    // ---- head ------------------------------------------------------------

    private FrameworkElement Head()
    {
        // The title, its line, and the strip of devices under them.
        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Marked as the level-one heading, so screen readers can jump to it.
        var title = Centered(Kit.Text(PlansWords.Title, "SXDisplay", "SXTextBrush"));
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        stack.Children.Add(title);
        stack.Children.Add(Centered(Kit.Text(PlansWords.Line, "SXBody", "SXText2Brush")));

        var marks = PlatformMarks();
        marks.Margin = new Thickness(0, 8, 0, 0);
        stack.Children.Add(marks);
        return stack;
    }

    /// <summary>
    /// The ember at the card's crown, at the face's size; hidden where the
    /// size is none.
    /// </summary>
    private void ShowEmber(double size, bool disc)
    {
        // A size of 0 or less collapses the slot, which also drops its Spacing gap in the stack
        // above.
        _emberSlot.Visibility = size > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (size <= 0) return;
        _ember.Width = _ember.Height = size;
        // With a disc the slot is fixed at 178 with a radius of half that, a circle. Example: on
        // Thanks, the 130 ember sits inside the 178 tinted disc.
        _emberSlot.Width = _emberSlot.Height = disc ? 178 : size;
        _emberSlot.CornerRadius = new CornerRadius(disc ? 89 : 0);
        // The background is cleared when there is no disc, so a disc from an earlier face does not
        // linger.
        _emberSlot.Background = disc ? Theme.Get("SXSunTintBrush") : null;
    }

    /// <summary>
    /// The places a member can use the app on, as outline icons with their
    /// names.
    /// </summary>
    private static FrameworkElement PlatformMarks()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = M, HorizontalAlignment = HorizontalAlignment.Center };
        var lead = Kit.Text(PlansWords.EveryDevice, "SXCaption", "SXText3Brush");
        lead.VerticalAlignment = VerticalAlignment.Center;
        strip.Children.Add(lead);
        // Each device is an outline icon and a caption side by side, after a lead caption.
        foreach (var (name, data) in Platforms)
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            item.Children.Add(Outline(data, 18, Theme.Get("SXText2Brush")));
            var label = Kit.Text(name, "SXCaption", "SXText2Brush");
            label.VerticalAlignment = VerticalAlignment.Center;
            item.Children.Add(label);
            strip.Children.Add(item);
        }

        // Read as one: the icons carry no name and Narrator says the strip once, whole.
        AutomationProperties.SetName(strip, PlansWords.EveryDevice + ": " + string.Join(", ", Platforms.Select(p => p.Name)));
        // Shrinks when the card is too narrow, never grows.
        return new Viewbox { Child = strip, StretchDirection = StretchDirection.DownOnly, MaxHeight = L };
    }

    /// <summary>
    /// Outline path data on a 24-unit canvas, fitted in a viewbox.
    /// </summary>
    private static readonly (string Name, string Data)[] Platforms =
    {
        ("Android", "M5,16.5 A7,7 0 0 1 19,16.5 Z M8.4,10.2 L6.8,7.6 M15.6,10.2 L17.2,7.6 M9.6,13.4 L9.6,13.5 M14.4,13.4 L14.4,13.5"),
        ("iPhone", "M8,2.5 H16 A2,2 0 0 1 18,4.5 V19.5 A2,2 0 0 1 16,21.5 H8 A2,2 0 0 1 6,19.5 V4.5 A2,2 0 0 1 8,2.5 Z M11,18.5 H13"),
        ("Mac", "M6,4.5 H18 A1,1 0 0 1 19,5.5 V15.5 H5 V5.5 A1,1 0 0 1 6,4.5 Z M2.5,18.5 H21.5"),
        ("Windows", "M3.5,5.2 L10.5,4.2 V11 H3.5 Z M13,3.9 L20.5,2.8 V11 H13 Z M3.5,13 H10.5 V19.8 L3.5,18.8 Z M13,13 H20.5 V21.2 L13,20.1 Z"),
        ("Chrome", "M22,12 A10,10 0 1 1 2,12 A10,10 0 1 1 22,12 Z M16,12 A4,4 0 1 1 8,12 A4,4 0 1 1 16,12 Z M21.17,8 H12 M3.95,6.06 L8.54,14 M10.88,21.94 L15.46,14"),
    };

    private static FrameworkElement Outline(string data, double size, Brush ink)
    {
        // Pieces.Geometry parses the path data; the round caps and joins keep the thin strokes
        // soft at small sizes.
        var path = new Microsoft.UI.Xaml.Shapes.Path { Data = Pieces.Geometry(data), Stroke = ink, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        // The 24-by-24 grid gives the viewbox the full canvas to scale, so each icon keeps its
        // framing whatever parts of it are drawn.
        var canvas = new Grid { Width = 24, Height = 24, Children = { path } };
        // Example: at size 18, the 24-unit canvas is scaled to three quarters.
        var viewbox = new Viewbox { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAccessibilityView(viewbox, AccessibilityView.Raw);   // the adjacent label word says it
        return viewbox;
    }

    // ---- Compare: Free against Warrior, no payment between them ----------

    private FrameworkElement Compare()
    {
        var grid = new Grid { ColumnSpacing = 8 };
        // Puts an element in a cell and adds it to the grid in a single step; a later Put is drawn
        // above an earlier one in the same cell.
        void Put(FrameworkElement e, int row, int column)
        {
            Grid.SetRow(e, row);
            Grid.SetColumn(e, column);
            grid.Children.Add(e);
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Fixed widths for the two answer columns keep them lined up under their headers, while
        // the feature titles take whatever width is left.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });

        // Row 0 is the header row, so feature rows start at 1.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
        var freeHead = Centered(Kit.Text(PlansWords.Free, "SXLabel", "SXText2Brush"));
        freeHead.VerticalAlignment = VerticalAlignment.Center;
        Put(freeHead, 0, 1);
        Put(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { LearnKit.Crown(13, Theme.Get("SXSunInkBrush"), true), Kit.Text(PlansWords.Warrior, "SXLabel", "SXSunInkBrush") },
        }, 0, 2);

        // One row per feature; the marked feature gets a wash across all
        // three columns, and the grid is named with every row spoken whole.
        var rows = PlansWords.Compare;
        var said = new List<string>();
        for (var item = 0; item < rows.Count; item++)
        {
            var row = rows[item];
            // Shifted by one to clear the header. Example: the first feature, item 0, goes in row
            // 1.
            var r = item + 1;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (row.Id == _marked)
            {
                var wash = new Border
                {
                    Background = Theme.Get("SXBrandTintBrush"),
                    CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(-8, 0, -8, 0),   // wider than the cells
                };
                Grid.SetColumnSpan(wash, 3);
                // Put before the row's cells, so it is drawn beneath them.
                Put(wash, r, 0);
            }

            var thing = Kit.Text(row.Title, "SXCaption", "SXTextBrush");
            thing.VerticalAlignment = VerticalAlignment.Center;
            thing.Margin = new Thickness(0, 4, 0, 4);
            Put(thing, r, 0);
            Put(Answer(row.Free, "SXText3Brush"), r, 1);
            Put(Answer(row.Warrior, "SXSunInkBrush"), r, 2);
            // Example entry: "title: Free <words>, Warrior <words>", where a mark with no words
            // becomes the included or not-included wording.
            said.Add($"{row.Title}: {PlansWords.Free} {Said(row.Free)}, {PlansWords.Warrior} {Said(row.Warrior)}");
        }

        // The entries are joined with ". " into the grid's one spoken name, so a reader hears the
        // whole table without stepping through each cell.
        AutomationProperties.SetName(grid, string.Join(". ", said));

        return grid;

        // The answer as words, for the grid's spoken name.
        static string Said(PlansWords.Mark mark) => mark.Words ?? (mark.Yes ? PlansWords.Included : PlansWords.NotIncluded);
    }

    /// <summary>One answer, whole: a word, a tick, or an en dash for none.</summary>
    private static FrameworkElement Answer(PlansWords.Mark mark, string ink)
    {
        // Words win over Yes; a mark with neither is drawn as an en dash in the muted ink,
        // whatever ink was passed.
        FrameworkElement made = mark.Words is { } word ? Centered(Kit.Text(word, "SXCaption", ink))
            : mark.Yes ? ShopKit.Glyph("\uE73E", 13, Theme.Get(ink), true)
            : Kit.Text("–", "SXCaption", "SXText3Brush");
        made.HorizontalAlignment = HorizontalAlignment.Center;
        made.VerticalAlignment = VerticalAlignment.Center;
        // The small margin keeps the answers from touching the row edges and the wash.
        made.Margin = new Thickness(2, 3, 2, 3);
        return made;
    }

    // ---- tiers ----------------------------------------------------------

    private FrameworkElement Cards()
    {
        // Equal columns give each tier the same weight.
        var grid = new Grid { ColumnSpacing = S, Margin = new Thickness(0, 8, 0, 0) };
        // Rebuilt from scratch every time, so a period whose offer has disappeared leaves no stale
        // button behind.
        _cards.Clear();
        var column = 0;
        // One star column per offer, so two offers split the width in half and three in thirds; no
        // offers give an empty grid.
        foreach (var offer in Offers)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Picked is decided here, when the card is built, and the click handler redraws the
            // whole strip so it is decided again.
            var card = Card(offer, offer.Period == _chosen);
            Grid.SetColumn(card, column++);
            grid.Children.Add(card);
        }
        return grid;
    }

    /// <summary>One tier as a button: its period, price, unit and line, with a saving pill and, when picked, a check.</summary>
    private FrameworkElement Card(PlanOffer offer, bool picked)
    {
        var stack = new StackPanel { Spacing = 2 };
        // The length of the choice, on one line.
        var length = Kit.Text(PlansWords.Period(offer.Period), "SXSubtitle", "SXTextBrush");
        length.TextWrapping = TextWrapping.NoWrap;
        length.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(length);

        var price = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        price.Children.Add(Kit.Fredoka(offer.Price, 28, "SXTextBrush"));
        // The unit sits at the bottom of the figure, not beside its middle.
        var unit = Kit.Text(PlansWords.Unit(offer.Period), "SXBody", "SXText3Brush");
        unit.VerticalAlignment = VerticalAlignment.Bottom;
        unit.Margin = new Thickness(0, 0, 0, 5);
        unit.TextWrapping = TextWrapping.NoWrap;
        price.Children.Add(unit);
        // Shrinks rather than clips when the price is too wide for the card.
        stack.Children.Add(new Viewbox { Child = price, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left });

        stack.Children.Add(Kit.Text(PlansWords.CardLine(offer), "SXCaption", "SXText2Brush"));

        // The face dresses the Border, so the button hosts it whole.
        var face = new Border
        {
            Background = Theme.Get(picked ? "SXBrandWashBrush" : "SXSurfaceBrush"),
            BorderBrush = Theme.Get(picked ? "SXBrandInkBrush" : "SXLineBrush"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(M, 14, M, S),
            Child = stack,
        };
        // The choice itself is a button.
        var host = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face,
            CornerRadius = new CornerRadius(20),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // Example name: the offer spoken in full, then ", " and the saving words when SavePercent
        // has a value; with no saving, only the offer.
        AutomationProperties.SetName(host, PlansWords.Spoken(offer) + (offer.SavePercent is { } p ? ", " + PlansWords.Save(p) : ""));
        // An empty status for cards that are not picked; only the picked card is announced as
        // selected.
        AutomationProperties.SetItemStatus(host, picked ? Lang.T("Selected") : "");
        // Picked is captured at build time, so hover never overwrites the brand border of the
        // chosen card.
        host.PointerEntered += (_, _) => { if (!picked) face.BorderBrush = Theme.Get("SXBrandBrush"); };
        host.PointerExited += (_, _) => { if (!picked) face.BorderBrush = Theme.Get("SXLineBrush"); };
        // Clears any notice, since it belonged to the earlier choice, and sets _focusChosen so
        // Draw gives the focus back to this period's new button.
        host.Click += (_, _) => { _chosen = offer.Period; _note = PlansNote.None; _focusChosen = true; Draw(); };
        // Keyed by period; a later offer with the same period would replace the earlier one in the
        // map.
        _cards[offer.Period] = host;

        // The saving as a pill laid across the card's top edge, hidden from
        // Narrator because the button's name already says it.
        var grid = new Grid();
        grid.Children.Add(host);
        // The host and its overlays share one Grid cell, so the pill and the check sit on top of
        // the button.
        if (offer.SavePercent is { } percent)
        {
            var pill = new Border
            {
                Background = Theme.Get("SXLeafBrush"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 1, 8, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(S, -10, 0, 0),
                IsHitTestVisible = false,               // the choice underneath still takes the tap
                Child = Kit.Nunito(PlansWords.Save(percent), S, FontWeights.Black, "SXTextBrush"),
            };
            ((TextBlock)pill.Child).Foreground = Pieces.Paint(Pieces.Hex(0x19171F, 1));
            // Hidden from the accessibility tree, so the saving is not read twice.
            AutomationProperties.SetAccessibilityView(pill, AccessibilityView.Raw);
            grid.Children.Add(pill);
        }

        // Check on the corner the saving pill does not use, so the two marks
        // never sit on top of each other.
        if (picked)
        {
            var check = new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = Theme.Get("SXBrandBrush"),
                BorderBrush = Theme.Get("SXSurfaceBrush"),   // the card's own, so it reads in the dark palette too
                BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -8, -8, 0),
                IsHitTestVisible = false,
                Child = ShopKit.Glyph("\uE73E", 10, Theme.Get("SXOnBrandBrush"), true),
            };
            AutomationProperties.SetAccessibilityView(check, AccessibilityView.Raw);
            grid.Children.Add(check);
        }

        return grid;
    }

    private FrameworkElement BuyButton()
    {
        // The button, named with the summary it stands over, and the summary
        // in words beneath it.
        var needs = new StackPanel { Spacing = 8 };
        // Read once, so the label and the enabled state agree within this draw.
        var busy = _seller.Busy;
        // While the seller is busy the button shows the one-moment words, and the negated flag is
        // passed in beside it; each click starts a new BuyAsync, which is not awaited.
        var buy = ShopKit.Sx(busy ? FirstRun.SignInWords.OneMoment : PlansWords.GetWarrior, ShopKit.Look.Premium, () => BuyAsync(),
            false, !busy, null, true);
        Wide(buy);
        // The spoken name carries the summary, because the words drawn below the button are a
        // separate element that focus does not reach.
        AutomationProperties.SetName(buy, PlansWords.GetWarrior + ", " + PlansWords.Summary(Current));
        needs.Children.Add(buy);
        needs.Children.Add(Centered(Kit.Text(PlansWords.Summary(Current), "SXBody", "SXText2Brush")));
        return needs;
    }

    // ---- foot: the three documents, by their names -----------------------

    private FrameworkElement Foot()
    {
        var stack = new StackPanel { Spacing = 8, Children = { Centered(Kit.Text(PlansWords.SmallPrint, "SXCaption", "SXText3Brush")) } };
        var mark = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        // Signing in first, for a visitor only; then the legal documents.
        if (!Member) mark.Children.Add(QuietLink(PlansWords.SignInLink, StartSignIn));
        mark.Children.Add(QuietLink(PlansWords.Terms, () => Open(Legal("terms-of-service"))));
        mark.Children.Add(QuietLink(PlansWords.Privacy, () => Open(Legal("privacy-policy"))));
        mark.Children.Add(QuietLink(PlansWords.Refunds, () => Open(Legal("refund-policy"))));
        // Its own fit, so the names shrink together rather than one on its own.
        stack.Children.Add(new Viewbox { Child = mark, StretchDirection = StretchDirection.DownOnly, MaxHeight = 40 });
        return stack;
    }

    /// <summary>A legal page on the web site, in the app's language.</summary>
    private static Uri Legal(string slug) => new("https://legal.example/" + slug + "?hl=" + Uri.EscapeDataString(Lang.Current));

    /// <summary>A document link, styled quiet: the words hold the colour, so
    /// the hover changes their colour.</summary>
    private static Button QuietLink(string text, Action action)
    {
        var words = Kit.Nunito(text, S, FontWeights.ExtraBold, "SXText3Brush");
        var link = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = words,
            Padding = new Thickness(8, 6, 8, 6),
            MinHeight = 32,
            CornerRadius = new CornerRadius(8),
        };
        AutomationProperties.SetName(link, text);
        // Only the words change colour on hover; the button keeps its plain style.
        link.PointerEntered += (_, _) => words.Foreground = Theme.Get("SXBrandInkBrush");
        link.PointerExited += (_, _) => words.Foreground = Theme.Get("SXText3Brush");
        link.Click += (_, _) => action();
        return link;
    }

    // ---- notes ------------------------------------------------------------

    /// <summary>
    /// A note as a callout, its hue and glyph picked by the note.
    /// </summary>
    private static FrameworkElement NoteLine(PlansNote note)
    {
        var words = PlansWords.Note(note);
        // Failed is Brand and Offline is Coral; every other note, Already and Overdue
        // among them, is Sun.
        var hue = note == PlansNote.Failed ? CalloutHue.Brand : note == PlansNote.Offline ? CalloutHue.Coral : CalloutHue.Sun;
        // Failed and Already share the alert glyph, Overdue gets the hourglass, and the rest,
        // Offline among them, get the clock.
        var glyph = note is PlansNote.Failed or PlansNote.Already ? SleepGlyph.Alert : note == PlansNote.Overdue ? SleepGlyph.Hourglass : SleepGlyph.Clock;
        return SleepKit.Callout(new SleepCallout(words, hue, glyph));
    }

    // ---- buying ------------------------------------------------------------

    private async Task BuyAsync()
    {
        // Cleared first, so a notice from the last try never lingers beside the new outcome.
        _note = PlansNote.None;
        BuyOutcome outcome;
        try { outcome = await _seller.BuyAsync(Current.Period); }
        catch (Exception e) { AppErrors.Note(e); outcome = BuyOutcome.Failed; }
        switch (outcome.Kind)
        {
            // A buyer without an account signs in first, in the sheet.
            case BuyKind.SignInFirst: StartSignIn(); return;
            case BuyKind.Offline:
                // A buy that couldn't reach the checkout for want of a connection is flagged Offline;
                // Draw drops it once the standing arrives.
                _note = PlansNote.Offline;
                break;
            // Non-null store lists go to PlansPage.Of, which then shows the paused face; a null
            // list becomes an empty one, so the face still shows.
            case BuyKind.Paused: _pausedShown = outcome.Stores ?? Array.Empty<StoreLink>(); break;
            case BuyKind.AlreadyWarrior: _note = PlansNote.Already; break;
            case BuyKind.Failed: _note = PlansNote.Failed; break;
        }
        // Outcomes not listed here leave the notice clear, and the face is picked again from the
        // seller's state.
        Draw();
    }

    /// <summary>Open again: the same road the Buy uses, no second path.</summary>
    private async Task ReopenAsync()
    {
        // Same reset as BuyAsync; the waiting face shows only Failed or Already from
        // here.
        _note = PlansNote.None;
        BuyOutcome outcome;
        try { outcome = await _seller.ReopenAsync(); }
        catch (Exception e) { AppErrors.Note(e); outcome = BuyOutcome.Failed; }
        // Mirrors BuyAsync's mapping except for Offline, which this path does not handle.
        switch (outcome.Kind)
        {
            case BuyKind.AlreadyWarrior: _note = PlansNote.Already; break;
            case BuyKind.Failed: _note = PlansNote.Failed; break;
            case BuyKind.SignInFirst: StartSignIn(); return;
            case BuyKind.Paused: _pausedShown = outcome.Stores ?? Array.Empty<StoreLink>(); break;
        }
        Draw();
    }

    /// <summary>Card, end or upgrade: Stripe's own page, never a built replica.
    /// The standing is read again after it.</summary>
    private async Task ManageAsync(ManagedAt place)
    {
        // Cleared before the attempt, so an old failure does not show while the new one runs.
        _manageFailed = false;
        ManageKind kind;
        try { kind = await _seller.ManageAsync(place); }
        catch (Exception e) { AppErrors.Note(e); kind = ManageKind.Failed; }
        // Support opens the contact door and still goes on to re-read the standing below.
        if (kind == ManageKind.Support) _doors.Contact();
        _manageFailed = kind == ManageKind.Failed;
        // The standing is read again whatever the manage result, so the status face reflects any
        // change made there.
        await ReadWarriorAsync();
        Draw();
    }

    /// <summary>
    /// A failed refresh is only passed to AppErrors; the caller still redraws with whatever
    /// standing the account holds.
    /// </summary>
    private async Task ReadWarriorAsync()
    {
        try { await _account.RefreshPlanAsync(); }
        catch (Exception e) { AppErrors.Note(e); }
    }

    /// <summary>Opens the link outside the app.</summary>
    private static void Open(Uri url) => PlansLink.OpenAsync(url);

    /// <summary>Records the thanks as seen and stops waiting, before the sheet goes away.</summary>
    private void FinishThanks()
    {
        // Order matters: the local flag and the seller's landed mark are both cleared, so Page no
        // longer asks for Thanks, before the waiting stops.
        _thankHere = false;
        _seller.Thanked();
        _seller.StopWaiting();
    }

    // ---- checking -----------------------------------------------------------

    /// <summary>The face shown while the standing is read.</summary>
    /// <param name="failed">The read failed: the words say so and a "Try again" button is added next to "Not now".</param>
    private FrameworkElement Checking(bool failed)
    {
        var stack = new StackPanel { Spacing = M, Children = { Head() } };
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The ring shows only while checking; a failed read shows just the words.
        if (!failed) line.Children.Add(new ProgressRing { IsActive = true, Width = M, Height = M });
        var words = Kit.Text(failed ? PlansWords.CheckFailed : PlansWords.Checking, "SXBody", "SXText2Brush");
        words.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(words);
        var panel = new Border
        {
            Background = Theme.Get("SXSunkBrush"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(S),
            Child = line,
        };
        // The panel takes its name from the words and is polite-live, so screen readers announce
        // the change from checking to failed.
        AutomationProperties.SetName(panel, words.Text);
        AutomationProperties.SetLiveSetting(panel, AutomationLiveSetting.Polite);
        stack.Children.Add(panel);
        var closes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = S, HorizontalAlignment = HorizontalAlignment.Right };
        closes.Children.Add(ShopKit.Sx(PlansWords.NotNow, ShopKit.Look.Ghost, _doors.Close));
        // The try-again click is not awaited; its handler reads the standing and then redraws.
        if (failed) closes.Children.Add(ShopKit.Sx(PlansWords.TryAgain, ShopKit.Look.Primary, () => TryAgainAsync()));
        stack.Children.Add(closes);
        return stack;
    }

    /// <summary>
    /// Shared by the failed-check button and by sign-in success: read the plan, then redraw,
    /// whatever the read did.
    /// </summary>
    private async Task TryAgainAsync() { await ReadWarriorAsync(); Draw(); }

    // ---- the waiting face: the checkout is open and the payment not yet seen ---

    private FrameworkElement Waiting(CheckoutWait wait)
    {
        var stack = new StackPanel { Spacing = S };
        // A live pill leads, so the reader knows the status is still being watched.
        var livePill = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        livePill.Children.Add(new ProgressRing { IsActive = true, Width = 14, Height = 14 });
        var liveWords = Kit.Text(PlansWords.WaitingPill, "SXLabel", "SXBrandInkBrush");
        liveWords.VerticalAlignment = VerticalAlignment.Center;
        livePill.Children.Add(liveWords);
        var pill = new Border
        {
            Background = Theme.Get("SXBrandWashBrush"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(S, 8, S, 8),
            Child = livePill,
            // Clear of the close button in the corner.
            Margin = new Thickness(0, 0, 36, 0),
        };
        AutomationProperties.SetName(pill, PlansWords.WaitingPill);
        AutomationProperties.SetLiveSetting(pill, AutomationLiveSetting.Polite);
        stack.Children.Add(pill);
        var title = Kit.Text(PlansWords.WaitingTitle, "SXTitle", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        stack.Children.Add(title);
        stack.Children.Add(Kit.Text(PlansWords.WaitingLine, "SXBody", "SXText2Brush"));
        // The proof box appears only when an offer still matches the period being waited on;
        // otherwise it is left out.
        if (Offers.FirstOrDefault(o => o.Period == wait.Period) is { } offer)
        {
            // The crown, the plan and the account the checkout runs under.
            var proof = new Grid { ColumnSpacing = 8 };
            proof.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            proof.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            proof.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            proof.Children.Add(LearnKit.Crown(M, Theme.Get("SXSunBrush"), true));
            var planWords = Kit.Text(PlansWords.WaitingPlan(offer), "SXLabel", "SXTextBrush");
            planWords.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(planWords, 1);
            proof.Children.Add(planWords);
            // Shown only for a non-empty email; a guest or a user with no address gets no third
            // column.
            if (_account.User?.Email is { Length: > 0 } mail)
            {
                // One line, cut with an ellipsis when too long.
                var shown = Kit.Text(mail, "SXCaption", "SXText3Brush");
                shown.TextWrapping = TextWrapping.NoWrap;
                shown.TextTrimming = TextTrimming.CharacterEllipsis;
                // Held at 260, so a long address is trimmed and never pushes the plan words out.
                shown.MaxWidth = 260;
                shown.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(shown, 2);
                proof.Children.Add(shown);
            }
            stack.Children.Add(new Border
            {
                BorderBrush = Theme.Get("SXLineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(S),
                Child = proof,
            });
        }
        // What Open again ran into, if anything.
        var note = _note;
        // Only the outcomes Open again can cause are shown here; Overdue and Offline belong to
        // the tiers face.
        if (note == PlansNote.Failed || note == PlansNote.Already)
            stack.Children.Add(NoteLine(note));
        // Disabled with the one-moment words while the seller is busy, as on the Buy button.
        var reopen = ShopKit.Sx(_seller.Busy ? FirstRun.SignInWords.OneMoment : PlansWords.OpenAgain, ShopKit.Look.Primary, () => ReopenAsync(), false, !_seller.Busy);
        stack.Children.Add(Wide(reopen));
        // Stops the seller waiting and redraws, so the face is chosen again from the seller's
        // state rather than forced back here.
        stack.Children.Add(Wide(ShopKit.Sx(PlansWords.PickAnother, ShopKit.Look.Secondary, () => { _note = PlansNote.None; _seller.StopWaiting(); Draw(); })));

        // Below a hairline: checking again, writing to us, and the receipt line.
        stack.Children.Add(LearnKit.Hairline("SXLineSoftBrush"));
        stack.Children.Add(Kit.Text(PlansWords.StillWaiting, "SXCaption", "SXText3Brush"));
        var askAgain = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        askAgain.Children.Add(ShopKit.Sx(PlansWords.CheckAgain, ShopKit.Look.Ghost, () => CheckAgainAsync(), small: true));
        askAgain.Children.Add(ShopKit.Sx(PlansWords.WriteToUs, ShopKit.Look.Ghost, _doors.Contact, small: true));
        stack.Children.Add(askAgain);
        stack.Children.Add(Kit.Text(PlansWords.Receipt, "SXCaption", "SXText3Brush"));
        return stack;
    }

    private async Task CheckAgainAsync()
    {
        // Errors are only passed to AppErrors; the face is redrawn either way with whatever the
        // seller now holds.
        try { await _seller.CheckAsync(); }
        catch (Exception e) { AppErrors.Note(e); }
        Draw();
    }

    // ---- the success face: /plans?plan=thank ------------------------------

    private FrameworkElement Thanks()
    {
        var stack = new StackPanel { Spacing = S, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The overline words are upper-cased with the invariant culture, so the result does not
        // change with the machine's locale.
        stack.Children.Add(Centered(Kit.Text(PlansWords.Received.ToUpperInvariant(), "SXOverline", "SXSunInkBrush")));
        var title = Centered(Kit.Text(PlansWords.ThanksTitle, "SXHeadline", "SXTextBrush"));
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        // Assertive, so the title is announced at once when the thanks face appears.
        AutomationProperties.SetLiveSetting(title, AutomationLiveSetting.Assertive);
        stack.Children.Add(title);
        var line = Centered(Kit.Text(PlansWords.ThanksLine, "SXBody", "SXText2Brush"));
        line.MaxWidth = 420;
        stack.Children.Add(line);
        var closes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = S,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Setting a lock is offered as a choice, beside Done.
        closes.Children.Add(ShopKit.Sx(PlansWords.SetLock, ShopKit.Look.Secondary, () => { FinishThanks(); _doors.SetLock(); }));
        closes.Children.Add(ShopKit.Sx(PlansWords.Done, ShopKit.Look.Primary, () => { FinishThanks(); _doors.Close(); }));
        stack.Children.Add(closes);
        stack.Children.Add(Centered(Kit.Text(PlansWords.ThanksFoot, "SXCaption", "SXText3Brush")));
        return stack;
    }

    // ---- the paused-seller face: the phone stores named ---------------------

    private FrameworkElement Paused(IReadOnlyList<StoreLink> stores)
    {
        var stack = new StackPanel { Spacing = S };
        var title = Kit.Text(PlansWords.PausedTitle, "SXTitle", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        stack.Children.Add(title);
        stack.Children.Add(Kit.Text(PlansWords.PausedLine, "SXBody", "SXText2Brush"));

        // The three steps, the second naming the account's email when there is one.
        stack.Children.Add(Step(1, PlansWords.PausedStep1, PlansWords.PausedStep1Line));
        // The second step's line appears only when the account has a non-empty email; otherwise
        // the step shows its title alone.
        stack.Children.Add(Step(2, PlansWords.PausedStep2, _account.User?.Email is { Length: > 0 } shownEmail ? PlansWords.PausedStep2Line(shownEmail) : null));
        // The third step names the period from _chosen, the one the user picked before the stores
        // were offered.
        stack.Children.Add(Step(3, PlansWords.PausedStep3(_chosen), PlansWords.PausedStep3Line));

        // With no stores, no button row is added and the steps and the notice stand alone.
        if (stores.Count > 0)
        {
            var row = new Grid { ColumnSpacing = S };
            for (var i = 0; i < stores.Count; i++)
            {
                var store = stores[i];
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // GooglePlay gets the Play words, and any other store gets the App Store words;
                // each button opens its own link.
                var button = Wide(ShopKit.Sx(store.Store == PhoneStore.GooglePlay ? PlansWords.OpenPlay : PlansWords.OpenAppStore, ShopKit.Look.Secondary, () => Open(store.Url)));
                Grid.SetColumn(button, i);
                row.Children.Add(button);
            }
            stack.Children.Add(row);
        }

        stack.Children.Add(SleepKit.Callout(new SleepCallout(PlansWords.PausedWaits, CalloutHue.Sun, SleepGlyph.Clock)));
        // Forgets the stores both here and in the seller before closing, so the paused face does
        // not come back on the next opening.
        var close = ShopKit.Sx(PlansWords.NotNow, ShopKit.Look.Ghost, () => { _pausedShown = null; _seller.ForgetPaused(); _doors.Close(); });
        close.HorizontalAlignment = HorizontalAlignment.Right;   // a footer button, trailing
        stack.Children.Add(close);
        return stack;
    }

    private static FrameworkElement Step(int number, string title, string? line)
    {
        var grid = new Grid { ColumnSpacing = S };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var marker = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = Theme.Get("SXBrandTintBrush"), VerticalAlignment = VerticalAlignment.Top,
            Child = Centered(Kit.Text(number.ToString(System.Globalization.CultureInfo.CurrentCulture), "SXLabel", "SXBrandInkBrush")),
        };
        ((TextBlock)marker.Child).VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(marker);
        var words = new StackPanel { Spacing = 2 };
        words.Children.Add(Kit.Text(title, "SXLabel", "SXTextBrush"));
        if (line is not null) words.Children.Add(Kit.Text(line, "SXCaption", "SXText3Brush"));
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);
        // The step is spoken as one: number, title and line.
        AutomationProperties.SetName(grid, line is null ? $"{number}. {title}" : $"{number}. {title}. {line}");
        return grid;
    }

    // ---- status: the member's plan, Manage beneath it ----------------------

    private FrameworkElement Status(WarriorHeld held)
    {
        var words = new StackPanel { Spacing = M, HorizontalAlignment = HorizontalAlignment.Stretch };
        var head = Centered(Kit.Text(PlansWords.MemberHeadline, "SXHeadline", "SXTextBrush"));
        AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level1);
        words.Children.Add(head);
        // The plan, an active pill, and the end date.
        var detail = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        // The plan name is left out when MemberPlan gives nothing for this period.
        if (PlansWords.MemberPlan(held.Period) is { } kind) detail.Children.Add(Centered(Kit.Text(kind, "SXBody", "SXText2Brush")));
        var active = Kit.Pill(PlansWords.MemberActive, "SXLeafTintBrush", "SXLeafInkBrush");
        active.HorizontalAlignment = HorizontalAlignment.Center;
        detail.Children.Add(active);
        // The end note is added only when MemberUntil gives one, with the date formatted by
        // YouDay.
        if (PlansWords.MemberUntil(held.Period, held.Until, YouDay) is { } endsNote) detail.Children.Add(Centered(Kit.Text(endsNote, "SXBody", "SXTextBrush")));
        words.Children.Add(detail);
        // The one money link, where the plan can be managed.
        var manage = PlansWords.ManageLink(held.Managed);
        // No manage link exists for some places the plan is held; then there is neither a manage
        // button nor a click target.
        if (manage != null)
        {
            // Disabled while the seller is busy; the click runs ManageAsync unawaited with the
            // place the plan is managed at.
            var book = ShopKit.Sx(manage, ShopKit.Look.Ghost, () => ManageAsync(held.Managed), false, !_seller.Busy, "\uE8A7");
            book.HorizontalAlignment = HorizontalAlignment.Center;
            words.Children.Add(book);
        }
        // A payment problem is said with an Alert mark; otherwise the manage note.
        if (held.PaymentProblem)
            words.Children.Add(SleepKit.Callout(new SleepCallout(PlansWords.PaymentProblem, CalloutHue.Coral, SleepGlyph.Alert)));
        else if (PlansWords.ManageNote(held.Managed) is { } manageNote)
            words.Children.Add(Centered(Kit.Text(manageNote, "SXCaption", "SXText3Brush")));
        // Set by the last manage attempt and cleared at the start of the next one.
        if (_manageFailed) words.Children.Add(NoteLine(PlansNote.Failed));
        var closes = ShopKit.Sx(PlansWords.Done, ShopKit.Look.Primary, _doors.Close);
        closes.HorizontalAlignment = HorizontalAlignment.Center;
        words.Children.Add(closes);
        return words;
    }

    /// <summary>
    /// The day format used for the end date, passed as a delegate to MemberUntil.
    /// </summary>
    private static string YouDay(DateTimeOffset at) => YouWords.Day(at);

    // ---- sign in, in the sheet ------------------------------------------

    /// <summary>Opens into the sheet's own sign-in page. A member has no use for it.</summary>
    private void StartSignIn()
    {
        // Members are turned back here, so no caller can open sign-in for them; Draw clears the
        // flag as a second guard.
        if (Member) return;
        _signingIn = true;
        Draw();
    }

    /// <summary>
    /// The sign-in page: why to sign in, and the sign-in options.
    /// </summary>
    private FrameworkElement SignIn()
    {
        var stack = new StackPanel { Spacing = M, HorizontalAlignment = HorizontalAlignment.Center };
        var title = Centered(Kit.Text(Lang.T("Sign in to get Warrior"), "SXTitle", "SXTextBrush"));
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        stack.Children.Add(title);
        stack.Children.Add(Centered(Kit.Text(Lang.T("So Warrior stays yours, even on a new phone."), "SXBody", "SXText2Brush")));
        // The options are kept while the page is shown, and taken off their
        // old page before they are placed on the new one.
        _signIn ??= NewSignIn();
        // A UI element can have only one parent, so the kept options are taken out of the old
        // stack before going into this new one; otherwise adding them would throw.
        if (_signIn.Parent is Panel holder) holder.Children.Remove(_signIn);
        stack.Children.Add(_signIn);
        return stack;
    }

    private SignInOptions NewSignIn()
    {
        var options = new SignInOptions(_account) { HorizontalAlignment = HorizontalAlignment.Center };
        // Leaves sign-in and redraws at once, then reads the plan and redraws again, so a Warrior
        // standing that arrives later replaces the face.
        options.Succeeded += () =>
        {
            _signingIn = false;
            Draw();
            // Not awaited; TryAgainAsync redraws itself when the read finishes.
            TryAgainAsync();     // the plan is read again at once
        };
        return options;
    }

    // ---- shared ---------------------------------------------------------

    private static TextBlock Centered(TextBlock text)
    {
        // Both the text alignment and the element alignment are set, so wrapped lines centre too,
        // not just the block.
        text.TextAlignment = TextAlignment.Center;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    private static Button Wide(Button button)
    {
        // As wide as its row, with its content stretched too.
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Stretching the content as well lets a button's inner layout fill the full width.
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return button;
    }
}
