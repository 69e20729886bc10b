/*
 * Builds and redraws a page for the two block lists, sites and words, held in the policy that
 * ProtectionWatcher carries. Every change of text, tab, selection, plan or policy runs through
 * Draw. Draw reads the inputs once, folds them into a state string, and rebuilds the field,
 * notices, entry hints, rows, side cards and footer only when that string differs from the last
 * one drawn. Edits go through Run and Propose, which copy the watcher's policy, apply a SiteList
 * edit, propose it and retry once if it is stale. The outcome then becomes a toast with an
 * optional undo, a callout, or a plain redraw. Sheets for adding many and for the plan offer are
 * laid over the page in the root grid.
 */
using CalneTo.App.Services;
using CalneTo.App.SleepMode;
using CalneTo.App.Shell;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;
using ChallengesKit = CalneTo.App.Challenges.ChallengesKit;
using Pieces = CalneTo.App.FirstRun.Pieces;
using L = CalneTo.Core.Languages.Lang;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;
using CalneTo.App.Learn;
using Windows.Foundation;
using static CalneTo.App.Shell.Kit;
using static CalneTo.App.SleepMode.SleepKit;
using static CalneTo.App.Challenges.ChallengesKit;
using static CalneTo.App.FirstRun.Pieces;
using Microsoft.UI.Text;

namespace CalneTo.App.Protect;

/// <summary>Words and sites, on one page. The Blocker shows how many of each it holds and says go
/// here to change them, so adding has to live where someone looks. And removing has to reach
/// everything the blocker holds, which nobody can scroll this window to see at once.</summary>
public sealed partial class SitesPage : UserControl
{
    /// <summary>The width where the entry field and the list share a row. This is a window the
    /// person can make as small as one screen will let them.</summary>
    private const double TwoColumns = 760;
    /// <summary>
    /// Width of the side column in the two-column layout; the list card takes the rest as a star
    /// column.
    /// </summary>
    private const double SideWidth = 300;
    /// <summary>
    /// Height of the text field. The add button inside it is made 12 less, which leaves 6 above and
    /// below it.
    /// </summary>
    private const double FieldHeight = 46;

    /// <summary>
    /// Glyph strings drawn with SleepKit.Glyph and FontIcon; Search and Globe are also reused as
    /// the icons in the side facts and the empty state.
    /// </summary>
    private const string Search = "\uE721";
    private const string Globe = "\uE774";
    private const string List = "\uE8FD";
    private const string Enter = "\uE751";
    private const string Info = "\uE946";
    private const string Copy = "\uE8C8";

    /// <summary>
    /// Source of the policy and of its Changed event. Every edit is proposed back through it.
    /// </summary>
    private readonly ProtectionWatcher _watcher;
    /// <summary>
    /// Plan and sign-in state. Warrior() reads it, and its Changed event also triggers Draw.
    /// </summary>
    private readonly Account _account;
    private readonly Action _back;
    private readonly Action _openBlocker;

    /// <summary>
    /// Built lazily by DrawSide on the first draw and then reused, so the card keeps its hover
    /// state and pill host across redraws.
    /// </summary>
    private Button? _emberCard;
    /// <summary>
    /// Created by Field() in the constructor. Its Text is the one input that Draw, Submit and the
    /// entry hints all read.
    /// </summary>
    private readonly TextBox _field;
    private readonly FrameworkElement _keycap;
    private readonly Button _add;
    private readonly Border _listCard;
    private readonly Grid _frame;
    /// <summary>
    /// The sheet currently laid over the page, if any. Show and CloseSheet keep at most one in
    /// _root.
    /// </summary>
    private FrameworkElement? _sheet;
    /// <summary>
    /// True while Run is waiting on a proposal. Buttons that would start another edit are disabled
    /// while it is set, and Submit, AddAsync and RemoveAsync return early.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Selection mode. Rows become toggle buttons, the selection bar appears in the footer and
    /// suggestions are hidden.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Which list is shown. It starts at the enum's default value and is changed only by Switch.
    /// </summary>
    private BlockList _tab;
    /// <summary>
    /// Whether blocked words are shown in clear text. It resets to hidden on every tab switch.
    /// </summary>
    private bool _showWords;
    private Toast? _toast;
    /// <summary>
    /// Set while the pointer is over the toast, so a pending EndToastAsync leaves it up.
    /// </summary>
    private bool _toastHeld;
    /// <summary>
    /// The last Refused or Unreachable outcome from Run, turned into a callout by
    /// SleepWords.Outcome. Run clears it at the start of every edit.
    /// </summary>
    private SleepOutcome? _outcome;
    /// <summary>
    /// The state string of the last completed draw. Setting it to null forces the next Draw to
    /// rebuild everything.
    /// </summary>
    private string? _drawn;

