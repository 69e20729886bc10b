/*
 * Builds the app's modal sheets through static factories that each create a small flow object,
 * hand it the caller's callbacks, attach it to a new sheet and let its Body, Render or Judge fill in the
 * content. Some flows also hook the sheet's Loaded and Unloaded events, and AddMany keeps its text
 * box and Judge on the sheet so Paste can feed text in from outside. Shared helpers build the chip
 * groups, the two-look switch, output buttons, the key field, verdict lines and icon rows. Refocus
 * pulls keyboard focus back into the card. CopyKey and ShareKey hand a key to the clipboard or the
 * Windows share UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using CalneTo.App.Learn;
using CalneTo.App.Protect;
using CalneTo.App.Protect.Card;
using CalneTo.App.Shell;
using CalneTo.Core.Extension;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;

namespace CalneTo.App.SleepMode;

/// <summary>One shared look: a scrim, a paper card with a happy presence on it, the work shown right there.
/// Nothing opens off to the side of the work.</summary>
internal sealed partial class SleepSheet : Grid
{
    /// <summary>
    /// Only AddMany sets these two fields; on every other sheet they stay null, so Paste does
    /// nothing there.
    /// </summary>
    TextBox _paste;
    Action _repaste;

    /// <summary>
    /// Writes the text into the add-many box and then reruns Judge so the preview and the Add
    /// button match the new text.
    /// </summary>
    public void Paste(string text)
    {
        if (_paste is not null) _paste.Text = text;
        _repaste?.Invoke();
    }

    /// <summary>
    /// Readonly, so it is set once when the sheet is built; Refocus and HideHead both look inside
    /// it.
    /// </summary>
    readonly Border _card;
    Action _escape;
    const string QrGlyph = "\uED14", PrintGlyph = "\uE749", SaveGlyph = "\uE74E", KeyGlyph = "\uE8D7",
        CopyGlyph = "\uE8C8", ShareGlyph = "\uE72D", HelpGlyph = "\uE897", TrashGlyph = "\uE74D";
    /// <summary>
    /// Also sizes the round tile in LockConfirm, for both width and height.
    /// </summary>
    const double CodeBoxHeight = 56;

    /// <summary>A long list, one per line.</summary>
    public static SleepSheet AddMany(
        Func<string, SiteEntry> read, bool words, Action<SiteEntry> add, Action cancel)
    {
        // read turns one line into a SiteEntry, and add is called with each entry the flow
        // accepts; words is passed through as given.
        var flow = new AddManyFlow { add = add, read = read, words = words };
        flow.box = Kit.Field(new TextBox
        {
            PlaceholderText = SitesWords.OnePerLine,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false,
            MinHeight = 120, MaxHeight = 200, FontSize = 15,
        }, null);
        // The box grows from 120 up to 200 pixels, and the scroll bar appears only once the text
        // is taller than that.
        ScrollViewer.SetVerticalScrollBarVisibility(flow.box, ScrollBarVisibility.Auto);
        AutomationProperties.SetName(flow.box, SitesWords.AddMany);

        flow.preview = new StackPanel { Spacing = 8 };
        // Polite makes screen readers announce preview changes without cutting off what they are
        // already reading.
        AutomationProperties.SetLiveSetting(flow.preview, AutomationLiveSetting.Polite);

        flow.entry = null;
        flow.go = SleepKit.Primary(SitesWords.AddButton, flow.Go);
        flow.box.TextChanged += flow.OnTextChanged;
        // Runs once before any typing so the preview and the button start out matching the empty
        // box.
        flow.Judge();

        // cancel serves as the Cancel button's action and is also passed as the sheet's last
        // argument.
        var sheet = Make(520, SitesWords.AddMany, SitesWords.AddManyLine, null, null, false,
            new UIElement[] { flow.box, flow.preview },
            new[] { SleepKit.Secondary(SitesWords.Cancel, cancel), flow.go }, cancel);
        // Stores the box and Judge on the sheet so Paste can reach this flow after AddMany
        // returns.
        sheet._paste = flow.box;
        sheet._repaste = flow.Judge;
        return sheet;
    }

    /// <summary>
    /// Makes a labelled group of rounded chips, one per item; an empty list still gives the label
    /// above an empty FlowPanel.
    /// </summary>
    static FrameworkElement Part(string title, IReadOnlyList<string> items)
    {
        var label = SleepKit.SectionLabel(title);
        label.Foreground = SleepKit.B("SXText3Brush");
        var chips = new FlowPanel(8, 8);
        foreach (var item in items)
            chips.Children.Add(new Border
            {
                Background = SleepKit.B("SXSunkBrush"), CornerRadius = new(12), Padding = new(10, 4, 10, 5),
                Child = Kit.Nunito(item, 13, FontWeights.Bold, "SXTextBrush", false),
            });
        var part = (FrameworkElement)Kit.Stack(8, label, chips);
        part.Margin = new(0, 8, 0, 0);
        return part;
    }

    /// <summary>
    /// matched starts true only when the sheet opens straight on CardStep.LastLook.
    /// </summary>
    public static SleepSheet CardLock(
        Func<LockOpener, Task<string>> seal, Action close, Action useKey,
        CardStep start = CardStep.Make, CardLook startLook = CardLook.Ember)
    {
        var flow = new CardLockFlow
        {
            close = close, useKey = useKey, seal = seal,
            step = start, look = startLook,
            matched = start == CardStep.LastLook,
        };
        flow.sheet = new SleepSheet(600, flow.close);
        // The printer's CanvasPrintSession renders from a live, rasterized visual tree. A Panel oddity gives the
        // design canvas no bounds of its own (so it draws at the top-left corner, cut off), and a pop-up window
        // with no paint pass behind it lays out but never paints, so its tiles print blank. Host it inside the
        // card instead: it finds its rectangle through the card, and a real Canvas arranges its children on
        // Arrange unchanged (Panel.ArrangeOverride would override a child's position and size). Kept transparent,
        // empty, and out of the accessibility tree and off the hit test so the work above it is unchanged; the
        // printer reads it whether or not it shows.
        flow.printHost = new Canvas { Opacity = 0, IsHitTestVisible = false, Width = 0, Height = 0 };
        // Raw keeps the print canvas out of the control and content views that screen readers
        // walk.
        AutomationProperties.SetAccessibilityView(flow.printHost, AccessibilityView.Raw);
        // Index 0 makes it the first child of the sheet, so it draws beneath everything added
        // after it.
        flow.sheet.Children.Insert(0, flow.printHost);
        flow.Render();
        flow.sheet.Loaded += flow.OnLoaded;
        flow.sheet.Unloaded += flow.OnUnloaded;
        return flow.sheet;
    }

    /// <summary>
    /// page and shown let the sheet be rebuilt on a given page with an answer already received.
    /// </summary>
    public static SleepSheet OpenCardLock(
        Func<string, Task<ProofAnswer>> open, Func<LockOpener> opener, bool codes, Action useCode, Action writeToSupport,
        Action close, OpenCardPage page = OpenCardPage.Open, ProofAnswer? shown = null)
    {
        var flow = new OpenCardLockFlow
        {
            close = close, opener = opener, open = open, page = page, codes = codes,
            useCode = useCode, writeToSupport = writeToSupport,
        };
        flow.sheet = new SleepSheet(600, flow.close);
        flow.answer = shown;
        flow.others = new List<Button>();
        flow.Body();
        flow.sheet.Unloaded += flow.OnUnloaded;
        return flow.sheet;
    }

    /// <summary>
    /// A two-row segmented switch, 34 pixels per row. The selected look gets bolder text, a surface
    /// fill, a border and a "Selected" item status for assistive tech. Clicking the selected row
    /// does nothing, and clicking the other row calls pick with that look.
    /// </summary>
    static FrameworkElement LookSwitch(CardLook selected, Action<CardLook> pick)
    {
        var grid = new Grid
        {
            Background = SleepKit.B("SXSunkBrush"), CornerRadius = new(12), Padding = new(3), RowSpacing = 2,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(grid, CardWords.MakeYourCard);
        (CardLook Look, string Name)[] looks =
        {
            (CardLook.Ember, CardWords.EmberCard),
            (CardLook.Plain, CardWords.PlainCard),
        };
        for (var row = 0; row < looks.Length; row++)
        {
            var (look, name) = looks[row];
            // look and on are declared inside the loop, so each button's click handler keeps its
            // own row's values.
            var on = look == selected;
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });
            var text = Kit.Nunito(name, 13, on ? FontWeights.Black : FontWeights.ExtraBold, on ? "SXTextBrush" : "SXText2Brush", false);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            var face = new Border
            {
                CornerRadius = new(9),
                Background = on ? SleepKit.B("SXSurfaceBrush") : Theme.Clear,
                BorderBrush = on ? SleepKit.B("SXLineBrush") : null,
                BorderThickness = new(on ? 1 : 0),
                Child = text,
            };
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"],
                Content = face,
                HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
                Padding = new(0),
            };
            AutomationProperties.SetName(button, name);
            if (on) AutomationProperties.SetItemStatus(button, Lang.T("Selected"));
            button.Click += (_, _) =>
            {
                if (!on) pick(look);
            };
            Grid.SetRow(button, row);
            grid.Children.Add(button);
        }
        return grid;
    }

    /// <summary>
    /// When done is true the button takes the leaf tint and ink brushes instead of its style's
    /// colours, marking an output step already taken.
    /// </summary>
    static Button OutputButton(string glyph, string text, bool done, Action action)
    {
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXSecondaryButton"],
            Content = IconWords(glyph, text),
        };
        if (done)
        {
            button.Background = SleepKit.B("SXLeafTintBrush");
            button.Foreground = SleepKit.B("SXLeafInkBrush");
        }
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Runs later on the dispatcher, after the current focus change has settled. It walks up the
    /// parent chain from the focused element and stops if it reaches _card. Otherwise it focuses
    /// the first focusable element in the card, but only when that element is a Control. A sheet
    /// that is no longer in a XamlRoot is left alone.
    /// </summary>
    void Refocus()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (XamlRoot is null) return;
            for (var at = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject; at is not null; at = VisualTreeHelper.GetParent(at))
                if (at == _card) return;
            (FocusManager.FindFirstFocusableElement(_card) as Control)?.Focus(FocusState.Programmatic);
        });
    }

    /// <summary>
    /// Returns 0 when the element has no XamlRoot or content island.
    /// </summary>
    static nint WindowOf(FrameworkElement element)
    {
        var island = element.XamlRoot?.ContentIslandEnvironment;
        if (island is null) return 0;
        return Win32Interop.GetWindowFromWindowId(island.AppWindowId);
    }

    public static SleepSheet ExtensionAsk(string title, string line, IReadOnlyList<string> items, string note, Action turnOn, Action cancel)
    {
        var body = new List<UIElement>();
        // The summary is added only when there are items, each shown as a row with the same glyph
        // and brand hue. The callout with the note is always present.
        if (items.Count > 0) body.Add(SleepKit.Summary(null,
            items.Select(item => SleepKit.SummaryRow(item, "\uE73E", SleepKit.Hue.Brand, "")).ToArray()));
        body.Add(SleepKit.Callout(new SleepCallout(note, CalloutHue.Brand, SleepGlyph.Check)));
        return Make(500, title, line, null, Ember(EmberMood.Wonder, 84), true, body,
            new[] { SleepKit.Secondary(ExtensionPowers.NotNow, cancel), SleepKit.Primary(ExtensionPowers.TurnOn, turnOn) }, cancel);
    }

    public static SleepSheet KeyLock(
        Func<LockOpener, Task<string>> seal, Action close, KeyStep start = KeyStep.Save, Func<string, string> fill = null)
    {
        var flow = new KeyMaking
        {
            close = close, seal = seal, fill = fill,
            step = start,
            copied = start != KeyStep.Save,
        };
        flow.sheet = new SleepSheet(480, flow.close);
        flow.field = KeyField();
        flow.Render();
        flow.sheet.Loaded += flow.OnMake;
        return flow.sheet;
    }

    public static SleepSheet OpenKeyLock(
        Func<string, Task<ProofAnswer>> open, bool codes, Action useCode, Action writeToSupport,
        Action close, OpenKeyPage page = OpenKeyPage.Open, string typed = null, ProofAnswer? shown = null)
    {
        var flow = new KeyOpening
        {
            open = open, close = close, page = page, codes = codes,
            useCode = useCode, writeToSupport = writeToSupport,
        };
        flow.sheet = new SleepSheet(480, flow.close);
        flow.answer = shown;
        flow.field = KeyField();
        // Restores text typed earlier before Render builds the page around the field.
        if (typed is not null) flow.field.Text = typed;
        flow.Render();
        return flow.sheet;
    }

    /// <summary>
    /// Builds the key field for both key flows. It shows upper-case monospace text, centred and
    /// capped at 64 characters. Text changes and Enter reach the flow through whatever
    /// KeyFieldHooks sits in Tag, so one factory serves both flows. If Tag holds no hooks, both
    /// events do nothing.
    /// </summary>
    static TextBox KeyField()
    {
        var field = Kit.Field(new TextBox
        {
            PlaceholderText = "XXXX-XXXX-XX",
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 20, FontWeight = FontWeights.SemiBold, CharacterCasing = CharacterCasing.Upper, CharacterSpacing = 120,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch,
            IsSpellCheckEnabled = false, IsTextPredictionEnabled = false,
            MaxLength = 64,
            Padding = new(12, 10, 12, 10),
            CornerRadius = new(14),
        }, null);
        AutomationProperties.SetName(field, KeyLockWords.YourKey);
        field.TextChanged += (_, _) => (field.Tag as KeyFieldHooks)?.Changed.Invoke();
        field.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            // Marked handled before the hook runs, so Enter is consumed here whether or not a hook
            // is set.
            e.Handled = true;
            (field.Tag as KeyFieldHooks)?.Enter.Invoke();
        };
        return field;
    }

    /// <summary>
    /// A small icon beside a line of text in the same ink. It is named with the text and marked
    /// Polite so a screen reader announces each new verdict.
    /// </summary>
    static FrameworkElement Verdict(string glyph, string text, string ink)
    {
        var icon = SleepKit.Glyph(glyph, 13, SleepKit.B(ink), true);
        icon.VerticalAlignment = VerticalAlignment.Center;
        var verdict = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { icon, Kit.Text(text, "SXLabel", ink) },
        };
        AutomationProperties.SetName(verdict, text);
        AutomationProperties.SetLiveSetting(verdict, AutomationLiveSetting.Polite);
        return verdict;
    }

    static FrameworkElement IconWords(string glyph, string text)
    {
        var icon = SleepKit.Glyph(glyph, 13, SleepKit.B("SXTextBrush"), true);
        icon.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                icon,
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
            },
        };
    }

    /// <summary>
    /// A 32-pixel badge in an auto-sized column, with the title and line filling the rest. The row
    /// is read aloud as "title. line".
    /// </summary>
    static FrameworkElement Row(string glyph, string tint, string ink, string title, string line)
    {
        var badge = new Border
        {
            Width = 32, Height = 32, CornerRadius = new(9),
            Background = SleepKit.B(tint),
            Child = SleepKit.Glyph(glyph, 14, SleepKit.B(ink), true),
            VerticalAlignment = VerticalAlignment.Top,
        };
        var words = Kit.Stack(2, Kit.Text(title, "SXLabel", "SXTextBrush"), Kit.Text(line, "SXBody", "SXText3Brush"));
        Grid.SetColumn(words, 1);
        var row = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new() { Width = GridLength.Auto },
                new() { Width = new GridLength(1, GridUnitType.Star) },
            },
            Children = { badge, words },
        };
        AutomationProperties.SetName(row, title + ". " + line);
        return row;
    }

    /// <summary>
    /// Collapses the page header only when the card has exactly this layout: a Grid whose first
    /// child is a ScrollViewer holding a StackPanel whose first child is a StackPanel. For example,
    /// if the card's first child is not a ScrollViewer, nothing changes.
    /// </summary>
    static void HideHead(SleepSheet sheet)
    {
        if (sheet._card.Child is Grid card
            && card.Children.FirstOrDefault() is ScrollViewer pages
            && pages.Content is StackPanel pageContent
            && pageContent.Children.Count > 0
            && pageContent.Children[0] is StackPanel header)
            header.Visibility = Visibility.Collapsed;
    }

    static void CopyKey(string key)
    {
        var copy = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        copy.SetText(key);
        // Keeps the key out of clipboard history and roaming. If the system refuses those options
        // with an access or COM error, the key is still copied with plain SetContent.
        try { Clipboard.SetContentWithOptions(copy, new ClipboardContentOptions { IsAllowedInHistory = false, IsRoamable = false }); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or COMException) { Clipboard.SetContent(copy); }
    }

    /// <summary>
    /// Once the lock is sealed, takes the key off the clipboard if CopyKey left it there; anything
    /// else on the clipboard stays.
    /// </summary>
    static async Task ClearCopiedKeyAsync(string? key)
    {
        if (key is null) return;
        try
        {
            var content = Clipboard.GetContent();
            if (content.Contains(StandardDataFormats.Text) && await content.GetTextAsync() == key) Clipboard.Clear();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or COMException) { }
    }

    /// <summary>
    /// Returns false when the element has no content island or the share interop throws; true means
    /// only that the share UI was asked to open.
    /// </summary>
    static bool ShareKey(FrameworkElement from, string key)
    {
        var island = from.XamlRoot?.ContentIslandEnvironment;
        if (island is null) return false;
        try
        {
            var window = Win32Interop.GetWindowFromWindowId(island.AppWindowId);
            var manager = DataTransferManagerInterop.GetForWindow(window);
            // Declared null first so the lambda can refer to itself and detach on the first
            // request. Each share then serves the key once and leaves no handler behind for later
            // requests.
            TypedEventHandler<DataTransferManager, DataRequestedEventArgs> handler = null;
            handler = (sender, e) =>
            {
                sender.DataRequested -= handler;
                e.Request.Data.Properties.Title = KeyLockWords.ShareTitle;
                e.Request.Data.SetText(KeyLockWords.ShareText(key));
            };
            manager.DataRequested += handler;
            DataTransferManagerInterop.ShowShareUIForWindow(window);
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return false;
        }
    }

    public static SleepSheet LockConfirm(DateTimeOffset end, bool extending, DateTimeOffset now, Func<Task<string>> commit, Action close)
    {
        var flow = new LockConfirmFlow { extending = extending, commit = commit, close = close };
        flow.sheet = new SleepSheet(460, flow.close);
        var day = LockKit.Day(end);
        // extending picks both the title and the line; only the lock line includes the end time.
        flow.title = flow.extending ? LockWords.ConfirmExtend(day) : LockWords.ConfirmLock(day);
        flow.line = flow.extending ? LockWords.ConfirmExtendLine : LockWords.ConfirmLockLine(SleepWords.Time(end));
        flow.tile = new Border
        {
            Width = CodeBoxHeight, Height = CodeBoxHeight, CornerRadius = new(28),
            Background = SleepKit.B("SXBrandTintBrush"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = SleepKit.Glyph("\uE72E", 24, SleepKit.B("SXBrandInkBrush"), true),
        };
        // The sheet starts not busy, and the first Body call gets null.
        flow.busy = false;
        flow.Body(null);
        return flow.sheet;
    }

    public static SleepSheet LockExtend(LockPlan plan, DateTimeOffset until, bool ended, DateTimeOffset now, string refusal, Action<DateTimeOffset> next, Action close)
    {
        var flow = new LockExtendFlow
        {
            ended = ended, now = now, plan = plan, refusal = refusal,
            next = next, until = until, close = close,
        };
        flow.sheet = new SleepSheet(480, flow.close);
        // The first pick comes from LockModel.FirstPick for this plan, with a week as the length
        // passed in.
        flow.picked = LockModel.FirstPick(flow.plan, LockLength.Week);
        flow.Body();
        return flow.sheet;
    }
}
