/*
 * Shows one protection layer as a page of its own: either the browser-extension layer, with its
 * two switch cards and a row per browser, or the always-on layer, drawn as a diagram with two part
 * cards. Every draw reads the watcher's shared model and first builds a signature string of
 * everything it will show, rebuilding the content panel only when that string differs from the
 * last one. Switch presses never change a switch directly: they open a confirmation or wait sheet,
 * or send an edited policy copy to the engine, and the switch follows once the watcher reports the
 * new policy. Sheets and toasts are laid over the scrolling page in the same root grid. Browser
 * repairs and the Fix sheet hurry the watcher while they are under way.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.SleepMode;
using CalneTo.App.Services;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;
using CalneTo.Core.Extension;
namespace CalneTo.App.Protect;

// One protection layer as its own screen with its own back arrow: "What stays on" or
// Browsers. The page draws what the shared model says.
public sealed partial class LayerPage : UserControl
{
    /// <summary>
    /// Shared model of engine status and policy; its Changed event drives every redraw while the
    /// page is loaded.
    /// </summary>
    readonly ProtectionWatcher _watcher;
    readonly Account _account;
    readonly LayerPageId _id;
    readonly Action _back;
    /// <summary>
    /// Root grid holding the scrolling page, with sheets and toasts added later as extra children
    /// in the same cell so they sit on top of it.
    /// </summary>
    readonly Grid _root = new();
    /// <summary>
    /// Panel that each draw clears and refills; the header above it is built once and never
    /// redrawn.
    /// </summary>
    readonly StackPanel _content = new() { Spacing = 16 };
    /// <summary>
    /// The one overlay sheet currently shown, or null; Show and CloseSheet keep it in step with
    /// _root's children.
    /// </summary>
    FrameworkElement? _sheet;
    /// <summary>
    /// Last browser registry read, or null before the first read completes and again right after a
    /// reopen.
    /// </summary>
    BrowserReach.Read? _browsers;
    /// <summary>
    /// True while a registry read is running, so watcher changes do not start a second overlapping
    /// read.
    /// </summary>
    bool _reading;
    /// <summary>
    /// The open Fix sheet's screen; while it is set, CloseSheet leaves the sheet alone and the
    /// watcher stays hurried.
    /// </summary>
    FirstRun.FixScreen? _fix;
    /// <summary>
    /// Signature of the last drawn content; null forces the next Draw to rebuild.
    /// </summary>
    string? _drawn;
    readonly Action? _openSites;

    // The two cards sit side by side only while they genuinely fit.
    const double CardsSideBySide = 660;
    // Below this width, row buttons move under title and note.
    const double RowButtonsBeside = 600;
    // "What stays on" draws its two cards side by side only from this width.
    const double PartsBeside = 720;
    /// <summary>
    /// Which layout "What stays on" last drew, so only a crossing of PartsBeside triggers a redraw.
    /// </summary>
    bool _partsBeside;
    const string AppsGlyph = "\uE71D";
    const string GlobeGlyph = "\uE774";
    const string EyeGlyph = "\uE890";
    const string BlockGlyph = "\uE711";
    const string ArrowGlyph = "\uE72A";
    const string BothWaysGlyph = "\uE8AB";
    const string EthernetGlyph = "\uE839";
    /// <summary>
    /// True when browser rows stack their buttons under the words; set from the content width.
    /// </summary>
    bool _compact;
    /// <summary>
    /// Result of the last policy proposal from this page, shown as a callout until the next
    /// proposal clears it.
    /// </summary>
    SleepOutcome? _outcome;
    /// <summary>
    /// True while a switch change is being proposed; it disables both switches and makes Request
    /// ignore presses.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Time after which the hurry started by a row button may end; null when no such hurry is
    /// running.
    /// </summary>
    DateTimeOffset? _hurryUntil;
    static readonly TimeSpan HurryFor = TimeSpan.FromMinutes(2);
    FrameworkElement? _toast;
    /// <summary>
    /// Per-browser note that replaces the row's own text, such as a failed reopen; a new press on
    /// that browser removes it.
    /// </summary>
    readonly Dictionary<LockedBrowser, string> _notes = new();
    /// <summary>
    /// Browsers whose reopen is in progress; their Reopen button shows a spinner and ignores
    /// clicks.
    /// </summary>
    readonly HashSet<LockedBrowser> _reopening = new();

    public LayerPage(ProtectionWatcher watcher, Account account,
                     LayerPageId id, Action back, Action? openSites = null)
    {
        // openSites may be null; the adopted-browser toast then just closes when its button is
        // pressed.
        _watcher = watcher; _account = account; _id = id; _back = back; _openSites = openSites;
        var column = Shell.Kit.Column(0);
        // Below the bound the two cards stand one above the other.
        if (id == LayerPageId.StaysOn)
            _content.SizeChanged += (_, e) =>
            {
                // The handler compares with the stored flag so only crossing the bound redraws:
                // going from 700 to 730 wide flips to side by side, while 730 to 800 does nothing.
                bool fits = e.NewSize.Width >= PartsBeside;
                if (fits == _partsBeside) { return; }
                _partsBeside = fits;
                // Draw() returns early when nothing it draws from changed, so the mark
                // is cleared for the other layout to be drawn.
                _drawn = null;
                Draw();
            };
        // Rows keep their buttons beside them only above the compact width.
        if (id == LayerPageId.EveryBrowser)
            _content.SizeChanged += (_, e) =>
            {
                // Compact below 600: at 590 the rows stack their buttons, and at exactly 600 they
                // sit beside again.
                bool now = e.NewSize.Width < RowButtonsBeside;
                if (now == _compact) { return; }
                _compact = now;
                Redraw();
            };
        var header = Header();
        header.Margin = new Thickness(0, 0, 0, 16);
        column.Children.Add(header);
        column.Children.Add(_content);
        var frame = new Grid { Padding = Shell.Kit.FramePadding(0) };
        frame.Children.Add(column);
        // Horizontal scrolling is off, so the content width follows the window and the SizeChanged
        // bounds above can take effect.
        _root.Children.Add(new ScrollViewer { Content = frame,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = _root;

        // Alt+Left goes back, the same as the header's back arrow; marking it handled keeps it
        // from reaching other handlers.
        var backKey = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Left,
            Modifiers = Windows.System.VirtualKeyModifiers.Menu };
        backKey.Invoked += (_, e) => { e.Handled = true; _back(); };
        KeyboardAccelerators.Add(backKey);
        Loaded += (_, _) =>
        {
            // Subscriptions are made on Loaded and dropped on Unloaded, so a page that leaves the
            // tree stops drawing and can be loaded again later.
            _watcher.Changed += Changed;
            // A browser the door adopted is announced here too.
            AdoptedNotes.Posted += ShowAdopted;
            // Coming back to the page draws it afresh.
            _drawn = null;
            Changed();
            // Shows any adoption note posted while the page was away.
            ShowAdopted();
        };
        Unloaded += (_, _) =>
        {
            _watcher.Changed -= Changed;
            AdoptedNotes.Posted -= ShowAdopted;
            // Leaving ends the row-button hurry at once, whatever time remains.
            SlowDown(leaving: true);
            // An open Fix sheet dies with its page, so its hurry ends with the visit.
            if (_fix is not null) { _watcher.Hurry(false); }
        };
    }

    Grid Header()
    {
        var header = Shell.Kit.Header(LayerPages.Title(_id), line: null);
        return Shell.Kit.PushedHeader(header, _back);
    }

    /// <summary>
    /// Every watcher change redraws from the model; the Browsers page also lets an expired hurry
    /// end and starts a fresh registry read unless one is still running, so the browser list
    /// follows each status change.
    /// </summary>
    void Changed() { Draw(); if (_id != LayerPageId.EveryBrowser) return; SlowDown(leaving: false); if (!_reading) _ = ReadBrowsersAsync(); }

    /// <summary>
    /// Reads the installed browsers and redraws with them. The finally clears _reading even if the
    /// read throws; in that case _browsers keeps its old value, no redraw happens, and the
    /// exception stays on the task that Changed discards.
    /// </summary>
    async Task ReadBrowsersAsync()
    {
        _reading = true;
        try { _browsers = await BrowserRegistry.ReadAsync(); }
        finally { _reading = false; }
        Draw();
    }

    // --- drawing, straight off the shared model --------------------------------

    /// <summary>What the page is drawn from: the watcher's status and policy, the plan and the clock now.</summary>
    ProtectInputs Inputs() => new(_watcher.Status, _watcher.Asked, AppInfo.Installed, _watcher.Policy,
        _account.Warrior, OnGuardMemory.Reached() is not null, DateTimeOffset.Now);

    void Draw()
    {
        // Inputs() gathers the model state once, so a single draw works from one consistent
        // snapshot.
        var inputs = Inputs();
        if (_id == LayerPageId.EveryBrowser) { DrawBrowsers(inputs); return; }
        DrawStaysOn(inputs);
    }

    /// <summary>
    /// A card naming a problem with its one-line explanation and a button that opens the Fix sheet.
    /// </summary>
    FrameworkElement FixCard(PowerFix fix)
    {
        var tile = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
            Background = SleepKit.B("SXCoralTintBrush"), VerticalAlignment = VerticalAlignment.Center,
            Child = SleepKit.Glyph("\uE783", 17, SleepKit.B("SXCoralInkBrush"), true)
        };
        var words = Shell.Kit.Stack(2, Shell.Kit.Text(fix.Problem, "SXSubtitle", "SXTextBrush"),
                                    Shell.Kit.Text(fix.Line, "SXBody", "SXText2Brush"));
        words.VerticalAlignment = VerticalAlignment.Center;
        var button = SleepKit.Primary(PowerPages.FixIt, ShowFix);
        button.VerticalAlignment = VerticalAlignment.Center;
        return PowerPage.Row(tile, words, button);
    }

    /// <summary>
    /// Opens the Fix sheet over the page and hurries the watcher while it is open. A second press
    /// while it is open does nothing. Its close callback ends the hurry, removes the sheet and
    /// forces a full redraw, since the fixed state may not change the signature.
    /// </summary>
    void ShowFix()
    {
        if (_fix is not null) { return; }
        _fix = new FirstRun.FixScreen(_watcher, () =>
        {
            _watcher.Hurry(false); _fix = null;
            if (_sheet is not null) { _root.Children.Remove(_sheet); }
            _sheet = null;
            _drawn = null;
            Draw();
        });
        // The sheet gets the page background, so it hides the page beneath it completely.
        var sheet = new Grid { Background = Shell.Theme.Get("SXPageBrush"), Padding = new Thickness(32) };
        sheet.Children.Add(_fix);
        _sheet = sheet;
        _root.Children.Add(sheet);
        _watcher.Hurry(true);
    }

    BrowsersStatus? Links() => _watcher.Status?.Browsers;
    BrowserReach.Read? BrowsersRead() => _browsers;
    /// <summary>
    /// Rows are rebuilt from the registry read and the engine's browser status at the current UTC
    /// time on every call.
    /// </summary>
    IReadOnlyList<ExtensionRow> ListRows() => BrowsersPage.Rows(BrowsersRead(), Links(), DateTimeOffset.UtcNow);

    /// <summary>
    /// Draws the Browsers page: engine callouts, a wait or Fix card, the last proposal outcome, the
    /// two switch cards, the browser list and footnotes, in that order.
    /// </summary>
    void DrawBrowsers(ProtectInputs i)
    {
        var links = Links();
        var read = BrowsersRead();
        // Policy is trusted only when the engine itself answered; otherwise it is null, which
        // turns both switches off and disables them and drops their lock and wait lines.
        var accepted = i.Reach == ProtectReach.Ready ? i.Policy : null;
        var now = i.Now;
        var rows = ListRows();
        var fix = LayerPages.Fix(LayerPageId.EveryBrowser, i);
        var waiting = LayerPages.Waiting(LayerPageId.EveryBrowser, i);
        // heldFor is the text for the last proposal outcome at this moment, or null when there is
        // nothing to say.
        var heldFor = SleepWords.Outcome(_outcome, now);
        var doorSpec = ExtensionPowers.DoorSpec;
        var protectionSpec = ExtensionPowers.ProtectionSpec;
        // Every value the page draws from must be in _drawn, or the page keeps its
        // stale grid when one of them changes.
        var drawn = string.Join("|", i.Reach, fix, waiting, heldFor, _busy, _compact,
            accepted?.Version, BrowsersPage.DoorMark(links), BrowsersPage.ProtectionMark(links),
            links?.DoorsGuard, BrowsersPage.BaseLine(read),
            accepted is null ? "" : $"{PowerPages.LockLine(doorSpec, accepted, now)}{PowerPages.WaitLine(doorSpec, accepted, now)}{PowerPages.LockLine(protectionSpec, accepted, now)}{PowerPages.WaitLine(protectionSpec, accepted, now)}",
            BrowsersPage.Others(accepted),
            read is null,
            string.Join(",", rows.Select(r => $"{r.Browser}:{r.Line}:{r.Text}:{r.Mark}:{r.Primary}:{r.Secondary}:{_notes.GetValueOrDefault(r.Browser)}:{_reopening.Contains(r.Browser)}")));
        // Each watcher tick lands here, so an unchanged signature skips the costly rebuild and
        // leaves focus and scroll position alone.
        if (drawn == _drawn) { return; }

        _drawn = drawn;
        _content.Children.Clear();
        var intro = Shell.Kit.Text(BrowsersPage.Intro, "SXBody", "SXText2Brush");
        intro.MaxWidth = 640; intro.HorizontalAlignment = HorizontalAlignment.Left;
        _content.Children.Add(intro);
        // Unreachable means the engine is not answering; CantRead means its status cannot be read.
        // Each gets its own callout, of different severity.
        if (i.Reach == ProtectReach.Unreachable)
            _content.Children.Add(SleepKit.Callout(
                new SleepCallout(ProtectWords.NotAnsweringTitle + ". " + ProtectWords.NotAnsweringLine,
                    CalloutHue.Coral, SleepGlyph.Alert)));
        else if (i.Reach == ProtectReach.CantRead)
            _content.Children.Add(SleepKit.Callout(
                new SleepCallout(ProtectWords.CantReadTitle + ". " + ProtectWords.CantReadLine,
                    CalloutHue.Sun, SleepGlyph.Alert)));
        if (waiting is not null)
            _content.Children.Add(SleepKit.Callout(waiting));
        if (fix is not null)
            _content.Children.Add(FixCard(fix));
        if (heldFor is not null) _content.Children.Add(SleepKit.Callout(heldFor));

        // PairPanel puts the two cards side by side from CardsSideBySide wide, and one above the
        // other below it.
        var cards = new PairPanel(16, CardsSideBySide);
        cards.Children.Add(DoorCard(links, accepted, now));
        cards.Children.Add(ProtectionCard(links, read, accepted, now));
        _content.Children.Add(cards);

        _content.Children.Add(ListCard(rows, read is not null));

        var foot = new StackPanel { Spacing = 8 };
        var side = BrowsersPage.OthersLine(BrowsersPage.Others(accepted));
        if (side is not null) foot.Children.Add(PowerPage.Footnote(side, "\uE733"));
        foot.Children.Add(PowerPage.Footnote(LayerPages.ManagedNote, "\uE946"));
        foot.Children.Add(PowerPage.Footnote(ExtensionPowers.DoorFootnote, "\uE946"));
        _content.Children.Add(foot);
        // Announced only when the content was rebuilt, so an unchanged outcome is not spoken again
        // on every watcher tick.
        if (heldFor is not null) Announce(heldFor.Text);
    }

    /// <summary>
    /// The door switch card: status pill, lock and wait lines when a policy is present, and a
    /// warning when the guard is on and RequireCalneTo is set.
    /// </summary>
    FrameworkElement DoorCard(BrowsersStatus? links, PolicyDocument? policy, DateTimeOffset now)
    {
        var spec = ExtensionPowers.DoorSpec;
        var words = CardWords(ExtensionPowers.DoorTitle, BrowsersPage.DoorMark(links), ExtensionPowers.DoorLine);
        if (policy is not null)
            if (PowerPages.LockLine(spec, policy, now) is { } lock_) words.Children.Add(CardNote(lock_));
        if (policy is not null)
            if (PowerPages.WaitLine(spec, policy, now) is { } wait_) words.Children.Add(CardNote(wait_));
        if (links is not null && links.DoorsGuard && links.RequireCalneTo)
            words.Children.Add(CardNote(new SleepCallout(ExtensionPowers.GuardLine,
                CalloutHue.Sun, SleepGlyph.Alert)));
        // The switch proposes a change rather than applying one; see Switch and Request.
        return Card(CardTile("\uEA86", false), words, Switch(spec, policy, on => Request(spec, on)));
    }

    /// <summary>
    /// Like DoorCard, plus a danger note when protection was lost and a caption from the registry
    /// read; the tile turns coral when the mark is NotConnected.
    /// </summary>
    FrameworkElement ProtectionCard(BrowsersStatus? links, BrowserReach.Read? read,
                                    PolicyDocument? policy, DateTimeOffset now)
    {
        var spec = ExtensionPowers.ProtectionSpec;
        var mark = BrowsersPage.ProtectionMark(links);
        var words = CardWords(ExtensionPowers.ProtectionTitle, mark, ExtensionPowers.ProtectionLine);
        if (ExtensionBoard.ProtectionLost(links))
            words.Children.Add(CardNote(new SleepCallout(ExtensionPowers.ProtectionRemoved,
                CalloutHue.Coral, SleepGlyph.Alert)));
        if (policy is not null)
            if (PowerPages.LockLine(spec, policy, now) is { } lock_) words.Children.Add(CardNote(lock_));
        if (policy is not null)
            if (PowerPages.WaitLine(spec, policy, now) is { } wait_) words.Children.Add(CardNote(wait_));
        var base_ = Shell.Kit.Text(BrowsersPage.BaseLine(read), "SXCaption", "SXText3Brush");
        base_.Margin = new Thickness(0, 4, 0, 0);
        words.Children.Add(base_);
        return Card(CardTile("\uEA18", mark.Kind == MarkKind.NotConnected), words,
            Switch(spec, policy, on => Request(spec, on)));
    }

    static FrameworkElement CardTile(string glyph, bool lost) =>
        new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
            Background = SleepKit.B(lost ? "SXCoralTintBrush" : "SXBrandTintBrush"),
            // Top, not Center: a centred tile left a gap above and below a one-line sentence
            // once the card's words ran to several lines.
            VerticalAlignment = VerticalAlignment.Top,
            Child = SleepKit.Glyph(glyph, 17, SleepKit.B(lost ? "SXCoralInkBrush" : "SXBrandInkBrush"), true)
        };

    /// <summary>
    /// Builds the title row with its status pill, and the sentence beneath. Broken uses the
    /// shared mark pill while the other kinds go through RowPill. The whole stack is given one
    /// spoken name so screen readers read title, state and sentence together.
    /// </summary>
    static StackPanel CardWords(string title, RowMark mark, string line)
    {
        var name = Shell.Kit.Text(title, "SXSubtitle", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(name, AutomationHeadingLevel.Level2);
        var pill = mark.Kind == MarkKind.Broken ? PowerPage.MarkPill(mark) : RowPill(mark);
        pill.VerticalAlignment = VerticalAlignment.Center;
        name.VerticalAlignment = VerticalAlignment.Center;
        // The mark sits beside the title, and the sentence runs underneath.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(name);
        row.Children.Add(pill);
        var card = new StackPanel { Spacing = 4, Children =
        {
            row,
            Shell.Kit.Text(line, "SXCaption", "SXText2Brush")
        }};
        AutomationProperties.SetName(card, $"{title}, {mark.Words}. {line}");
        return card;
    }

    /// <summary>
    /// One short note under a card's sentence. Sun and Coral share a glyph and differ in ink; any
    /// other hue uses brand ink, with a separate glyph for clock notes.
    /// </summary>
    static FrameworkElement CardNote(SleepCallout note)
    {
        var (glyph, inkName) = note.Hue switch
        {
            CalloutHue.Sun => ("\uE783", "SXSunInkBrush"),
            CalloutHue.Coral => ("\uE783", "SXCoralInkBrush"),
            _ => (note.Glyph == SleepGlyph.Clock ? "\uE916" : "\uE72E", "SXBrandInkBrush")
        };
        var row = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 2, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Top, not Center: when the sentence wraps, the glyph stays with its first line.
        var icon = SleepKit.Glyph(glyph, 12, SleepKit.B(inkName), true);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 3, 0, 0);
        row.Children.Add(icon);
        var text = Shell.Kit.Text(note.Text, "SXCaption", inkName);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    static FrameworkElement Card(FrameworkElement tile, FrameworkElement words, FrameworkElement end)
    {
        var row = PowerPage.Row(tile, words, end);
        // A card beside a taller one stretches to its height instead of leaving an empty
        // band at the bottom.
        row.VerticalAlignment = VerticalAlignment.Stretch;
        return row;
    }

    /// <summary>
    /// Wraps the rows in a section with a thin divider between neighbours, indented 48 to start
    /// past the icon column.
    /// </summary>
    FrameworkElement ListCard(IReadOnlyList<ExtensionRow> rows, bool read)
    {
        var panel = new StackPanel();
        if (rows.Count == 0)
        {
            // An empty list means no browsers were found only after a read; before the first read
            // it says the check is still running.
            var none = Shell.Kit.Text(read ? LayerPages.NoBrowsers : BrowsersPage.Checking,
                "SXCaption", "SXText3Brush");
            none.Margin = new Thickness(0, 12, 0, 12);
            panel.Children.Add(none);
        }
        for (int i = 0; i < rows.Count; i++)
        {
            if (i > 0)
                panel.Children.Add(new Rectangle
                {
                    Height = 1, Fill = SleepKit.B("SXLineSoftBrush"),
                    Margin = new Thickness(48, 0, 0, 0)
                });
            panel.Children.Add(BrowserRow(rows[i]));
        }
        return SleepKit.Section(panel, new Thickness(20, 6, 20, 6));
    }

    /// <summary>
    /// One browser row: icon, name, note, then either its action buttons or a status pill.
    /// </summary>
    FrameworkElement BrowserRow(ExtensionRow r)
    {
        var name = r.Browser.DisplayName();
        // A saved note, such as a failed reopen, takes the place of the row's own text until the
        // next press on that browser.
        var note = _notes.GetValueOrDefault(r.Browser) is { } saved ? saved : r.Text;
        var grid = new Grid { ColumnSpacing = 12, MinHeight = 64 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = BrowserIcon(r.Browser);
        // Centering the icon in a tall row is right beside a name and a note. With the
        // buttons moved under those words it would sit mid-row, so it goes to the top.
        icon.VerticalAlignment = _compact ? VerticalAlignment.Top : VerticalAlignment.Center;
        icon.Margin = new Thickness(0, _compact ? 12 : 0, 0, 0);
        grid.Children.Add(icon);
        var words = Shell.Kit.Stack(2,
            Shell.Kit.Nunito(name, 16, Microsoft.UI.Text.FontWeights.Black, "SXTextBrush", wrap: false),
            Shell.Kit.Text(note, "SXCaption", "SXText2Brush"));
        words.VerticalAlignment = VerticalAlignment.Center;
        words.Margin = new Thickness(0, 10, 0, 10);
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);
        // Secondary comes before Primary, and OfType drops whichever is null, so a row can show
        // zero, one or two buttons.
        var actions = new[] { r.Secondary, r.Primary }.OfType<ExtensionAction>().ToList();
        FrameworkElement tail;
        if (actions.Count == 0) { tail = RowPill(r.Mark); }
        else
        {
            var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var action in actions)
            {
                var label = ExtensionBoard.Button(action, r.Browser);
                bool busy = action == ExtensionAction.Reopen && _reopening.Contains(r.Browser);
                // Only a primary Reopen gets the filled button style; every other action,
                // including a primary one, is drawn as secondary.
                Button button = action == r.Primary && action == ExtensionAction.Reopen
                    ? SleepKit.Primary(label, () => Press(r.Browser, action))
                    : SleepKit.Secondary(label, () => Press(r.Browser, action));
                // During a reopen the label becomes a spinner and clicks pass through, so the
                // button cannot start a second reopen.
                if (busy) { button.Content = new ProgressRing { Width = 16, Height = 16, IsActive = true }; button.IsHitTestVisible = false; }
                AutomationProperties.SetName(button, $"{label}, {name}");
                box.Children.Add(button);
            }
            tail = box;
        }
        tail.VerticalAlignment = VerticalAlignment.Center;
        // In compact layout the words and buttons move into one stack spanning the last two
        // columns, so the buttons sit under the note instead of squeezing it.
        if (_compact && actions.Count > 0)
        {
            tail.HorizontalAlignment = HorizontalAlignment.Left;
            tail.Margin = new Thickness(0, 0, 0, 12);
            words.Margin = new Thickness(0, 10, 0, 8);
            grid.Children.Remove(words);
            var under = Shell.Kit.Stack(0, words, tail);
            Grid.SetColumn(under, 1); Grid.SetColumnSpan(under, 2);
            grid.Children.Add(under);
        }
        else
        {
            Grid.SetColumn(tail, 2);
            grid.Children.Add(tail);
        }
        AutomationProperties.SetName(grid, $"{name}, {r.Mark.Words}. {note}");
        return grid;
    }

    /// Each browser's own icon, read from the program it names and remembered for the
    /// next screen.
    FrameworkElement BrowserIcon(LockedBrowser browser)
    {
        var name = browser.DisplayName();
        // Registers the browser's program file under a "browser:" key before asking for the icon;
        // when no program is known, the icon is requested by key and name alone.
        var program = BrowserRegistry.Programs(BrowsersRead())?.GetValueOrDefault(name);
        if (program is not null) Shell.AppIcons.KnowFile("browser:" + name, program);
        return Shell.AppIcons.Icon("browser:" + name, name);
    }

    /// <summary>
    /// On, Locked and SetUp use coloured pills, NotConnected and Broken a coral chip, and any
    /// other kind falls back to the shared mark pill.
    /// </summary>
    static FrameworkElement RowPill(RowMark mark) => mark.Kind switch
    {
        MarkKind.On => SleepKit.Pill(mark.Words, SleepKit.Hue.Leaf),
        MarkKind.Locked => SleepKit.Pill(mark.Words, SleepKit.Hue.Brand),
        MarkKind.SetUp => SleepKit.Pill(mark.Words, SleepKit.Hue.Sun),
        MarkKind.NotConnected or MarkKind.Broken => new Border
        {
            Background = SleepKit.B("SXCoralTintBrush"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 3, 9, 4),
            Child = Shell.Kit.Nunito(mark.Words, 13, Microsoft.UI.Text.FontWeights.Black, "SXCoralInkBrush", wrap: false)
        },
        _ => PowerPage.MarkPill(mark)
    };

    /// <summary>
    /// Runs a row button. Reopen restarts the browser; any other action opens that action's link in
    /// the browser. Either way the watcher is hurried for two minutes, since the repair happens
    /// outside the engine.
    /// </summary>
    void Press(LockedBrowser browser, ExtensionAction action)
    {
        _notes.Remove(browser);
        if (action == ExtensionAction.Reopen) ReopenAsync(browser);
        else BrowserOpener.Open(browser, ExtensionBoard.Link(action, browser), 0, out _, out _);
        _hurryUntil = DateTimeOffset.UtcNow + HurryFor;
        _watcher.Hurry(true, 1.5);
    }

    /// <summary>
    /// Reopens one browser. A second call for the same browser returns at once because the set
    /// already holds it. The spinner shows during a wait of up to 15 seconds; if the browser did
    /// not restart, a note is kept on its row. The read is then dropped and Changed starts a new
    /// one, so the row reflects the restarted browser.
    /// </summary>
    async Task ReopenAsync(LockedBrowser browser)
    {
        if (!_reopening.Add(browser)) { return; }
        Redraw();
        bool restarted = await BrowserOpener.ReopenAsync(browser, TimeSpan.FromSeconds(15));
        _reopening.Remove(browser);
        if (!restarted) { _notes[browser] = ExtensionBoard.DidntQuit(browser); }
        _browsers = null;
        Redraw();
        Changed();
    }

    // Repairs happen outside the engine, so the watcher is hurried for a while after a
    // press; the hurry ends once that time is up or the page closes.
    void SlowDown(bool leaving)
    {
        // Returns when no hurry is running, or when it has not yet expired and the page is not
        // being left.
        if (_hurryUntil is not { } until || (!leaving && DateTimeOffset.UtcNow < until)) { return; }
        _hurryUntil = null;
        // An open Fix sheet keeps its own hurry running, so only the row hurry ends here.
        if (_fix is null) { _watcher.Hurry(false); }
    }

    // Draw() returns early when nothing it draws from has changed, so a change it cannot
    // see clears the mark first.
    void Redraw() { _drawn = null; Draw(); }

    /// <summary>
    /// Builds a switch that shows the model's state and turns a flip into a request. With no
    /// policy, `on` is null: the switch reads off and is disabled. It is also disabled while a
    /// proposal is in flight.
    /// </summary>
    ToggleSwitch Switch(PowerSpec spec, PolicyDocument? policy, Action<bool> request)
    {
        bool? on = policy is null ? null : spec.IsOn(policy);
        var toggle = Shell.Kit.Switch(new ToggleSwitch
        {
            IsOn = on ?? false, IsEnabled = on is not null && !_busy
        });
        // The on-state fill comes from the leaf brush, and the knob stays white whatever
        // the theme.
        foreach (var name in new[] { "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver",
                                     "ToggleSwitchFillOnPressed" })
            toggle.Resources[name] = SleepKit.B("SXLeafBrush");
        foreach (var name in new[] { "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver",
                                     "ToggleSwitchKnobFillOnPressed" })
            toggle.Resources[name] = new SolidColorBrush(Microsoft.UI.Colors.White);
        AutomationProperties.SetName(toggle, spec.Name);
        bool settling = false;
        toggle.Toggled += (_, _) =>
        {
            // Setting IsOn below raises Toggled again; the settling flag makes that second call
            // return, so only the user's flip reaches the request.
            if (settling || on is null) { return; }
            bool value = toggle.IsOn;
            settling = true;
            // The switch snaps back to the model's value at once and only moves when a redraw
            // shows the new policy. With on true and a flip to off, value is false, the switch
            // returns to on, and request(false) is made.
            toggle.IsOn = on.Value;
            settling = false;
            if (value != on.Value) { request(value); }
        };
        return toggle;
    }

    /// <summary>
    /// Chooses what a switch flip leads to, from PowerPages.Ask on the current policy. Turning on
    /// can ask for consent first; turning off may go straight through, need a confirmation, be held
    /// by the owner account, or need a wait.
    /// </summary>
    void Request(PowerSpec spec, bool on)
    {
        if (_busy || _watcher.Policy is not { } current) { return; }
        var now = DateTimeOffset.Now;
        // The protection switch is told apart from the door switch by its field and gets its own
        // ask texts and item list; the door's list is empty.
        bool network = spec.Field == ExtensionPowers.ProtectionSpec.Field;
        switch (PowerPages.Ask(spec, current, on, now))
        {
            case SwitchAsk.TurnOn:
                {
                    string title = network ? ExtensionPowers.ProtectionAskTitle : ExtensionPowers.DoorAskTitle;
                    string line = network ? ExtensionPowers.ProtectionAskLine : ExtensionPowers.DoorAskLine;
                    var items = network ? ExtensionPowers.ProtectionAskItems : (IReadOnlyList<string>)Array.Empty<string>();
                    string why = network ? ExtensionPowers.ProtectionAskNote : ExtensionPowers.DoorAskNote;
                    Show(SleepSheet.ExtensionAsk(title, line, items, why,
                        () => { CloseSheet(); Change(spec.On, spec.Field.Key + "-on"); }, CloseSheet));
                    break;
                }
            case SwitchAsk.TurnOff:
                Change(spec.Off, spec.Field.Key + "-off");
                break;
            // When the spec has no confirm texts, this guard fails and a Confirm answer falls
            // through to the wait sheet in the default case.
            case SwitchAsk.Confirm when spec.Confirm is { } confirm:
                Show(SleepSheet.ConfirmOff(confirm.Title, confirm.Line, confirm.TurnOff, confirm.Keep,
                    () => { CloseSheet(); Change(spec.Off, spec.Field.Key + "-off"); }, CloseSheet));
                break;
            case SwitchAsk.Held:
                {
                    // When TurnOff gives no end time, the held sheet uses the current time as its
                    // end.
                    var until = TurnOff.Of(spec.Field, current, now).Until ?? now;
                    Show(SleepSheet.Held(SleepHeldBy.UninstallLock, until, now, CloseSheet, name: spec.Name));
                    break;
                }
            default:
                Show(SleepSheet.OffWait(WaitPhase.Of(spec.Field, current, now), current.Locks.IsLocked(now),
                    now,
                    async edit =>
                    {
                        // The wait sheet proposes its own edit; the outcome is stored for the
                        // page's callout, and the sheet learns only whether it was accepted.
                        var outcome = await Propose(edit, spec.Field.Key + "-off");
                        _outcome = outcome;
                        Redraw();
                        return _outcome is SleepOutcome.Accepted;
                    },
                    CloseSheet, name: spec.Name, field: spec.Field, offEdit: spec.Off));
                break;
        }
    }

    /// <summary>
    /// Proposes one edit with the switches disabled: the old outcome is cleared before sending, and
    /// the new outcome shows once the engine answers.
    /// </summary>
    async Task Change(Action<PolicyDocument> edit, string what)
    {
        _busy = true; _outcome = null; Redraw();
        _outcome = await Propose(edit, what);
        _busy = false; Redraw();
    }

    // A stale document is retried once, off a fresh copy: the engine writes the policy
    // too, so a write landing in between is a lost race, not an answer.
    async Task<SleepOutcome> Propose(Action<PolicyDocument> edit, string what)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Each attempt copies the current policy, so a retry after a stale answer builds on
            // whatever the engine last wrote. No policy at all counts as unreachable.
            if (_watcher.Policy?.Copy() is not { } doc) { return new SleepOutcome.Unreachable(); }
            edit(doc);
            // The tag is "protect-", the change name, and a new Guid written as 32 hex digits, so
            // every attempt carries its own tag.
            var decision = await _watcher.ProposeAsync(doc, "protect-" + what + "-" + Guid.NewGuid().ToString("N"));
            // A null decision means no answer. "waiting" and any unknown outcome pass on the
            // engine's Until time; "stale" tries again.
            switch (decision?.Outcome)
            {
                case null: return new SleepOutcome.Unreachable();
                case "accepted": return new SleepOutcome.Accepted();
                case "waiting": return new SleepOutcome.Waiting(decision.Until);
                case "stale": continue;
                default: return new SleepOutcome.Refused(decision.Until);
            }
        }
        // Reached only after two stale answers in a row, which are reported as unreachable.
        return new SleepOutcome.Unreachable();
    }

    /// <summary>
    /// Only one sheet is shown at a time; a new one replaces whatever sheet was up.
    /// </summary>
    void Show(FrameworkElement sheet)
    {
        if (_sheet is not null) { _root.Children.Remove(_sheet); }
        _sheet = sheet;
        _root.Children.Add(sheet);
    }

    void CloseSheet()
    {
        // Does nothing while the Fix sheet is open, so the Fix sheet can only be removed by its
        // own close callback.
        if (_sheet is null || _fix is not null) { return; }
        _root.Children.Remove(_sheet);
        _sheet = null;
    }

    void Announce(string text)
    {
        // Uses the content panel's existing automation peer or creates one, then raises a
        // notification that replaces any earlier one with the same activity id.
        var peer = FrameworkElementAutomationPeer.FromElement(_content)
                   ?? FrameworkElementAutomationPeer.CreatePeerForElement(_content);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted,
                                     AutomationNotificationProcessing.ImportantMostRecent,
                                     text, "browsers-outcome");
    }

    // When the door adopts a browser, a toast says so here, with a button that opens the
    // sites list.
    void ShowAdopted()
    {
        // Only the Browsers page shows these notes; Take hands over the pending note, or null when
        // there is none.
        if (_id != LayerPageId.EveryBrowser || AdoptedNotes.Take() is not { } note) { return; }
        var words = ExtensionBoard.Adopted(note.Browser, note.Sites, note.Words);
        // When Adopted gives no words, no toast is shown.
        if (words is null) { return; }
        // A newer toast replaces an older one at once.
        if (_toast is not null) { _root.Children.Remove(_toast); }
        Border toast = Community.People.PeopleKit.UndoToast(words, () =>
        {
            HideToast();
            _openSites?.Invoke();
        }, key: ExtensionBoard.AdoptedShow);
        _toast = toast;
        _root.Children.Add(toast);
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(8);
        timer.IsRepeating = false;
        // After eight seconds the toast hides only if it is still the one on screen, so an older
        // timer never removes a newer toast.
        timer.Tick += (_, _) => { if (_toast == toast) { HideToast(); } };
        timer.Start();
    }

    void HideToast()
    {
        if (_toast is null) { return; }
        _root.Children.Remove(_toast);
        _toast = null;
    }
    // --- "What stays on", drawn ---------------------------------------------

    void DrawStaysOn(ProtectInputs i)
    {
        var lock_ = LayerPages.Mark(LayerPageId.NetworkLock, i);
        var guard = LayerPages.Mark(LayerPageId.BackupGuard, i);
        var lockFix = LayerPages.Fix(LayerPageId.NetworkLock, i);
        var guardFix = LayerPages.Fix(LayerPageId.BackupGuard, i);
        var waiting = LayerPages.Waiting(LayerPageId.NetworkLock, i);
        var lockCovers = LayerPages.Covers(LayerPageId.NetworkLock, i);
        var guardCovers = LayerPages.Covers(LayerPageId.BackupGuard, i);
        var checked_ = StaysOn.CheckedLine(i);
        // The signature includes the layout flag and each cover row's Covered value, so a change
        // to either one rebuilds the page.
        var drawn = string.Join("|", i.Reach, lock_, guard, lockFix, guardFix, waiting, checked_, _partsBeside,
            string.Join(",", lockCovers.Concat(guardCovers).Select(c => c.Covered)));
        if (drawn == _drawn) { return; }
        _drawn = drawn;

        _content.Children.Clear();
        if (i.Reach == ProtectReach.Unreachable)
            _content.Children.Add(SleepKit.Callout(
                new SleepCallout(ProtectWords.NotAnsweringTitle + ". " + ProtectWords.NotAnsweringLine,
                    CalloutHue.Coral, SleepGlyph.Alert)));
        else if (i.Reach == ProtectReach.CantRead)
            _content.Children.Add(SleepKit.Callout(
                new SleepCallout(ProtectWords.CantReadTitle + ". " + ProtectWords.CantReadLine,
                    CalloutHue.Sun, SleepGlyph.Alert)));
        // A lock Fix card takes the place of the lock's wait callout; the two are never shown
        // together.
        if (lockFix is not null) _content.Children.Add(FixCard(lockFix));
        else if (waiting is not null) _content.Children.Add(SleepKit.Callout(waiting));
        // The guard's Fix card is added only when it differs from the lock's, so one shared
        // problem does not appear twice.
        if (guardFix is not null && !Equals(guardFix, lockFix)) _content.Children.Add(FixCard(guardFix));

        var intro = Shell.Kit.Text(StaysOn.Intro, "SXBody", "SXText2Brush");
        _content.Children.Add(intro);
        _content.Children.Add(Drawing());

        var lockCard = PartCard(ProtectWords.NetworkLock, EthernetGlyph, lock_, StaysOn.LockPlain,
            checked_, lockCovers, [LayerPages.LockOnlyNames, LayerPages.LockFootnote]);
        var backupCard = PartCard(ProtectWords.BackupGuard, "\uEA18", guard, StaysOn.GuardPlain,
            checked_, guardCovers, [LayerPages.GuardFootnote]);

        // Side by side, two equal star columns give both cards the same width whatever their text.
        if (_partsBeside)
        {
            var pair = new Grid { ColumnSpacing = 20 };
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pair.Children.Add(lockCard);
            Grid.SetColumn(backupCard, 1);
            pair.Children.Add(backupCard);
            _content.Children.Add(pair);
        }
        else
        {
            _content.Children.Add(lockCard);
            _content.Children.Add(backupCard);
        }
    }
    /// <summary>
    /// A fixed diagram: apps pass through the service to the internet, with the refused path
    /// crossed out below; then the watch and the service guard each other.
    /// </summary>
    static FrameworkElement Drawing()
    {
        var outer = new StackPanel { Spacing = 16 };

        var lockPart = new Grid { ColumnSpacing = 8 };
        // Five columns: the nodes take 1 part each and the two arrows between them 0.6, so with
        // three nodes the arrows get 1.2 of 4.2 parts of the width.
        foreach (var width in new double[] { 1, 0.6, 1, 0.6, 1 })
            lockPart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        lockPart.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        lockPart.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(lockPart, Node(AppsGlyph, StaysOn.Apps, false), 0);
        Place(lockPart, Arrow(), 1);
        Place(lockPart, Node("\uEA18", "CalneTo", true), 2);
        Place(lockPart, Arrow(), 3);
        Place(lockPart, Node(GlobeGlyph, StaysOn.Internet, false), 4);
        // The crossed-out path sits below the one it refuses, so it covers none of the nodes.
        var crossed = CrossedPath(StaysOn.OwnLookups);
        // The crossed path spans all five columns in the second row.
        Grid.SetRow(crossed, 1); Grid.SetColumnSpan(crossed, 5);
        lockPart.Children.Add(crossed);
        outer.Children.Add(Part(ProtectWords.NetworkLock, lockPart));

        outer.Children.Add(new Rectangle { Height = 1, Fill = SleepKit.B("SXLineSoftBrush") });

        var guardPart = new Grid { ColumnSpacing = 8 };
        // Three columns, with the middle one a little wider for the both-ways glyph and its
        // caption.
        foreach (var width in new double[] { 1, 1.2, 1 })
            guardPart.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        Place(guardPart, Node(EyeGlyph, "CalneTo Watch", false), 0);
        var pair = Shell.Kit.Stack(4,
            SleepKit.Glyph(BothWaysGlyph, 20, SleepKit.B("SXBrandInkBrush"), true),
            Centered(Shell.Kit.Text(StaysOn.EachOther, "SXCaption", "SXText2Brush")));
        pair.VerticalAlignment = VerticalAlignment.Center;
        pair.HorizontalAlignment = HorizontalAlignment.Center;
        Place(guardPart, pair, 1);
        Place(guardPart, Node("\uEA18", "CalneTo Service", true), 2);
        outer.Children.Add(Part(ProtectWords.BackupGuard, guardPart));

        var frame = SleepKit.Section(outer, new Thickness(20, 16, 20, 18));
        // The diagram is drawn from shapes, so it is given a spoken name built from the plain
        // sentences of both parts.
        AutomationProperties.SetName(frame,
            $"{ProtectWords.NetworkLock}: {StaysOn.LockPlain} {ProtectWords.BackupGuard}: {StaysOn.GuardPlain}");
        return frame;
    }

    static FrameworkElement Part(string title, FrameworkElement drawing)
    {
        var label = SleepKit.SectionLabel(title);
        label.Foreground = SleepKit.B("SXText3Brush");
        return Shell.Kit.Stack(12, label, drawing);
    }

    static void Place(Grid grid, FrameworkElement item, int column)
    {
        Grid.SetColumn(item, column);
        grid.Children.Add(item);
    }

    // Captions under the drawing's nodes may wrap at narrow widths, so they are centred
    // line by line.
    static TextBlock Centered(TextBlock text)
    {
        text.TextAlignment = TextAlignment.Center;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        return text;
    }

    /// <summary>
    /// A diagram node: a 52-pixel rounded tile with a glyph and a centred caption. Brand nodes get
    /// the filled brand colours, others the sunk background.
    /// </summary>
    static FrameworkElement Node(string glyph, string name, bool brand)
    {
        var tile = new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(16),
            Background = SleepKit.B(brand ? "SXBrandBrush" : "SXSunkBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = SleepKit.Glyph(glyph, 22, SleepKit.B(brand ? "SXOnBrandBrush" : "SXText2Brush"), true)
        };
        var stack = Shell.Kit.Stack(6, tile, Centered(Shell.Kit.Text(name, "SXLabel", "SXTextBrush")));
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        return stack;
    }

    static FrameworkElement Arrow()
    {
        // The arrow's 52-pixel height matches the node tiles and it is aligned to the top, so the
        // line runs through the middle of the tiles rather than the middle of tile plus caption.
        var grid = new Grid { Height = 52, VerticalAlignment = VerticalAlignment.Top };
        grid.Children.Add(new Rectangle
        {
            Height = 2, Fill = SleepKit.B("SXBrandInkBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        });
        var head = SleepKit.Glyph(ArrowGlyph, 14, SleepKit.B("SXBrandInkBrush"), true);
        head.HorizontalAlignment = HorizontalAlignment.Right;
        head.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(head);
        return grid;
    }

    // The path the lock refuses, crossed out and captioned with the given words.
    static FrameworkElement CrossedPath(string name)
    {
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0), Height = 28 };
        // The dashed line is stretched to the grid's width, whatever its own length.
        grid.Children.Add(new Line
        {
            X1 = 0, X2 = 4000, Stroke = SleepKit.B("SXText3Brush"), StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            VerticalAlignment = VerticalAlignment.Center, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
            Margin = new Thickness(26, 0, 26, 0)
        });
        var tag = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        tag.Children.Add(new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = SleepKit.B("SXCoralTintBrush"),
            Child = SleepKit.Glyph(BlockGlyph, 10, SleepKit.B("SXCoralInkBrush"), true)
        });
        tag.Children.Add(Shell.Kit.Text(name, "SXCaption", "SXText2Brush"));
        // The caption sits on a surface-coloured backing, which hides the dashes behind the words.
        grid.Children.Add(new Border { Background = SleepKit.B("SXSurfaceBrush"), Padding = new Thickness(8, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Center, Child = tag });
        return grid;
    }

    /// <summary>
    /// A part card: glyph tile, title and status pill on one row, then the plain sentence, the
    /// checked line when present, the cover rows and the footnotes.
    /// </summary>
    static FrameworkElement PartCard(string title, string glyph, RowMark mark, string plain,
                                     string checkedLine, IReadOnlyList<CoverRow> covers,
                                     IReadOnlyList<string> notes)
    {
        var stack = new StackPanel { Spacing = 12 };
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(12),
            Background = SleepKit.B("SXBrandBrush"),
            Child = SleepKit.Glyph(glyph, 18, SleepKit.B("SXOnBrandBrush"), true)
        });
        var name = Shell.Kit.Fredoka(title, 20, "SXTextBrush");
        name.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(name, AutomationHeadingLevel.Level2);
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        var pill = PowerPage.MarkPill(mark);
        pill.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(pill, 2);
        row.Children.Add(pill);
        stack.Children.Add(row);
        stack.Children.Add(Shell.Kit.Text(plain, "SXBody", "SXTextBrush"));
        if (checkedLine is not null)
        {
            var checkedRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            checkedRow.Children.Add(SleepKit.Glyph("\uE823", 12, SleepKit.B("SXText3Brush"), true));
            checkedRow.Children.Add(Shell.Kit.Text(checkedLine, "SXCaption", "SXText3Brush"));
            stack.Children.Add(checkedRow);
        }
        stack.Children.Add(PowerPage.CoverRows(covers));
        foreach (var note in notes) stack.Children.Add(PowerPage.Footnote(note, ""));

        var frame = SleepKit.Section(stack, new Thickness(20, 18, 20, 16));
        // The section's spoken name joins title, state, sentence and checked line, so a screen
        // reader gets the card's gist in one pass.
        AutomationProperties.SetName(frame, $"{title}, {mark.Words}. {plain} {checkedLine}");
        return frame;
    }
}