    private readonly Grid _root = new();
    private readonly Grid _body = new() { ColumnSpacing = 16, RowSpacing = 16 };
    private readonly StackPanel _list = new() { Spacing = 10 };
    private readonly StackPanel _notice = new() { Spacing = 8 };
    private readonly StackPanel _below = new() { Spacing = 6 };
    private readonly StackPanel _side = new() { Spacing = 12 };
    private readonly StackPanel _sideRest = new() { Spacing = 12 };
    /// <summary>
    /// Holds the adult-blocker pill on the Ember card. DrawSide swaps its content, so the card
    /// itself is never rebuilt.
    /// </summary>
    private readonly ContentControl _emberPill = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsTabStop = false };
    private readonly TextBlock _emberLine = Text("", "SXCaption", "SXText3Brush");
    /// <summary>
    /// Footer pinned to the bottom of _root, outside the scroll viewer, for the toast and the
    /// selection bar.
    /// </summary>
    private readonly StackPanel _foot = new() { Spacing = 12, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(32, 0, 32, 24) };
    /// <summary>
    /// Starts true so the first Lay, run before any size is known, builds the two-column grid. The
    /// first SizeChanged corrects it if the frame is narrower.
    /// </summary>
    private bool _wide = true;
    private readonly ContentControl _tabs = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
    /// <summary>
    /// Keys of rows picked in selection mode. Draw prunes it to keys of rows that are present and
    /// pickable.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of rows just added, highlighted for a moment. MarkFresh replaces the whole set rather
    /// than editing it, so an older timer can tell by reference that a newer batch has taken over.
    /// </summary>
    private HashSet<string> _fresh = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the static tree once: list card and side stack in _body, under a header, inside a
    /// scroll viewer, with the footer overlaid in _root.
    /// </summary>
    public SitesPage(ProtectionWatcher watcher, Account account, Action back, Action openBlocker)
    {
        (_watcher, _account, _back, _openBlocker) = (watcher, account, back, openBlocker);

        (_field, var fieldRow, _keycap, _add) = Field();
        _list.Children.Add(_tabs);
        _list.Children.Add(_notice);
        _list.Children.Add(fieldRow);
        _list.Children.Add(_below);
        _listCard = Section(_list, new Thickness(14));
        _listCard.VerticalAlignment = VerticalAlignment.Top;
        _body.Children.Add(_listCard);
        _body.Children.Add(_side);

        var frame = new StackPanel { MaxWidth = 1120, Spacing = 0 };
        var header = Header();
        header.Margin = new Thickness(0, 0, 0, 16);
        frame.Children.Add(header);
        frame.Children.Add(_body);
        // FramePadding(0) is the padding without room for the footer. Draw raises it when a toast
        // or the selection bar is showing.
        _frame = new Grid { Padding = FramePadding(0) };
        _frame.Children.Add(frame);

        // Horizontal scrolling is turned off so the width change reaches the frame and Lay can
        // switch to one column instead of overflowing sideways.
        _root.Children.Add(new ScrollViewer { Content = _frame, HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _root.Children.Add(_foot);
        Content = _root;
        Lay();

        // Alt plus Left goes back. VirtualKeyModifiers.Menu is the Alt key.
        var left = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        left.Invoked += (_, e) => { e.Handled = true; _back(); };
        KeyboardAccelerators.Add(left);

        var find = new KeyboardAccelerator { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
        // Selecting all the text lets Ctrl F followed by typing replace an old search straight
        // away.
        find.Invoked += (_, e) => { e.Handled = true; _field.Focus(FocusState.Keyboard); _field.SelectAll(); };
        KeyboardAccelerators.Add(find);

        // The layout is rebuilt only when the frame crosses the 760 threshold. For example,
        // resizing from 900 to 800 keeps two columns and does nothing, while 800 to 700 calls Lay
        // once.
        frame.SizeChanged += (_, e) =>
        {
            var wide = e.NewSize.Width >= TwoColumns;
            if (wide == _wide) return;
            _wide = wide;
            Lay();
        };

        Loaded += (_, _) =>
        {
            // Handlers are attached on Loaded and removed on Unloaded, so a page that is not in
            // the tree stops redrawing.
            _watcher.Changed += Draw;
            _account.Changed += Draw;
            // Cleared so a page loaded again draws everything fresh, even if its inputs match the
            // last state string.
            _drawn = null;
            Draw();
            // Not awaited. When the plan arrives, Account.Changed calls Draw, which brings
            // Warrior() out of its unknown state.
            _account.RefreshPlanAsync();
            DemoAsync();
        };
        Unloaded += (_, _) =>
        {
            _watcher.Changed -= Draw;
            _account.Changed -= Draw;
        };
    }

    private Grid Header() => PushedHeader(Kit.Header(SitesWords.Title), _back);

    /// <summary>
    /// Rebuilds the grid definitions for the current _wide. The list card keeps row 0 and column 0
    /// in both layouts; only the side stack moves, to column 1 when wide or to row 1 when narrow.
    /// </summary>
    private void Lay()
    {
        _body.ColumnDefinitions.Clear();
        _body.RowDefinitions.Clear();
        if (_wide)
        {
            _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SideWidth) });
            Grid.SetRow(_side, 0);
            Grid.SetColumn(_side, 1);
        }
        else
        {
            _body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(_side, 1);
            Grid.SetColumn(_side, 0);
        }
    }

    /// <summary>Null while a signed-in person's plan is still unknown, and not a warrior when
    /// nobody is signed in.</summary>
    private bool? Warrior() => _account.Plan is { } plan && plan.Kind != WarriorPlanKind.Unknown
        ? _account.Warrior
        : _account.SignedIn ? null : false;

    /// <summary>
    /// Same rule Draw uses: the policy counts only while the protection is answering. Otherwise the
    /// actions here treat it as absent.
    /// </summary>
    private Core.Policy.PolicyDocument? Policy() => Inputs().Reach == ProtectReach.Ready ? _watcher.Policy : null;

    /// <summary>What the page is drawn from: the watcher's status and policy, the plan and the clock now.</summary>
    ProtectInputs Inputs() => new(_watcher.Status, _watcher.Asked, AppInfo.Installed, _watcher.Policy,
        _account.Warrior, OnGuardMemory.Reached() is not null, DateTimeOffset.Now);

    /// <summary>
    /// Central redraw. It computes every input first, then rebuilds only if the fingerprint of
    /// those inputs has changed.
    /// </summary>
    private void Draw()
    {
        var inputs = Inputs();
        var now = inputs.Now;
        // One read of the loading state decides the whole screen.
        var policy = inputs.Reach == ProtectReach.Ready ? inputs.Policy : null;
        var warrior = Warrior();
        var text = _field.Text;
        // Whether browsing is connected. This gates the words list: with it off, the field is
        // disabled on the Words tab and a notice says why.
        var browsingConnected = BrowsingLink.Read(_watcher).Carried;
        var entry = policy is null ? null : SiteList.Of(text, policy, warrior, _tab, browsingConnected);
        // Whether the typed text filters this tab's rows. When it does not, for example on hidden
        // words, the rows come unfiltered and hiddenSearch below reports that the text was
        // ignored.
        var searching = SiteList.Searches(_tab, _showWords);
        var rows = policy is null
            ? Array.Empty<SiteRow>()
            : SiteList.Rows(_tab, policy, searching ? text : "", searching ? entry : null, now, _fresh);
        var hiddenSearch = !searching && text.Trim().Length > 0;
        // Suggestions are off while selecting, because pressing a chip would add to a list whose
        // rows are being picked.
        var suggestions = policy is not null && !_selecting
            ? SiteList.Suggestions(_tab, text, policy, warrior)
            : Array.Empty<string>();
        // Prunes picks to rows that are present and pickable now. Typing a filter while selecting
        // therefore drops picks that the filter hides, and the selection bar's count always
        // matches visible rows.
        _picked.RemoveWhere(k => !rows.Any(r => r.Key == k && r.CanPick));
        var callout = SleepWords.Outcome(_outcome, now);
        var locked = policy?.Locks.IsLocked(now) == true;
        // Fingerprint of everything the screen shows. It includes the minute, so pills that count
        // down change when Draw next runs in a new minute. Each row contributes item, removal,
        // fresh and lit, so a change in any of them forces a rebuild.
        var state = $"{_wide}|{inputs.Reach}|{policy?.Version}|{warrior}|{_account.SignedIn}|{policy?.Blocker.Adult}|{locked}|{text}|{_busy}|{_selecting}|{_tab}|{_showWords}|{browsingConnected}|{policy?.Lists.Sites.Count}|{policy?.Lists.Keywords.Count}|{string.Join(",", _picked)}|{_toast?.Id}|{callout}|{now:yyyyMMddHHmm}|{string.Join(",", suggestions)}|{entry?.Adds}|{entry?.Refusal}|{entry?.PastReason}|{string.Join(",", rows.Select(r => $"{r.Item}:{r.Removal}:{r.Fresh}:{r.Lit}"))}";
        if (state == _drawn) return;
        _drawn = state;

        // Sites can always be typed once a policy is known; words only once browsing is connected.
        _field.IsEnabled = policy is not null && (_tab == BlockList.Sites || browsingConnected);
        _field.PlaceholderText = policy is null ? ProtectWords.Checking : SitesWords.FieldOf(_tab);
        // A screen reader that only reached for the placeholder would say "Checking…" for a
        // field that is waiting on the list, which is no name at all.
        AutomationProperties.SetName(_field, SitesWords.FieldOf(_tab));
        // The Ctrl F hint shows only on an empty, usable field, so it never overlaps typed text or
        // the add button.
        _keycap.Visibility = text.Length == 0 && _field.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        var canAdd = text.Trim().Length > 0 && _field.IsEnabled;
        _add.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
        // The button stays enabled for a NeedsWarrior refusal, because Submit turns that case into
        // the plan offer instead of doing nothing.
        _add.IsEnabled = !_busy && entry is not null && (entry.Adds || entry.Refusal == SiteRefusal.NeedsWarrior || entry.PastReason == SiteRefusal.NeedsWarrior);
        // The text gives way to the add button's room when the button is there at all.
        _field.Padding = new Thickness(40, 12, canAdd ? 84 : 12, 0);

        // Rebuilt on each draw so the tab labels carry the current counts.
        _tabs.Content = Tabs(policy);

        _notice.Children.Clear();
        // Shown whenever the protection stops answering, so the person reaching for these lists
        // knows why they are not working.
        if (inputs.Reach == ProtectReach.Unreachable)
            _notice.Children.Add(SleepKit.Callout(new SleepCallout($"{ProtectWords.NotAnsweringTitle}. {ProtectWords.NotAnsweringLine}", Core.SleepMode.CalloutHue.Sun, SleepGlyph.Alert)));
        else if (inputs.Reach == ProtectReach.CantRead)
            _notice.Children.Add(SleepKit.Callout(new SleepCallout(ProtectWords.CantReadLine, Core.SleepMode.CalloutHue.Sun, SleepGlyph.Alert)));
        // Words are refused without a browsing connection, so the reason is shown above the field,
        // which is disabled in that case.
        if (policy is not null && _tab == BlockList.Words && !browsingConnected)
            _notice.Children.Add(SleepKit.Callout(new SleepCallout(BrowsingWords.NotConnectedYet, Core.SleepMode.CalloutHue.Sun, SleepGlyph.Alert)));
        if (callout is not null) _notice.Children.Add(SleepKit.Callout(callout));
        // Collapsed when empty so the panel's spacing leaves no gap above the field.
        _notice.Visibility = _notice.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        _below.Children.Clear();
        if (entry is not null) EntryRows(entry, rows);
        // With a policy, the list is drawn. Without one, the skeleton is drawn only while loading;
        // the CantRead and Unreachable cases already have a notice above.
        if (policy is not null) ListRows(policy, rows, entry, now, hiddenSearch, suggestions);
        // Before the protection has answered at all there is nothing here to be empty about.
        else if (inputs.Reach == ProtectReach.Loading) _below.Children.Add(Skeleton());

        DrawSide(policy, warrior, locked);
        DrawFoot(rows);
        // 88 leaves room under the last row for the footer, so the toast or selection bar never
        // covers it.
        _frame.Padding = FramePadding(_selecting || _toast is not null ? 88 : 0);

        // Said through the same live region the change text earns.
        if (callout is not null) Announce(callout.Text);
    }

    /// <summary>
    /// Two-segment control. Once the policy is known each label carries its count, for example
    /// "Sites · 12". The callback maps index 0 to Sites and anything else to Words.
    /// </summary>
    private FrameworkElement Tabs(CalneTo.Core.Policy.PolicyDocument? policy)
    {
        string Name(BlockList kind, string name) => policy is null ? name : $"{name} · {SiteList.Items(kind, policy).Count}";
        return ChallengesKit.Segmented(
            [Name(BlockList.Sites, SitesWords.SitesTab), Name(BlockList.Words, SitesWords.WordsTab)],
            _tab == BlockList.Sites ? 0 : 1,
            n => Switch(n == 0 ? BlockList.Sites : BlockList.Words),
            SitesWords.WhichList);
    }

    /// <summary>
    /// Switching tabs resets the words' visibility, selection and picks, so nothing picked on one
    /// list can be removed from the other.
    /// </summary>
    private void Switch(BlockList tab)
    {
        if (tab == _tab) return;
        _tab = tab;
        _showWords = false;
        _selecting = false;
        _picked.Clear();
        // The text is cleared rather than carried across, because the two lists admit different
        // things and a word can never be a site. Carrying the text over would either be refused
        // straight away or be added to the wrong list.
        _field.Text = "";
        // Forced redraw, although the text change has usually already drawn once. It makes sure
        // the cleared state is shown even when the field was already empty.
        _drawn = null;
        Draw();
    }

    /// <summary>
    /// Builds the field with its search glyph, Ctrl F hint and add button layered in one grid cell.
    /// The tuple hands back the parts Draw needs to toggle.
    /// </summary>
    private (TextBox Field, FrameworkElement Frame, FrameworkElement Keycap, Button Add) Field()
    {
        var field = Kit.Field(new TextBox
        {
            PlaceholderText = ProtectWords.Checking,
            Height = FieldHeight,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(40, 12, 12, 0),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
            IsEnabled = false     // switched on with the lists, because adding needs there to be a list
        });
        State(field, "TextControlBorderBrushFocused", SleepKit.B("SXBrandBrush"));
        AutomationProperties.SetName(field, SitesWords.Field);
        // Every keystroke redraws; the state string keeps that cheap when nothing visible changes.
        AutomationProperties.SetHelpText(field, L.T("Enter adds it. Paste a list with commas between them to add many."));
        field.TextChanged += (_, _) => Draw();
        field.KeyDown += (_, e) =>
        {
            // Enter is marked handled before Submit, so the key does not also reach other
            // handlers. Escape is handled only when there is text to clear, so an empty field lets
            // it through.
            if (e.Key == VirtualKey.Enter) { e.Handled = true; Submit(); }
            else if (e.Key == VirtualKey.Escape && field.Text.Length > 0) { e.Handled = true; field.Text = ""; }
        };
        // Pasting a list of twenty is the common case, so pasted lines are joined with commas and
        // taken together rather than refused one at a time.
        field.Paste += async (_, e) =>
        {
            var content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.Text)) return;
            e.Handled = true;
            string clip;
            try
            {
                clip = await content.GetTextAsync();
            }
            catch (Exception) { return; }
            // Trace: a clipboard holding "a.com\r\n\r\nb.com \n" splits into "a.com" and "b.com",
            // since empty and blank entries are dropped and the rest trimmed, and becomes "a.com,
            // b.com".
            var pasted = string.Join(", ", clip.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            var at = field.SelectionStart;
            // The pasted text replaces the current selection, and the caret moves to just after
            // it, as a normal paste would leave it.
            field.Text = field.Text.Remove(at, field.SelectionLength).Insert(at, pasted);
            field.SelectionStart = at + pasted.Length;
        };

        var glyph = SleepKit.Glyph(Search, 15, SleepKit.B("SXText2Brush"), bold: true);
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.Margin = new Thickness(15, 0, 0, 0);
        // The glyph and keycap ignore the pointer so clicks on them still reach the field
        // underneath.
        glyph.IsHitTestVisible = false;

        var keycap = Keycap("Ctrl F");
        keycap.HorizontalAlignment = HorizontalAlignment.Right;
        keycap.VerticalAlignment = VerticalAlignment.Center;
        keycap.Margin = new Thickness(0, 0, 12, 0);
        keycap.IsHitTestVisible = false;

        // Clicks go through the same Submit as Enter, so the button and the key always agree on
        // what happens.
        var addButton = Kit.Primary(SitesWords.AddButton, delegate { Submit(); });
        addButton.MinHeight = 0;
        addButton.MinWidth = 0;
        addButton.Height = FieldHeight - 12;
        addButton.Padding = new Thickness(16, 0, 16, 1);
        addButton.CornerRadius = new CornerRadius(10);
        addButton.HorizontalAlignment = HorizontalAlignment.Right;
        addButton.VerticalAlignment = VerticalAlignment.Center;
        addButton.Margin = new Thickness(0, 0, 6, 0);
        // Kept collapsed until Draw finds text to add.
        addButton.Visibility = Visibility.Collapsed;

        var grid = new Grid();
        grid.Children.Add(field);
        grid.Children.Add(glyph);
        grid.Children.Add(keycap);
        grid.Children.Add(addButton);
        return (field, grid, keycap, addButton);
    }

    /// <summary>
    /// A small bordered key label, used here for the Ctrl F hint.
    /// </summary>
    private static Border Keycap(string text) => new()
    {
        BorderBrush = SleepKit.B("SXLineBrush"),
        BorderThickness = new Thickness(1),
        Background = SleepKit.B("SXSurfaceBrush"),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(6, 1, 6, 2),
        Child = Nunito(text, 11, FontWeights.Black, "SXText2Brush")
    };

    // ============================ What typing leads to ============================

    /// <summary>Everything the typed text leads to, above the list: what adding it would be,
    /// why it cannot be added, and the other thing it may have meant.</summary>
    private void EntryRows(SiteEntry entry, IReadOnlyList<SiteRow> rows)
    {
        var browsingConnected = BrowsingLink.Read(_watcher).Carried;
        if (entry.Adds)
            _below.Children.Add(AddRow(SitesWords.Add(entry), SitesWords.AddLine(entry, browsingConnected), Submit));
        else if (entry.Many)
        {
            _below.Children.Add(Hint(SitesWords.NothingFits(entry, browsingConnected), entry.PastReason));
            return;
        }
        else if (entry.Refusal is { } why)
        {
            // A "no match" line says the same thing as the rows below, so it is only said when
            // there are no rows to say it.
            if (why is not (SiteRefusal.NotASite or SiteRefusal.WordLength) || rows.Count == 0)
                _below.Children.Add(Hint(SitesWords.Refusal(why, _tab), why));
        }

        if (SitesWords.Other(entry) is { } other)
            _below.Children.Add(OtherRow(entry, other));
    }

    /// <summary>
    /// The alternative reading of the text goes into exactly one list: the site if there is one,
    /// otherwise the word.
    /// </summary>
    private Button OtherRow(SiteEntry entry, (string, string) other) =>
        AddRow(other.Item1, other.Item2, () =>
        {
            if (entry.OtherSite is { } site) _ = AddAsync([site], []);
            else if (entry.OtherWord is { } word) _ = AddAsync([], [word]);
        }, lit: false);

    /// <summary>
    /// A row-sized button for an add. When lit it has the brand wash and the Enter keycap, marking
    /// it as the row that Enter triggers through Submit. The unlit alternative row gets a soft
    /// border and no keycap.
    /// </summary>
    private Button AddRow(string titleText, string lineText, Action press, bool lit = true)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 8, 12, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var plus = SleepKit.Glyph("\uE710", 16, SleepKit.B("SXBrandInkBrush"), bold: true);
        plus.Width = 32;
        plus.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(plus);

        var title = Kit.Text(titleText, "SXLabel", "SXTextBrush");
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.TextWrapping = TextWrapping.NoWrap;
        var lines = Kit.Stack(0, [title, Kit.Text(lineText, "SXCaption", "SXText2Brush")]);
        lines.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(lines, 1);
        grid.Children.Add(lines);

        var enter = new Border
        {
            BorderBrush = SleepKit.B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            Background = SleepKit.B("SXSurfaceBrush"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(5, 2, 5, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = SleepKit.Glyph(Enter, 11, SleepKit.B("SXTextBrush"), bold: true)
        };
        Grid.SetColumn(enter, 2);
        if (lit) grid.Children.Add(enter);

        var row = new Button
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = grid,
            Background = lit ? SleepKit.B("SXBrandWashBrush") : Theme.Clear,
            BorderBrush = lit ? null : SleepKit.B("SXLineSoftBrush"),
            BorderThickness = new Thickness(lit ? 0 : 1),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsEnabled = !_busy
        };
        // Title and line are joined for screen readers, because the grid's visual parts would
        // otherwise be read one by one.
        AutomationProperties.SetName(row, $"{titleText}. {lineText}");
        row.Click += delegate { press(); };
        return row;
    }

    private FrameworkElement Hint(string text, SiteRefusal? refusal)
    {
        // An empty glyph chooses the crown path below instead of a font icon. NotCarried,
        // WordLength and NeedsWarrior each get their own ink; everything else is informational
        // grey.
        var (glyph, ink) = refusal switch
        {
            SiteRefusal.NotCarried => ("\uEC61", "SXLeafInkBrush"),
            SiteRefusal.WordLength or SiteRefusal.NeedsWarrior => ("", "SXSunInkBrush"),
            _ => (Info, "SXText3Brush")
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, MinHeight = 28, Padding = new Thickness(8, 0, 8, 0) };
        if (glyph.Length > 0)
        {
            var icon = SleepKit.Glyph(glyph, 13, SleepKit.B(ink), bold: true);
            icon.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(icon);
        }
        else
        {
            row.Children.Add(Crown(SleepKit.B(ink)));
        }
        var label = Kit.Text(text, "SXCaption", ink);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        // Only a refusal that the plan lifts carries a link to the offer.
        if (refusal == SiteRefusal.NeedsWarrior)
            row.Children.Add(Link(SitesWords.SeeWarrior, Offer));
        // Polite, so a new reason is read after the current speech rather than cutting across
        // typing.
        AutomationProperties.SetLiveSetting(row, AutomationLiveSetting.Polite);
        return row;
    }

    /// <summary>
    /// Vector crown drawn from path data, scaled uniformly into a 13 by 13 box and filled with the
    /// given ink.
    /// </summary>
    private static FrameworkElement Crown(Brush ink)
    {
        return new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = Pieces.Geometry("M1.5,4.5 L5,8 L8,2.5 L11,8 L14.5,4.5 L13.3,12 L2.7,12 Z M2.7,13 L13.3,13 L13.3,14.8 L2.7,14.8 Z"),
            Fill = ink,
            Stretch = Stretch.Uniform,
            Width = 13,
            Height = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Text button that takes a brand wash on hover and clears it on exit, because the plain style
    /// gives no hover of its own here.
    /// </summary>
    private static Button Link(string text, Action action)
    {
        var button = new Button
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = Kit.Nunito(text, 14, FontWeights.Black, "SXBrandInkBrush"),
            Padding = new Thickness(4, 2, 4, 2),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(button, text);
        button.PointerEntered += (_, _) => button.Background = Theme.Wash(button, "SXBrand", 0.1);
        button.PointerExited += (_, _) => button.Background = Theme.Clear;
        button.Click += (_, _) => action();
        return button;
    }

    // ============================ The list ============================

    private void ListRows(Core.Policy.PolicyDocument policy, IReadOnlyList<SiteRow> rows, SiteEntry? entry,
        DateTimeOffset now, bool hiddenSearch, IReadOnlyList<string> suggestions)
    {
        // Total count for the tab, independent of the search, so the heading and the empty state
        // follow the whole list.
        var total = SiteList.Items(_tab, policy).Count;

        var heading = new Grid { Padding = new Thickness(8, 8, 8, 0), MinHeight = 32 };
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var flavour = SleepKit.SectionLabel(SitesWords.Overline(_tab, total));
        flavour.Foreground = SleepKit.B("SXText3Brush");
        flavour.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(flavour);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Adding many is hidden while selecting, so no sheet can change the list under the picks.
        if (!_selecting) actions.Children.Add(Link(SitesWords.AddMany, OpenAddMany));
        if (total > 0)
        {
            if (_tab == BlockList.Words && !_selecting)
                actions.Children.Add(Link(_showWords ? SitesWords.HideWords : SitesWords.ShowWords, () => { _showWords = !_showWords; Draw(); }));
            if (_selecting)
            {
                // Picks only pickable rows among those on screen, which are already filtered by
                // the search.
                actions.Children.Add(Link(SitesWords.SelectAll, () =>
                {
                    foreach (var row in rows.Where(r => r.CanPick)) _picked.Add(row.Key);
                    Draw();
                }));
                actions.Children.Add(Link(SitesWords.Done, StopSelecting));
            }
            else
            {
                actions.Children.Add(Link(SitesWords.Select, () => { _selecting = true; Draw(); }));
            }
        }
        Grid.SetColumn(actions, 1);
        heading.Children.Add(actions);
        _below.Children.Add(heading);

        // On the words tab the items are masked by default, and this line says so above the rows.
        if (_tab == BlockList.Words && total > 0 && !_showWords)
        {
            var hiddenLine = Kit.Text(SitesWords.HiddenLine, "SXCaption", "SXText3Brush");
            hiddenLine.Margin = new Thickness(8, 0, 8, 0);
            _below.Children.Add(hiddenLine);
        }

        // Empty list: the empty card and any suggestions, then stop. When there are suggestions
        // the card is drawn tight so they stay in view.
        if (total == 0)
        {
            _below.Children.Add(Empty(_tab, suggestions.Count > 0));
            Suggest(suggestions);
            return;
        }
        // Text was typed, but this tab does not filter by it, so the rows are not drawn and a line
        // with the total takes their place.
        if (hiddenSearch)
        {
            // Said where the rows would be, rather than letting the boxes stand alone.
            var hidden = Kit.Text(SitesWords.HiddenSearch(total), "SXCaption", "SXText2Brush");
            hidden.Margin = new Thickness(8, 12, 8, 12);
            _below.Children.Add(hidden);
            return;
        }
        if (rows.Count == 0)
        {
            // The no-match line is written only when EntryRows had nothing to say about the text,
            // so the same fact is never shown twice.
            if (entry is null or { Adds: false, Refusal: null, Many: false })
            {
                var noMatch = Kit.Text(SitesWords.NoMatch, "SXCaption", "SXText3Brush");
                noMatch.Margin = new Thickness(8, 12, 8, 12);
                _below.Children.Add(noMatch);
            }
            return;
        }

        var panel = new StackPanel();
        for (var i = 0; i < rows.Count; i++)
        {
            if (i > 0)
                panel.Children.Add(new Border { Height = 1, Background = SleepKit.B("SXLineSoftBrush"), Margin = new Thickness(_selecting ? 86 : 54, 0, 10, 0) });
            panel.Children.Add(Row(rows[i], now));
        }
        _below.Children.Add(panel);
        Suggest(suggestions);
    }

    /// <summary>
    /// Lays suggestions out as a wrapping cloud of chips. Each chip adds that single site to the
    /// sites list, whatever tab is open.
    /// </summary>
    private void Suggest(IReadOnlyList<string> suggestions)
    {
        if (suggestions.Count == 0) return;
        var heading = SleepKit.SectionLabel(SitesWords.Suggestions);
        heading.Foreground = SleepKit.B("SXText3Brush");
        heading.Margin = new Thickness(8, 12, 8, 0);
        _below.Children.Add(heading);

        var cloud = new FlowPanel(8, 8) { Margin = new Thickness(8, 0, 8, 8) };
        foreach (var site in suggestions)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var plus = SleepKit.Glyph("\uE710", 11, SleepKit.B("SXBrandInkBrush"), bold: true);
            plus.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(plus);
            content.Children.Add(Kit.Nunito(site, 13, FontWeights.Bold, "SXTextBrush"));

            var pill = new Border
            {
                Child = content,
                Padding = new Thickness(12, 6, 14, 7),
                CornerRadius = new CornerRadius(16),
                BorderBrush = SleepKit.B("SXLineBrush"),
                BorderThickness = new Thickness(1),
                Background = SleepKit.B("SXSurfaceBrush")
            };
            var chip = new Button
            {
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
                Content = pill,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(16),
                IsEnabled = !_busy
            };
            // The accessible name reuses the add wording by building a one-site SiteEntry, so a
            // chip reads the same as the add row would for that site.
            AutomationProperties.SetName(chip, SitesWords.Add(new SiteEntry([site], false, 0, 0, 0, null, null, null)));
            chip.PointerEntered += (_, _) => pill.Background = Theme.Wash(chip, "SXBrand", 0.08);
            chip.PointerExited += (_, _) => pill.Background = SleepKit.B("SXSurfaceBrush");
            // Goes through AddAsync, which returns early while _busy is set, so a quick second
            // press does nothing.
            chip.Click += (_, _) => AddAsync([site], []);
            cloud.Children.Add(chip);
        }
        _below.Children.Add(cloud);
    }

    /// <summary>
    /// Opens the add-many sheet with a preview function that re-reads the policy and plan on each
    /// call, so its preview follows changes while it is open. The preview returns null when the
    /// protection is not answering.
    /// </summary>
    private void OpenAddMany()
    {
        Show(SleepSheet.AddMany(text =>
        {
            var policy = Policy();
            return policy is null ? null : SiteList.Pasted(text, policy, Warrior(), BrowsingLink.Read(_watcher).Carried);
        }, BrowsingLink.Read(_watcher).Carried, entry =>
        {
            // The sheet is closed before the add starts, so its toast and highlight are seen on
            // the page.
            CloseSheet();
            if (entry.Adds) _ = AddAsync(entry.Sites, entry.Words);
            else if (entry.PastReason == SiteRefusal.NeedsWarrior) Offer();
        }, CloseSheet));
    }

    /// <summary>
    /// Builds one list row. In selection mode the whole row is a toggle button; otherwise it shows
    /// the action that matches how the item may be removed, plus a right-click menu.
    /// </summary>
    private FrameworkElement Row(SiteRow row, DateTimeOffset now)
    {
        var selected = _picked.Contains(row.Key);
        var grid = new Grid { ColumnSpacing = 12, MinHeight = 54, Padding = new Thickness(10, 0, 10, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The tick takes the first column only in selection mode. Badge, name, pill and actions
        // keep columns 1 to 4 either way.
        if (_selecting)
        {
            var tick = new Border
            {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(selected ? 0 : 1.5),
                BorderBrush = SleepKit.B("SXText3Brush"),
                Background = selected ? SleepKit.B("SXBrandBrush") : Theme.Clear,
                VerticalAlignment = VerticalAlignment.Center,
                Child = selected ? SleepKit.Glyph("\uE73E", 11, SleepKit.B("SXOnBrandBrush"), bold: true) : null
            };
            grid.Children.Add(tick);
        }

        var isWord = row.Kind == BlockList.Words;
        var masked = isWord && !_showWords;
        // A masked word is shown in masked form and spoken only as its letter count through
        // SitesWords.HiddenWord, so a screen reader does not read it out either.
        var shown = masked ? WordList.Masked(row.Item) : row.Item;
        var spoken = masked ? SitesWords.HiddenWord(WordList.Letters(row.Item)) : row.Item;
        // The badge shows the first character upper-cased, or "?" for an empty item, so an empty
        // string never indexes out of range.
        var initial = row.Item.Length > 0 ? char.ToUpperInvariant(row.Item[0]).ToString() : "?";
        var badge = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(9),
            Background = SleepKit.B("SXSunkBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = initial, FontWeight = FontWeights.Black, FontSize = 14, Foreground = SleepKit.B("SXText2Brush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        Grid.SetColumn(badge, 1);
        grid.Children.Add(badge);

        var name = Kit.Text(shown, "SXLabel", "SXTextBrush");
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(name, 2);
        grid.Children.Add(name);

        var pill = SitesWords.Pill(row, now);
        var chip = RowPill(pill, row);
        chip.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chip, 3);
        grid.Children.Add(chip);

        if (_selecting)
        {
            var plain = new Button
            {
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
                Content = grid,
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = selected ? SleepKit.B("SXBrandWashBrush") : Theme.Clear,
                Opacity = row.CanPick ? 1d : 0.45,
                IsEnabled = row.CanPick
            };
            AutomationProperties.SetName(plain, $"{spoken}, {pill}");
            AutomationProperties.SetItemStatus(plain, selected ? L.T("Selected") : "");
            // Toggle: if Remove finds the key it is dropped; otherwise it is added.
            plain.Click += (_, _) => { if (!_picked.Remove(row.Key)) _picked.Add(row.Key); Draw(); };
            return plain;
        }

        // The 32 minimum keeps the name column the same width on rows without a button.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, MinWidth = 32 };
        // Waiting rows offer Keep, rows that are free to remove get a danger button, and Ready or
        // StartsWait rows get a small icon button. Any other kind, such as Held, gets no button
        // and shows only its pill.
        switch (row.Removal.Kind)
        {
            case TurnOffKind.Waiting:
            {
                var keep = Link(SitesWords.Keep, () => _ = KeepAsync(row.Item));
                keep.IsEnabled = !_busy;
                // For words the label is plain "Keep", so the item is never spoken, whatever the
                // masking.
                AutomationProperties.SetName(keep, isWord ? SitesWords.Keep : $"{SitesWords.Keep}: {row.Item}");
                actions.Children.Add(keep);
                break;
            }
            case TurnOffKind.AtOnce:
            {
                var remove = SleepKit.Danger(SitesWords.Remove, () => _ = RemoveAsync([row.Item]));
                remove.IsEnabled = !_busy;
                AutomationProperties.SetName(remove, SitesWords.RemoveLabel(row.Kind, row.Item));
                actions.Children.Add(remove);
                break;
            }
            case TurnOffKind.Ready:
            case TurnOffKind.StartsWait:
            {
                Button remove = new()
                {
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(14),
                    IsEnabled = !_busy,
                    Content = SleepKit.Glyph("\uE894", 11, SleepKit.B("SXText2Brush"), bold: true)
                };
                AutomationProperties.SetName(remove, SitesWords.RemoveLabel(row.Kind, row.Item));
                // The word-wait tooltip names the 72-hour wait before removal.
                ToolTipService.SetToolTip(remove, row.Removal.Kind == TurnOffKind.StartsWait
                    ? L.F("{0} (a 72-hour wait first)", SitesWords.Remove)
                    : SitesWords.Remove);
                remove.Click += (_, _) => _ = RemoveAsync([row.Item]);
                actions.Children.Add(remove);
                break;
            }
        }
        Grid.SetColumn(actions, 4);
        grid.Children.Add(actions);

        // Lit rows get the brand wash. The host grid carries the context menu and the accessible
        // name.
        var host = new Grid
        {
            Background = row.Lit ? SleepKit.B("SXBrandWashBrush") : Theme.Clear,
            CornerRadius = new CornerRadius(12),
            Children = { grid }
        };
        AutomationProperties.SetName(host, $"{spoken}, {pill}");

        // Right click on a row copies what it blocks, so a person does not have to reach for
        // the trash to use a row as text. A masked word is not offered.
        var flyout = new MenuFlyout();
        var copy = new MenuFlyoutItem { Text = SitesWords.Copy, Icon = new FontIcon { Glyph = Copy } };
        copy.Click += (_, _) =>
        {
            var package = new DataPackage();
            package.SetText(row.Item);
            Clipboard.SetContent(package);
        };
        // A masked word is not offered for copying. If the row also cannot be removed, the menu
        // has no items.
        if (!masked) flyout.Items.Add(copy);
        if (row.Removes)
        {
            var remove = new MenuFlyoutItem { Text = SitesWords.Remove, Icon = new FontIcon { Glyph = "\uE894" } };
            remove.Click += (_, _) => _ = RemoveAsync([row.Item]);
            flyout.Items.Add(remove);
        }
        host.ContextFlyout = flyout;
        return host;
    }

    /// <summary>Green for new, sun for rows held back by the lock or ready to go, and grey for
    /// the rest.</summary>
    private static FrameworkElement RowPill(string text, SiteRow row)
    {
        string tint, ink;
        if (row.Fresh) { tint = "SXLeafTintBrush"; ink = "SXLeafInkBrush"; }
        else if (row.Removal.Kind is TurnOffKind.Held or TurnOffKind.Waiting or TurnOffKind.AtOnce) { tint = "SXSunTintBrush"; ink = "SXSunInkBrush"; }
        else { tint = "SXLineSoftBrush"; ink = "SXText2Brush"; }
        return new Border
        {
            Background = SleepKit.B(tint),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(10, 3, 10, 4),
            Child = Nunito(text, 12, FontWeights.Black, ink)
        };
    }

    /// <summary>
    /// Empty-state card for either list. With tight set, the padding drops from 72 above and below
    /// to 40 above and 16 below, leaving room for suggestions.
    /// </summary>
    private static FrameworkElement Empty(BlockList kind, bool tight = false)
    {
        var badge = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            Background = SleepKit.B("SXBrandTintBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = SleepKit.Glyph(Globe, 26, SleepKit.B("SXBrandInkBrush"))
        };
        var title = Kit.Text(kind == BlockList.Sites ? SitesWords.EmptyTitle : SitesWords.WordsEmptyTitle, "SXSubtitle", "SXTextBrush");
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var line = Kit.Text(kind == BlockList.Sites ? SitesWords.EmptyLine : SitesWords.WordsEmptyLine, "SXBody", "SXText2Brush");
        line.HorizontalAlignment = HorizontalAlignment.Center;
        line.TextAlignment = TextAlignment.Center;
        var stack = Kit.Stack(8, [badge, title, line]);
        stack.Padding = tight ? new Thickness(0, 40, 0, 16) : new Thickness(0, 72, 0, 72);
        return stack;
    }

    /// <summary>Three bars in the rows' own measurements, drawn while the protection has still
    /// not answered, because a window with nothing in it and no sign that it is still looking
    /// reads as broken after two seconds.</summary>
    private static FrameworkElement Skeleton()
    {
        var stack = new StackPanel { Spacing = 16, Padding = new Thickness(10, 12, 10, 12) };
        // Three name bars of different widths, so the placeholder does not look like one repeated
        // line.
        foreach (var width in new double[] { 150, 110, 130 })
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(9), Background = SleepKit.B("SXSunkBrush") });
            var name = new Border { Width = width, Height = 12, CornerRadius = new CornerRadius(6), Background = SleepKit.B("SXSunkBrush"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var chip = new Border { Width = 110, Height = 22, CornerRadius = new CornerRadius(11), Background = SleepKit.B("SXSunkBrush"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(chip, 2);
            row.Children.Add(chip);
            stack.Children.Add(row);
        }
        // Named with the same "checking" text the field shows, so a screen reader hears why the
        // list is blank.
        AutomationProperties.SetName(stack, ProtectWords.Checking);
        return stack;
    }

    // ============================ Right ============================

    private void DrawSide(Core.Policy.PolicyDocument? policy, bool? warrior, bool locked)
    {
        _emberCard ??= EmberCard();
        // The card and the rest-of-side panel are added once. Later draws only refill _sideRest
        // and update the card's parts in place.
        if (_side.Children.Count == 0)
        {
            _side.Children.Add(_emberCard);
            _side.Children.Add(_sideRest);
        }

        var adult = policy?.Blocker.Adult;
        // Three states: on is a leaf pill; off and unknown are both neutral, with unknown reading
        // "checking".
        var pill = adult switch
        {
            true => SleepKit.Pill(ProtectWords.On, SleepKit.Hue.Leaf),
            false => NeutralPill(ProtectWords.Off),
            _ => NeutralPill(ProtectWords.Checking)
        };
        pill.HorizontalAlignment = HorizontalAlignment.Right;
        pill.VerticalAlignment = VerticalAlignment.Top;
        _emberPill.Content = pill;
        // The line is collapsed while unknown, so the card does not show an empty caption.
        _emberLine.Text = adult is null ? "" : SitesWords.EmberListsLine(adult == true);
        _emberLine.Visibility = adult is null ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(_emberCard, $"{SitesWords.EmberLists}, {(adult is null ? ProtectWords.Checking : adult.Value ? ProtectWords.On : ProtectWords.Off)}");

        _sideRest.Children.Clear();
        var facts = new StackPanel { Spacing = 2 };
        facts.Children.Add(_tab == BlockList.Sites
            ? Fact(Globe, SitesWords.SitesTab, SitesWords.SitesWhere)
            : Fact(Search, SitesWords.WordsTab, SitesWords.WordsWhere));
        // The lock fact flips with the policy's lock at this draw's time.
        facts.Children.Add(locked
            ? Fact("\uE72E", SitesWords.LockOn, SitesWords.LockOnLine)
            : Fact("\uE785", SitesWords.LockOff, SitesWords.LockOffLine));
        facts.Children.Add(Fact(List, SitesWords.ManyTitle, SitesWords.ManyLine));
        _sideRest.Children.Add(SleepKit.Section(facts, new Thickness(8)));

        // The meter appears only when SiteList.Quota returns a pair for this tab, plan and policy.
        if (policy is not null && SiteList.Quota(_tab, policy, warrior) is { } quota)
            _sideRest.Children.Add(Meter(quota.Item1, quota.Item2));
    }

    /// <summary>The Ember card. Its pill reads whether the adult blocker is on, and pressing it
    /// opens the blocker.</summary>
    private Button EmberCard()
    {
        var heading = new Grid();
        heading.Children.Add(new EmberView(60, Core.Journey.EmberMood.Calm, Core.Journey.EmberStage.Sun, Core.Journey.EmberPose.Idle)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 60,
            Height = 62
        });
        heading.Children.Add(_emberPill);

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(heading);
        stack.Children.Add(Kit.Text(SitesWords.EmberLists, "SXSubtitle", "SXTextBrush"));
        stack.Children.Add(_emberLine);

        var button = new Button
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = stack,
            Padding = new Thickness(16),
            Background = SleepKit.B("SXSurfaceBrush"),
            BorderBrush = SleepKit.B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetHelpText(button, SitesWords.OpenBlocker);
        button.PointerEntered += (_, _) => button.Background = Theme.Wash(button, "SXBrand", 0.06);
        button.PointerExited += (_, _) => button.Background = SleepKit.B("SXSurfaceBrush");
        button.Click += (_, _) => _openBlocker();
        return button;
    }

    /// <summary>A status the programme is not currently saying. Neutral, because it is information
    /// and not a verdict, and a green "Off" would promise something this page has no way to show.</summary>
    private static FrameworkElement NeutralPill(string text) => new Border
    {
        Background = SleepKit.B("SXLineSoftBrush"),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(9, 3, 9, 4),
        Child = Nunito(text, 13, FontWeights.Black, "SXText2Brush")
    };

    private static FrameworkElement Fact(string glyph, string title, string line)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 8, 10, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(9),
            Background = SleepKit.B("SXSunkBrush"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = SleepKit.Glyph(glyph, 14, SleepKit.B("SXText2Brush"), bold: true)
        });
        var stack = Kit.Stack(1, [Kit.Text(title, "SXLabel", "SXTextBrush"), Kit.Text(line, "SXCaption", "SXText2Brush")]);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        AutomationProperties.SetName(grid, $"{title}. {line}");
        return grid;
    }

    /// <summary>
    /// Shows the used count, a link to the offer, and a bar whose two star columns split filled
    /// from empty.
    /// </summary>
    private FrameworkElement Meter(int used, int total)
    {
        var heading = new Grid { ColumnSpacing = 12 };
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var count = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        count.Children.Add(Kit.Fredoka($"{used}", 28, "SXTextBrush"));
        var free = Kit.Text(SitesWords.FreeOf(_tab), "SXLabel", "SXText2Brush");
        free.VerticalAlignment = VerticalAlignment.Center;
        count.Children.Add(free);
        heading.Children.Add(count);
        var more = Link(SitesWords.WarriorCapOf(_tab), Offer);
        ((TextBlock)more.Content).TextWrapping = TextWrapping.Wrap;
        ((TextBlock)more.Content).TextAlignment = TextAlignment.Right;
        ((TextBlock)more.Content).MaxWidth = 120;
        Grid.SetColumn(more, 1);
        heading.Children.Add(more);

        var bar = new Grid { Height = 8, CornerRadius = new CornerRadius(4), Background = SleepKit.B("SXSunkBrush") };
        // Trace: 7 used of 10 gives columns of 7 and 3 stars, so 70% is filled. 12 used of 10
        // gives 10 and 0, a full bar with no negative width.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Min(used, total), GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(total - used, 0), GridUnitType.Star) });
        bar.Children.Add(new Border { Background = SleepKit.B("SXSunBrush"), CornerRadius = new CornerRadius(4) });

        var stack = Kit.Stack(12, [heading, bar]);
        // The screen-reader name repeats the count and caption, because the bar has no text of its
        // own.
        AutomationProperties.SetName(stack, $"{used} {SitesWords.FreeOf(_tab)}");
        return Section(stack, new Thickness(16, 14, 16, 16));
    }

    // ============================ Bottom ============================

    private void DrawFoot(IReadOnlyList<SiteRow> rows)
    {
        _foot.Children.Clear();
        if (_toast is { } toast) _foot.Children.Add(ToastView(toast));
        if (_selecting) _foot.Children.Add(SelectionBar(rows));
        _foot.Visibility = _foot.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private FrameworkElement ToastView(Toast toast)
    {
        var grid = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var text = Kit.Text(toast.Text, "SXLabel", "SXTextBrush");
        text.VerticalAlignment = VerticalAlignment.Center;
        text.MaxWidth = 520;
        grid.Children.Add(text);
        // The undo link appears only for toasts created with an undo: removals, and waits that
        // started at least one keep-able timer.
        if (toast.Undo is not null)
            grid.Children.Add(Link(SitesWords.Undo, () => UndoAsync()));
        var surface = new Border
        {
            Background = SleepKit.B("SXSurfaceBrush"),
            BorderBrush = SleepKit.B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 10, toast.Undo is null ? 16 : 8, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            Shadow = new ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 24),
            Child = grid
        };
        // Held by a pointer rather than the toast being cut off under it.
        surface.PointerEntered += (_, _) => _toastHeld = true;
        // On exit a two-second timer restarts. A timer that fires while the pointer is still over
        // the toast does nothing.
        surface.PointerExited += (_, _) => { _toastHeld = false; EndToastAsync(toast.Id, 2); };
        return surface;
    }

    /// <summary>
    /// Bottom bar for selection mode. It counts the picked rows, warns when the lock makes some of
    /// them wait, and labels the main button "start waits" when the picks would start waits rather
    /// than remove.
    /// </summary>
    private FrameworkElement SelectionBar(IReadOnlyList<SiteRow> rows)
    {
        // Built from rows, not from _picked directly, so the count covers only rows on screen,
        // matching the pruning in Draw.
        var picked = rows.Where(r => _picked.Contains(r.Key)).ToList();
        var count = picked.Count;
        var warn = Policy()?.Locks.IsLocked(DateTimeOffset.Now) == true;

        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Kit.Text(SitesWords.Picked(count), "SXLabel", "SXTextBrush"));
        if (warn && SiteList.PickedSomeWait(picked))
            left.Children.Add(Kit.Text(SitesWords.EachWaits, "SXCaption", "SXText2Brush"));
        grid.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(SleepKit.Secondary(SitesWords.Cancel, StopSelecting));
        var remove = SleepKit.Primary(SiteList.PickedStartWaits(picked) ? SitesWords.StartWaits : SitesWords.Remove, () => _ = RemovePickedAsync());
        // Disabled with nothing picked, and while an edit is in flight.
        remove.IsEnabled = count > 0 && !_busy;
        right.Children.Add(remove);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        return new Border
        {
            Background = SleepKit.B("SXBrandWashBrush"),
            BorderBrush = SleepKit.B("SXBrandBrush"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16, 10, 10, 10),
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Shadow = new ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 24),
            Child = grid
        };
    }

    // ============================ Actions ============================

    private void Submit()
    {
        if (_busy || Policy() is not { } policy) return;
        var entry = SiteList.Of(_field.Text, policy, Warrior(), _tab, BrowsingLink.Read(_watcher).Carried);
        if (entry is null) return;
        if (entry.Adds) _ = AddAsync(entry.Sites, entry.Words);
        // Only a refusal the warrior plan lifts leads to the offer.
        else if (entry.Refusal == SiteRefusal.NeedsWarrior || entry.PastReason == SiteRefusal.NeedsWarrior) Offer();
    }

    /// <summary>
    /// Adds to both lists in one proposal. On any outcome other than Accepted it only redraws, so
    /// Run's stored outcome shows as a callout and the typed text stays for another try.
    /// </summary>
    private async Task AddAsync(IReadOnlyList<string> sites, IReadOnlyList<string> words)
    {
        if (_busy || sites.Count + words.Count == 0) return;
        if (await Run(SiteList.Adding(sites, words)) is not SleepOutcome.Accepted)
        {
            Draw();
            return;
        }
        // The field is cleared and refocused only after success, so the next item can be typed at
        // once.
        _field.Text = "";
        _field.Focus(FocusState.Programmatic);
        // Not awaited; the highlight clears itself after its delay.
        _ = MarkFresh(sites.Concat(words));
        Say(SitesWords.Added(sites, words));
    }

    /// <summary>
    /// Removes the given items from the current tab in one proposal. Accepted offers to put them
    /// back. Waiting reports the wait and offers to keep the items whose word wait began.
    /// </summary>
    private async Task RemoveAsync(IReadOnlyList<string> items)
    {
        if (_busy || items.Count == 0 || Policy() is not { } policy) return;
        // Read before the remove, because the count of rows that actually start a wait is the
        // honest one to tell the person, and after it there are fewer of them.
        var kind = _tab;
        var now = DateTimeOffset.Now;
        var waits = items.Where(i => SiteList.Removal(kind, i, policy, now).Kind == TurnOffKind.StartsWait).ToList();
        switch (await Run(SiteList.Removing(items, kind)))
        {
            case SleepOutcome.Accepted:
                Say(SitesWords.Removed(items, kind), new Undo.PutBack(items, kind));
                break;
            case SleepOutcome.Waiting waiting:
                var keys = waits.Select(i => SiteList.Field(kind, i).Key).ToList();
                // Trace: three items, two of them StartsWait, give two keys and a remainder of 1 for
                // the message, with an undo that keeps those two. With no waiting items the toast
                // has no undo.
                Say(SitesWords.WaitStarted(kind, items, keys.Count, Math.Max(0, items.Count - keys.Count), waiting.Until, DateTimeOffset.Now), keys.Count == 0 ? null : new Undo.Keep(keys));
                break;
            default:
                Draw();
                break;
        }
    }

    /// <summary>
    /// Collects the picked items from an unfiltered row list filtered to pickable ones, leaves
    /// selection mode, then removes them in one go.
    /// </summary>
    private Task RemovePickedAsync()
    {
        var policy = Policy();
        var docsRows = policy is null
            ? new List<string>()
            : SiteList.Rows(_tab, policy, "", null, DateTimeOffset.Now, null)
                .Where(r => _picked.Contains(r.Key) && r.CanPick).Select(r => r.Item).ToList();
        // Picks are read before StopSelecting clears them.
        StopSelecting();
        return RemoveAsync(docsRows);
    }

    /// <summary>
    /// Sends a keep for this item's key on the current tab. On any outcome but Accepted it redraws,
    /// so the callout shows.
    /// </summary>
    private async Task KeepAsync(string item)
    {
        if (await Run(SiteList.Keeping([SiteList.Field(_tab, item).Key])) is SleepOutcome.Accepted)
            Say(SitesWords.Kept);
        else
            Draw();
    }

    private async Task UndoAsync()
    {
        // The toast is cleared before awaiting, so a second press of Undo finds nothing and cannot
        // run twice.
        if (_toast?.Undo is not { } undo) return;
        _toast = null;
        switch (undo)
        {
            case Undo.PutBack back:
                // Puts the items back into the list they came from, through the same add path as
                // typing, with its own toast and highlight.
                await AddAsync(back.Kind == BlockList.Sites ? back.Items : [], back.Kind == BlockList.Words ? back.Items : []);
                break;
            case Undo.Keep keep:
                if (await Run(SiteList.Keeping(keep.Keys)) is SleepOutcome.Accepted) Say(SitesWords.Kept);
                else Draw();
                break;
        }
    }

    /// <summary>
    /// Leaves selection mode and drops all picks in one step.
    /// </summary>
    private void StopSelecting() { _selecting = false; _picked.Clear(); Draw(); }

    /// <summary>
    /// Opens the plan offer sheet, worded for the current tab. Accepting closes the sheet and opens
    /// the plans door.
    /// </summary>
    private void Offer() => Show(SleepSheet.WarriorOffer(
        () => { CloseSheet(); Plans.PlansDoor.Open("lists"); },
        CloseSheet,
        _tab == BlockList.Sites ? SitesWords.OfferTitle : SitesWords.OfferWordsTitle,
        _tab == BlockList.Sites ? SitesWords.OfferLine : SitesWords.OfferWordsLine));

    /// <summary>
    /// Wraps every edit. It marks busy and redraws first, so buttons disable while the proposal is
    /// out. It keeps only Refused and Unreachable as the callout outcome. The caller decides
    /// whether to toast or redraw.
    /// </summary>
    private async Task<SleepOutcome> Run(Action<Core.Policy.PolicyDocument> edit)
    {
        _busy = true;
        _outcome = null;
        Draw();
        var outcome = await Propose(edit);
        _busy = false;
        _outcome = outcome is SleepOutcome.Refused or SleepOutcome.Unreachable ? outcome : null;
        return outcome;
    }

    /// <summary>A stale view is worth one more try before anyone is told anything.</summary>
    private async Task<SleepOutcome> Propose(Action<Core.Policy.PolicyDocument> edit)
    {
        // At most two tries. Each takes a fresh copy of the watcher's current policy, so the retry
        // applies the same edit to the newer document.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var document = _watcher.Policy?.Copy();
            // No policy to copy means the protection is not answering, which is reported as
            // Unreachable.
            if (document is null) return new SleepOutcome.Unreachable();
            edit(document);
            // A new request id for each attempt, so a retry is never taken for the earlier
            // proposal.
            var decision = await _watcher.ProposeAsync(document, $"protect-sites-{Guid.NewGuid():N}");
            switch (decision?.Outcome)
            {
                case "accepted": return new SleepOutcome.Accepted();
                case "waiting": return new SleepOutcome.Waiting(decision.Until);
                // No decision at all counts as Unreachable; any outcome text not listed here
                // counts as Refused with its time.
                case null: return new SleepOutcome.Unreachable();
                case "stale": continue;
                default: return new SleepOutcome.Refused(decision.Until);
            }
        }
        // Reached only when both tries came back stale.
        return new SleepOutcome.Unreachable();
    }

    /// <summary>
    /// Replaces any current toast, redraws, reads the text aloud, and schedules the toast's end:
    /// 3.2 seconds, or 5 when there is an undo to reach for.
    /// </summary>
    private void Say(string text, Undo? undo = null)
    {
        var toast = new Toast(text, undo);
        _toast = toast;
        _toastHeld = false;
        Draw();
        Announce(text);
        _ = EndToastAsync(toast.Id, undo is null ? 3.2 : 5);
    }

    /// <summary>Marks what was just added for a few seconds, so the change is seen to happen
    /// rather than landing as a result somebody has to go and look for.</summary>
    private async Task MarkFresh(IEnumerable<string> sites)
    {
        // Highlights by key, the same form the rows carry, so spelling variants of one site still
        // light up.
        _fresh = sites.Select(SiteList.Key).ToHashSet(StringComparer.Ordinal);
        var fresh = _fresh;
        await Task.Delay(TimeSpan.FromSeconds(2.6));
        // A newer batch has replaced the set, so this timer leaves it alone.
        if (_fresh != fresh) return;
        _fresh = new(StringComparer.Ordinal);
        Draw();
    }

    private async Task EndToastAsync(Guid id, double seconds)
    {
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        // Only the toast this timer was started for is closed, and only when no pointer is holding
        // it.
        if (_toastHeld || _toast?.Id != id) return;
        _toast = null;
        Draw();
    }

    private void Announce(string text)
    {
        // Uses the list's automation peer, creating it if none exists yet, so the announcement has
        // a source even before a screen reader has walked the tree.
        var peer = FrameworkElementAutomationPeer.FromElement(_list)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(_list);
        // ImportantMostRecent lets a later change replace an earlier one that is still queued,
        // rather than reading both.
        peer?.RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.ImportantMostRecent, text, "sites-change");
    }

    /// <summary>
    /// Adds the sheet last, so it lies above the scroll viewer and the footer in _root, replacing
    /// any sheet already there.
    /// </summary>
    private void Show(FrameworkElement sheet)
    {
        if (_sheet is not null) _root.Children.Remove(_sheet);
        _sheet = sheet;
        _root.Children.Add(sheet);
    }

    private void CloseSheet()
    {
        if (_sheet is null) return;
        _root.Children.Remove(_sheet);
        _sheet = null;
    }

    private async Task DemoAsync()
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Each toast gets its own Id, so timers can tell two toasts with the same text apart.
    /// </summary>
    private sealed record Toast(string Text, Undo? Undo)
    {
        public Guid Id { get; } = Guid.NewGuid();
    }

    /// <summary>
    /// What a toast's undo link does: PutBack re-adds removed items to their list; Keep sends a
    /// keep for the keys whose wait has started.
    /// </summary>
    private abstract record Undo
    {
        public sealed record PutBack(IReadOnlyList<string> Items, BlockList Kind) : Undo;

        public sealed record Keep(IReadOnlyList<string> Keys) : Undo;
    }
}
