/*
 * Builds the page for one protection and rebuilds it whenever the watcher reports a change, a scan
 * of this computer finishes, the width crosses the two-column breakpoint, or a proposal returns.
 * Draw builds a key string from everything the page would show and rebuilds `_content` only when
 * that key differs from `_drawn`; Reels uses DrawReels the same way. Any caller that must force a
 * rebuild clears `_drawn` first. A switch never changes its own state: a flip snaps back and goes
 * to Request, which asks PowerPages which path applies and then proposes at once, shows a sheet
 * over the page, or shows a held or wait sheet. Change marks the page busy around Propose, which
 * edits the result of the watcher policy's Copy, sends it, and tries once more when the answer is
 * stale. The page subscribes to the watcher on Loaded and unsubscribes on Unloaded, and it starts
 * the scan each kind needs on every load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalneTo.App.SleepMode;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.Extension;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.Setup;
using CalneTo.Core.SleepMode;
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
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Border = Microsoft.UI.Xaml.Controls.Border;
using Launcher = Windows.System.Launcher;

namespace CalneTo.App.Protect;

public sealed partial class PowerPage : UserControl
{
    private const double ReelsSideBySide = 760;
    /// <summary>
    /// Fixed width of the right-hand column in the NewApps and Reels two-column grids.
    /// OtherBrowsers splits its two columns evenly instead.
    /// </summary>
    private const double ReelsSide = 340;

    /// <summary>
    /// Set once in the constructor. It picks the spec, the icon, the line under the name and the
    /// cards that Draw adds below the switch card.
    /// </summary>
    public enum Kind
    {
        AdultBlocker, SafeSearch, NewApps, Reels, OtherBrowsers, VpnApps,
        BrowserProtection, RequireCalneTo
    }

    /// <summary>
    /// Supported-browser read from BrowserRegistry. It stays null until loaded, and only Reels and
    /// OtherBrowsers load it; while it is null the browser column shows a checking line.
    /// </summary>
    private BrowserReach.Read _browsers;
    private readonly ProtectionWatcher _watcher;
    private readonly Account _account;
    private readonly Kind _kind;
    private readonly Action _back;
    private readonly Action _openBrowsers;
    /// <summary>
    /// Made only for Reels, so every use elsewhere goes through `?.`. It is built once and moved
    /// between panels on each redraw instead of being rebuilt.
    /// </summary>
    private readonly ChannelsCard _channels;
    /// <summary>
    /// The panel that last received `_channels`. DrawReels takes the card out of it before adding
    /// it to a new panel, because a XAML element can have only one parent.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Panel _channelsIn;
    /// <summary>
    /// Result of the other-browsers scan. It stays null until LoadOtherBrowsersAsync finishes, and
    /// while it is null the switch cannot be turned on and no ask sheet opens.
    /// </summary>
    private BrowsersOnThisPc _otherBrowsers;
    /// <summary>
    /// Result of the VPN-app scan. Null means not yet read, which disables turning the switch on
    /// and blocks AskVpnApps.
    /// </summary>
    private VpnsOnThisPc _vpns;
    /// <summary>
    /// Starts true, so the first SizeChanged below the breakpoint forces a narrow redraw and one at
    /// or above it changes nothing. Kinds without a width handler keep it true.
    /// </summary>
    private bool _wide = true;
    private readonly Grid _root = new();
    private readonly StackPanel _content = new() { Spacing = 16 };
    /// <summary>
    /// Not readonly: for NewApps the On edit depends on the app list, so LoadAppsAsync replaces the
    /// spec once the list is read.
    /// </summary>
    private PowerSpec _spec;
    /// <summary>
    /// Listed apps and running app IDs. Both are null until LoadAppsAsync has awaited them, and
    /// only NewApps loads them.
    /// </summary>
    private IReadOnlyList<PickableApp> _apps;
    private IReadOnlyList<string> _running;
    /// <summary>
    /// The one sheet currently laid over the page in `_root`, or null when none is open.
    /// </summary>
    private FrameworkElement _sheet;
    /// <summary>
    /// Non-null while the fix screen is open. Unloaded checks it to turn the watcher's hurry back
    /// off.
    /// </summary>
    private FirstRun.FixScreen _fix;
    /// <summary>
    /// Result of the last proposal. It shows as a callout for as long as SleepWords.Outcome returns
    /// text for it, and each Change clears it before proposing.
    /// </summary>
    private SleepOutcome _outcome;
    /// <summary>
    /// True while a Change is in flight. It disables switches and allow buttons and makes Request
    /// ignore flips.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Remembered allowed apps. They are read on each load for NewApps and replaced after every
    /// accepted allow.
    /// </summary>
    private IReadOnlyList<AllowedApp> _allowed = Array.Empty<AllowedApp>();
    /// <summary>
    /// Key of what is now drawn. Null makes the next Draw or DrawReels rebuild whatever the key.
    /// </summary>
    private string _drawn;

    /// <summary>
    /// `openBrowsers` is optional. When it is null, a reachable browser row shows plain words
    /// instead of a link.
    /// </summary>
    public PowerPage(ProtectionWatcher watcher, Account account, Kind kind, Action back,
        Action openBrowsers = null)
    {
        _watcher = watcher; _account = account; _kind = kind; _back = back;
        _openBrowsers = openBrowsers;
        if (kind == Kind.Reels) _channels = new ChannelsCard(watcher, account);
        // NewApps falls to the default arm on purpose of the code path: its spec is built from
        // `_apps`, which is still null here, so its On edit does nothing until LoadAppsAsync
        // builds the spec again.
        _spec = kind switch
        {
            Kind.AdultBlocker => PowerSpec.AdultBlocker,
            Kind.SafeSearch => PowerSpec.SafeSearch,
            Kind.Reels => Reels.Spec,
            Kind.OtherBrowsers => OtherBrowsers.Spec,
            Kind.VpnApps => VpnApps.Spec,
            Kind.BrowserProtection => ExtensionPowers.ProtectionSpec,
            Kind.RequireCalneTo => ExtensionPowers.DoorSpec,
            _ => NewAppsSpec()
        };

        StackPanel page = Kit.Column(0);
        // Two-column pages lay out on the width the window gives them: from
        // `ReelsSideBySide` up the columns sit side by side, below that they
        // fold under each other.
        if (kind is Kind.NewApps or Kind.Reels or Kind.OtherBrowsers)
            _content.SizeChanged += (_, e) =>
            {
                // Only a crossing of the breakpoint redraws. For example, a width going from 800
                // to 780 stays wide and is skipped; going from 780 to 700 sets `_wide` false and
                // rebuilds in one column.
                bool wide = e.NewSize.Width >= ReelsSideBySide;
                if (wide == _wide) return;
                _wide = wide; _drawn = null; Draw();
            };
        var header = Header();
        header.Margin = new Thickness(0, 0, 0, 16);
        page.Children.Add(header);
        page.Children.Add(_content);
        // The padded frame sits inside the scroll viewer, so the header scrolls together with the
        // cards.
        var frame = new Grid { Padding = Kit.FramePadding(), Children = { page } };
        // With horizontal scrolling disabled, the content is measured to the viewport's width.
        // That is the width the SizeChanged handler above compares with the breakpoint.
        _root.Children.Add(new ScrollViewer
        {
            Content = frame, HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        // `_root` is a single-cell Grid, so a sheet added to it later sits on top of the scroll
        // viewer and covers the page.
        Content = _root;
        // Alt+Left calls the same back action as the header. Marking it handled stops the key from
        // going on to other handlers.
        var altLeft = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        altLeft.Invoked += (_, e) => { e.Handled = true; _back(); };
        KeyboardAccelerators.Add(altLeft);
        // Subscribing here rather than in the constructor pairs with Unloaded. A page taken off
        // screen stops redrawing, and one shown again subscribes, redraws from scratch and starts
        // its scans again.
        Loaded += (_, _) =>
        {
            _watcher.Changed += Draw;
            _drawn = null;
            Draw();
            if (_kind == Kind.NewApps)
            {
                // Read before the apps load, so the first redraws already have the recent list
                // once a policy is present.
                _allowed = AllowedAppsMemory.Read();
                // Discarded task: the result reaches the page through the redraw at the end of
                // LoadAppsAsync.
                _ = LoadAppsAsync();
            }
            if (_kind == Kind.Reels) _ = LoadBrowsersAsync();
            if (_kind == Kind.OtherBrowsers) _ = LoadOtherBrowsersAsync();
            if (_kind == Kind.VpnApps) _ = LoadVpnAppsAsync();
        };
        Unloaded += (_, _) =>
        {
            _watcher.Changed -= Draw;
            // Only turns the hurry off that ShowFix turned on. `_fix` itself stays set, so ShowFix
            // ignores later calls until the fix screen's done callback runs.
            if (_fix != null) _watcher.Hurry(false);
        };
    }

    /// <summary>
    /// Reels titles the page with its own title; every other kind uses the spec's name.
    /// </summary>
    private Grid Header() =>
        Kit.PushedHeader(Kit.Header(_kind == Kind.Reels ? Reels.Title : _spec.Name), _back);

    /// <summary>What the page is drawn from: the watcher's status and policy, the plan and the clock now.</summary>
    ProtectInputs Inputs() => new(_watcher.Status, _watcher.Asked, AppInfo.Installed, _watcher.Policy,
        _account.Warrior, OnGuardMemory.Reached() is not null, DateTimeOffset.Now);

    /// <summary>Draws the page for the current policy. Called on first paint, on
    /// a policy change, and on any state the page shows.</summary>
    private void Draw()
    {
        // Reels has its own layout, key and cards, so none of the code below runs for it.
        if (_kind == Kind.Reels) { DrawReels(); return; }
        var inputs = Inputs();
        var now = inputs.Now;
        // The policy counts only while the reach is Reading. In any other reach it is treated as
        // unknown, so `isOn` is null and the switches built below are disabled.
        var policy = inputs.Reach == ProtectReach.Ready ? inputs.Policy : null;
        bool? isOn = policy == null ? null : _spec.IsOn(policy);
        // The scan-based and extension kinds pass no setup layer to ProtectRows.Switch;
        // AdultBlocker and SafeSearch pass SetupLayer.Dns.
        var mark = _kind is Kind.NewApps or Kind.OtherBrowsers or Kind.VpnApps or Kind.BrowserProtection or Kind.RequireCalneTo
            ? ProtectRows.Switch(inputs, isOn, null)
            : ProtectRows.Switch(inputs, isOn, SetupLayer.Routing);
        var lockLine = policy == null ? null : PowerPages.LockLine(_spec, policy, now);
        var waitLine = policy == null ? null : PowerPages.WaitLine(_spec, policy, now);
        var outcome = SleepWords.Outcome(_outcome, now);
        // A fix card is worked out only for AdultBlocker and SafeSearch. Reels works out its own
        // in DrawReels.
        var fix = _kind is Kind.NewApps or Kind.OtherBrowsers or Kind.VpnApps or Kind.BrowserProtection or Kind.RequireCalneTo ? null : PowerPages.Fix(_spec, inputs);
        // Only NewApps fills `_apps`, so for every other kind this stays null and AddNewApps is
        // never reached.
        var waiting = policy == null || _apps == null ? null
            : NewApps.Waiting(_apps, a => a.Id, policy, a => a.WindowsOwn);
        // Each waiting app is named with its wait phase, for example "a:Running,b:Ready". A
        // wait that moves from counting to elapsed therefore changes the key and redraws even when
        // nothing else did.
        string waitingSaid = policy == null || waiting == null ? ""
            : string.Join(",", waiting.Select(a => $"{a.Id}:{WaitPhase.Of(NewApps.AllowField(a.Id), policy, now).Kind}"));
        bool lockedStrict = policy?.Blocker.YouTubeStrict == true;
        // The strict switch's wait line goes into the key and the strict card, even when that card
        // is not shown.
        var strictWait = policy == null ? null
            : PowerPages.WaitLine(PowerSpec.YouTubeStrict, policy, now);
        var covers = _kind == Kind.AdultBlocker ? PowerPages.AdultBlockerCovers(inputs) : Array.Empty<CoverRow>();
        var recent = _kind != Kind.NewApps || policy == null ? Array.Empty<AllowedApp>() : AllowedApps.Recent(_allowed, policy, now);
        // The key joins every value the content depends on. When it equals `_drawn`, nothing is
        // rebuilt, so a Changed event with nothing new leaves the controls, and the keyboard focus
        // inside them, in place. Any new value shown on the page must be added here, or it will
        // not redraw.
        string said = $"{_wide}|{string.Join(",", recent.Select(r => r.Id))}|{BrowsingLink.Read(_watcher).Carried}|{_browsers == null}|{mark}|{policy?.Version}|{policy != null && _spec.IsOn(policy)}|{lockedStrict}|{lockLine}|{waitLine}|{strictWait}|{outcome}|{fix}|{_busy}|"
            + string.Join(",", covers.Select(c => c.Covered))
            + $"|{_apps?.Count}|{_running?.Count}|{waitingSaid}|{OtherBrowsersSaid()}|{VpnAppsSaid()}";
        if (said == _drawn) return;
        _drawn = said;

        // Cards always go in this order: switch card, wait note, lock note, outcome, fix, and then
        // the cards for this kind.
        _content.Children.Clear();
        _content.Children.Add(SwitchCard(mark, policy));
        if (waitLine != null) _content.Children.Add(SleepKit.Callout(waitLine));
        if (lockLine != null) _content.Children.Add(SleepKit.Callout(lockLine));
        if (outcome != null) _content.Children.Add(SleepKit.Callout(outcome));
        if (fix != null) _content.Children.Add(FixCard(fix));
        // The strict card is added only while SafeSearch is on. Its switch therefore appears and
        // disappears as the saved state changes.
        if (_kind == Kind.AdultBlocker) _content.Children.Add(CoversCard(covers));
        else if (_kind == Kind.SafeSearch && policy?.Blocker.SafeSearch == true) _content.Children.Add(StrictCard(policy, strictWait));
        else if (_kind == Kind.NewApps) AddNewApps(policy, waiting, recent, now);
        else if (_kind == Kind.OtherBrowsers) AddOtherBrowsers(policy);
        else if (_kind == Kind.VpnApps) AddVpnApps(policy);
        else if (_kind is Kind.BrowserProtection or Kind.RequireCalneTo) AddExtensionPower(policy);
        // The outcome is spoken again on every rebuild for as long as it shows, not only when it
        // first appears.
        if (outcome != null) Announce(outcome.Text);
    }

    private FrameworkElement SwitchCard(RowMark mark, PolicyDocument policy)
    {
        // 48-pixel rounded tile in the brand brush with a glyph picked by kind; NewApps falls to
        // the last glyph.
        var icon = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(14.0),
            Background = SleepKit.B("SXBrandBrush"), VerticalAlignment = VerticalAlignment.Top,
            Child = new FontIcon { Glyph = _kind == Kind.VpnApps ? "\uE705" : _kind == Kind.BrowserProtection ? "\uE72E" : _kind == Kind.RequireCalneTo ? "\uE774" : _kind == Kind.OtherBrowsers ? "\uE733" : _kind == Kind.AdultBlocker ? "\uEA18" : _kind == Kind.SafeSearch ? "\uE721" : "\uECAA", FontSize = 22, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"), Foreground = SleepKit.B("SXOnBrandBrush") } };

        var name = Kit.Text(_spec.Name, "SXTitle", "SXTextBrush");
        // A level-2 heading lets screen-reader users jump straight to the protection's name.
        AutomationProperties.SetHeadingLevel(name, AutomationHeadingLevel.Level2);
        var words = new StackPanel { Spacing = 4 };
        words.Children.Add(name);
        words.Children.Add(Kit.Text(_kind == Kind.AdultBlocker ? PowerPages.AdultBlockerLine : _kind == Kind.SafeSearch ? PowerPages.SafeSearchLine : _kind == Kind.OtherBrowsers ? OtherBrowsers.PageLine : _kind == Kind.VpnApps ? VpnApps.PageLine : _kind == Kind.BrowserProtection ? ExtensionPowers.ProtectionLine : _kind == Kind.RequireCalneTo ? ExtensionPowers.DoorLine : NewApps.Line, "SXBody", "SXText2Brush"));

        // The pill shows the saved state that ProtectRows.Switch worked out; `mark` is also part
        // of the key.
        var pill = MarkPill(mark);
        pill.HorizontalAlignment = HorizontalAlignment.Left;
        pill.Margin = new Thickness(0, 4, 0, 0);
        words.Children.Add(pill);

        // A flip goes to Request with this page's current spec. For NewApps, that is the spec
        // rebuilt after the apps load.
        var toggle = Switch(_spec, policy,
            on => Request(_spec, on));
        // Turning a switch on waits until what it covers on this computer has
        // been read.
        if (_kind == Kind.NewApps && policy?.Workarounds.NewApps != true && _apps == null)
            toggle.IsEnabled = false;
        // The same rule holds for the other scans: while a scan is unread, an off switch is
        // disabled. A switch that is already on stays enabled so it can still be turned off.
        if (_kind == Kind.OtherBrowsers && policy?.Workarounds.NewBrowsers != true && _otherBrowsers == null)
            toggle.IsEnabled = false;
        if (_kind == Kind.VpnApps && policy?.Workarounds.VpnApps != true && _vpns == null)
            toggle.IsEnabled = false;

        return Row(icon, words, toggle);
    }

    /// <summary>
    /// Shown under SafeSearch only while SafeSearch is on. Its switch proposes the separate strict
    /// field through Request and shows that field's own wait line.
    /// </summary>
    private FrameworkElement StrictCard(PolicyDocument policy, SleepCallout wait)
    {
        var words = new StackPanel { Spacing = 4 };
        words.Children.Add(Kit.Text(PowerPages.StrictTitle, "SXSubtitle", "SXTextBrush"));
        words.Children.Add(Kit.Text(PowerPages.StrictLine, "SXBody", "SXText2Brush"));
        if (wait != null) words.Children.Add(SleepKit.Callout(wait));
        // No lead element, so the first column of Row stays empty.
        return Row(null, words,
            Switch(PowerSpec.YouTubeStrict, policy, on => Request(PowerSpec.YouTubeStrict, on), PowerPages.StrictTitle));
    }

    /// <summary>
    /// The fix card's button opens the fix screen over the page. The problem and line come from
    /// PowerPages.Fix.
    /// </summary>
    private FrameworkElement FixCard(PowerFix fix)
    {
        var lead = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(12.0),
            Background = SleepKit.B("SXCoralTintBrush"), VerticalAlignment = VerticalAlignment.Center,
            Child = SleepKit.Glyph("\uE90F", 17, SleepKit.B("SXCoralInkBrush")) };
        var words = Kit.Stack(2,
            Kit.Text(fix.Problem, "SXSubtitle", "SXTextBrush"),
            Kit.Text(fix.Line, "SXBody", "SXText2Brush"));
        words.VerticalAlignment = VerticalAlignment.Center;
        var button = SleepKit.Primary(PowerPages.FixIt, ShowFix);
        button.VerticalAlignment = VerticalAlignment.Center;
        return Row(lead, words, button);
    }

    /// <summary>What a protection covers, under a heading, one row each, every
    /// row named with whether it is covered.</summary>
    internal static FrameworkElement CoversCard(IReadOnlyList<CoverRow> rows, string title = null)
    {
        // A null title falls back to the default heading. An empty string drops the heading, so
        // only the rows show.
        title ??= PowerPages.CoversTitle;
        var body = new StackPanel();
        if (title.Length > 0)
        {
            var heading = Kit.Fredoka(title, 20, "SXTextBrush");
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
            heading.Margin = new Thickness(0, 0, 0, 8);
            body.Children.Add(heading);
        }
        body.Children.Add(CoverRows(rows));
        return SleepKit.Section(body, new Thickness(20, 16, 20, 12));
    }

    /// <summary>The rows on their own, without the card's heading.</summary>
    internal static StackPanel CoverRows(IReadOnlyList<CoverRow> rows)
    {
        var body = new StackPanel();
        for (int i = 0; i < rows.Count; i++)
        {
            // A rule goes before every row except the first, so n rows get n - 1 rules.
            if (i > 0) body.Children.Add(new Rectangle { Height = 1, Fill = SleepKit.B("SXLineSoftBrush") });
            var line = new Grid { MinHeight = 44, Padding = new Thickness(4, 0, 4, 0) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var words = Kit.Text(rows[i].Title, "SXLabel", "SXTextBrush");
            words.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(words);
            // Covered rows get one glyph in the leaf ink, uncovered rows another in the faint text
            // brush.
            var mark = SleepKit.Glyph(rows[i].Covered ? "\uE73E" : "\uE738", 14,
                SleepKit.B(rows[i].Covered ? "SXLeafInkBrush" : "SXText3Brush"));
            mark.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(mark, 1);
            line.Children.Add(mark);
            // The spoken name pairs the title with the on or off word, because the glyph alone
            // gives a screen reader nothing to read.
            AutomationProperties.SetName(line, rows[i].Title + ", "
                + (rows[i].Covered ? ProtectWords.On : ProtectWords.Off));
            body.Children.Add(line);
        }
        return body;
    }

    /// <summary>
    /// Three columns: lead (auto), words (star) and end (auto). A null lead leaves the first column
    /// empty; `end` is always added, so it must not be null.
    /// </summary>
    internal static Border Row(FrameworkElement lead, FrameworkElement words, FrameworkElement end)
    {
        var row = new Grid { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (lead != null) row.Children.Add(lead);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        // Buttons sit centred against the words; other end controls, such as switches, line up
        // with the top line.
        end.VerticalAlignment = end is Button ? VerticalAlignment.Center : VerticalAlignment.Top;
        Grid.SetColumn(end, 2);
        row.Children.Add(end);
        return SleepKit.Section(row, new Thickness(20, 18, 20, 18));
    }

    /// <summary>The saved state of a switch: leaf green when on, brand while a
    /// change of it waits, coral when it was refused.</summary>
    internal static FrameworkElement MarkPill(RowMark mark) => mark.Kind switch
    {
        MarkKind.On => SleepKit.Pill(mark.Words, SleepKit.Hue.Leaf),
        MarkKind.Checking => SleepKit.Pill(mark.Words, SleepKit.Hue.Brand),
        MarkKind.Broken => CoralPill(mark.Words),
        _ => NeutralPill(mark.Words)
    };

    /// <summary>
    /// The refused pill puts a glyph before the words in coral ink on a coral tint.
    /// </summary>
    private static FrameworkElement CoralPill(string text)
    {
        var group = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        group.Children.Add(SleepKit.Glyph("\uE783", 11, SleepKit.B("SXCoralInkBrush")));
        group.Children.Add(Kit.Nunito(text, 13, FontWeights.Black, "SXCoralInkBrush", wrap: false));
        return new Border
        {
            Background = SleepKit.B("SXCoralTintBrush"),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 4), Child = group
        };
    }

    /// <summary>
    /// Used for every mark kind that has no colour of its own.
    /// </summary>
    private static FrameworkElement NeutralPill(string text) => new Border
    {
        Background = SleepKit.B("SXLineSoftBrush"),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 4),
        Child = Kit.Nunito(text, 13, FontWeights.Black, "SXText2Brush", wrap: false)
    };

    /// <summary>
    /// A toggle that shows the saved state and asks for a change rather than
    /// making it: a flip snaps back and passes the wanted state on. A switch
    /// that cannot be turned on is dimmed and disabled while it is off.
    /// </summary>
    private ToggleSwitch Switch(PowerSpec spec, PolicyDocument policy, Action<bool> request,
        string name = null, bool canTurnOn = true)
    {
        // `on` is null while the policy is unknown; the toggle is then disabled and the Toggled
        // handler ignores flips.
        bool? on = policy == null ? null : spec.IsOn(policy);
        // `needs` holds only while the switch is off and cannot be turned on. A switch that is on
        // and cannot be turned on again stays enabled so it can still be turned off.
        bool needs = on == false && !canTurnOn;
        var toggle = Kit.Switch(new ToggleSwitch
        {
            IsOn = on == true,
            IsEnabled = on != null && !_busy && !needs
        });
        if (needs) toggle.Opacity = 0.5;
        // These resource keys are set on this toggle only, so just its on-state fill and knob
        // differ from the theme, and the pointer-over and pressed states match them.
        foreach (string key in new[] { "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver",
            "ToggleSwitchFillOnPressed" })
            toggle.Resources[key] = SleepKit.B("SXLeafBrush");
        foreach (string key in new[] { "ToggleSwitchKnobFillOn",
            "ToggleSwitchKnobFillOnPointerOver", "ToggleSwitchKnobFillOnPressed" })
            toggle.Resources[key] = new SolidColorBrush(Colors.White);
        AutomationProperties.SetName(toggle, name ?? spec.Name);
        // Guards against the Toggled event that the handler sets off itself when it puts IsOn
        // back.
        bool settling = false;
        toggle.Toggled += (_, _) =>
        {
            // `on` is the state when the toggle was built. A toggle lives only until the next
            // rebuild, so this state is as new as the last drawn policy.
            if (settling || on == null) return;
            bool want = toggle.IsOn;
            // For example, saved off and the user flips on: `want` is true, the toggle goes back
            // to off, and request(true) runs. The toggle shows on only after the watcher reports
            // the new policy and Draw rebuilds.
            settling = true; toggle.IsOn = on.Value; settling = false;
            if (want != on.Value) request(want);
        };
        return toggle;
    }

    private PowerSpec NewAppsSpec()
    {
        // The switching-on edit is built from the listed app IDs followed by the running IDs, or
        // an empty list of running IDs while `_running` is null. With no app list, `turnOn` is
        // null and the On edit leaves the policy as it is.
        var turnOn = _apps == null ? null
            : NewApps.SwitchingOn(_apps.Select(a => a.Id).Concat(_running ?? Array.Empty<string>()));
        return new PowerSpec(NewApps.Title, PolicyField.NewApps,
            p => p.Workarounds.NewApps, p => turnOn?.Invoke(p), NewApps.Off);
    }

    private async Task LoadAppsAsync()
    {
        // Both tasks start before either is awaited, so listing and running reads go on together.
        var listing = SleepApps.LoadAsync();
        var running = SleepApps.RunningIdsAsync();
        _apps = await listing; _running = await running;
        // The spec is rebuilt before the redraw, so the switch card and any later On proposal use
        // the loaded list.
        _spec = NewAppsSpec(); _drawn = null; Draw();
    }

    private void AddNewApps(PolicyDocument policy, IReadOnlyList<PickableApp> waiting,
        IReadOnlyList<AllowedApp> recent, DateTimeOffset now)
    {
        // While the protection is off, only the how-to card shows under the switch.
        if (policy?.Workarounds.NewApps != true)
        {
            _content.Children.Add(HowCard());
            return;
        }

        var queue = WaitingCard(policy, waiting, now);
        var side = new StackPanel { Spacing = 12 };
        // The right column holds the recent allows above the how-to steps.
        side.Children.Add(RecentCard(recent, now));
        side.Children.Add(HowCard());

        // Side by side on a wide window, one above the other on a narrow one.
        if (_wide)
        {
            var two = new Grid { ColumnSpacing = 20 };
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ReelsSide) });
            queue.VerticalAlignment = VerticalAlignment.Top;
            two.Children.Add(queue);
            Grid.SetColumn(side, 1);
            two.Children.Add(side);
            _content.Children.Add(two);
        }
        else
        {
            _content.Children.Add(queue);
            _content.Children.Add(side);
        }
    }

    private FrameworkElement WaitingCard(PolicyDocument policy, IReadOnlyList<PickableApp> waiting, DateTimeOffset now)
    {
        var body = new StackPanel { Spacing = 12 };
        var heading = Kit.Fredoka(NewApps.WaitingTitle, 20, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);

        // The heading, and under it the apps that keep working without a wait.
        var lead = Kit.Stack(2, heading);
        // The line naming apps that keep working appears only once the app list is read.
        if (_apps != null)
            lead.Children.Add(Kit.Text(NewApps.KeepWorking(NewApps.Kept(_apps, a => a.Id, policy, a => a.WindowsOwn)), "SXCaption", "SXText2Brush"));
        body.Children.Add(lead);

        // Null means the apps or the policy are not read yet, and shows the reading line; an empty
        // list means read with nothing waiting.
        if (waiting == null)
        {
            body.Children.Add(Kit.Text(NewApps.Reading, "SXBody", "SXText3Brush"));
        }
        else if (waiting.Count == 0)
        {
            body.Children.Add(Kit.Text(NewApps.NothingWaiting, "SXBody", "SXText3Brush"));
        }
        else
        {
            var tiles = new List<FrameworkElement>();
            foreach (var app in waiting) tiles.Add(WaitingTile(app, policy, now));
            body.Children.Add(SleepKit.TileGrid(tiles, 168, 10));
            // While the policy is locked, a lock note is added under the tiles. The allow buttons
            // themselves stay enabled.
            if (policy.Locks.IsLocked(now))
                body.Children.Add(SleepKit.Callout(new SleepCallout(NewApps.LockedAllow, CalloutHue.Brand, SleepGlyph.Lock)));
        }
        return SleepKit.Section(body, new Thickness(20, 16, 20, 18));
    }

    private FrameworkElement WaitingTile(PickableApp app, PolicyDocument policy, DateTimeOffset now)
    {
        // Each tile finds its phase from the app's own allow field, so tiles can be at different
        // points of their waits.
        var phase = WaitPhase.Of(NewApps.AllowField(app.Id), policy, now);
        var icon = SleepKit.AppIcon(app.Id, app.Name, 56);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var name = Kit.Text(app.Name, "SXLabel", "SXTextBrush");
        name.TextWrapping = TextWrapping.NoWrap; name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.HorizontalAlignment = HorizontalAlignment.Center;
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(icon);
        stack.Children.Add(name);
        string said = app.Name;
        // While the wait runs the tile says how long is left and offers no
        // allow button; once it has run out it says the app is ready.
        if (phase.Kind == WaitPhaseKind.Running && phase.EndsAt is { } ends)
        {
            // For example, `ends` at 10:30 and `now` at 10:25 pass five minutes to
            // SleepWords.Left. The text changes only when something in the key changes, since the
            // key holds the phase kind but not the time left.
            string counted = Lang.F("Allowed in {0}", SleepWords.Left(ends - now));
            var word = Kit.Text(counted, "SXCaption", "SXSunInkBrush");
            word.HorizontalAlignment = HorizontalAlignment.Center;
            word.TextAlignment = TextAlignment.Center;
            stack.Children.Add(word);
            // The spoken name carries the countdown too, so a screen reader hears both.
            said = app.Name + ". " + counted;
        }
        else
        {
            // Every phase other than a counting one with an end time gets an Allow button. An
            // elapsed phase also gets the ready line above it.
            if (phase.Kind == WaitPhaseKind.Ready)
            {
                var ready = Kit.Text(NewApps.ReadyToAllow, "SXCaption", "SXLeafInkBrush");
                ready.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Children.Add(ready);
            }
            var allow = SleepKit.Primary(NewApps.Allow, () => AllowAsync(app));
            // Disabled while a proposal is in flight, the same as the switches.
            allow.IsEnabled = !_busy;
            allow.HorizontalAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(allow, NewApps.Allow + " " + app.Name);
            stack.Children.Add(allow);
        }
        var frame = new Border
        {
            Background = SleepKit.B("SXSunkBrush"), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14, 16, 14, 14), Child = stack
        };
        AutomationProperties.SetName(frame, said);
        return frame;
    }

    private async Task AllowAsync(PickableApp app)
    {
        // Change proposes and redraws. Only an accepted answer is noted in AllowedAppsMemory, so
        // an allow that waits or is refused does not appear among the recent ones.
        await Change(NewApps.Allowing(app.Id), "allow-app");
        if (_outcome is not SleepOutcome.Accepted) return;
        _allowed = AllowedAppsMemory.Note(app.Id, app.Name);
        _drawn = null; Draw();
    }

    private FrameworkElement RecentCard(IReadOnlyList<AllowedApp> recent, DateTimeOffset now)
    {
        var body = new StackPanel { Spacing = 8 };
        var heading = Kit.Fredoka(NewApps.RecentTitle, 20, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        body.Children.Add(heading);
        // The empty line and the loop cannot both add rows: with no recent apps the loop adds
        // nothing.
        if (recent.Count == 0) body.Children.Add(Kit.Text(NewApps.NoneRecent, "SXBody", "SXText3Brush"));
        foreach (var app in recent)
        {
            var line = new Grid { ColumnSpacing = 12, MinHeight = 44 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = SleepKit.AppIcon(app.Id, app.Name, 32);
            icon.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(icon);
            // NewApps.AllowedAt turns the allow time into words relative to `now`. The same words
            // end the row's spoken name.
            string when = NewApps.AllowedAt(app.At, now);
            var name = Kit.Text(app.Name, "SXLabel", "SXTextBrush");
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.TextWrapping = TextWrapping.NoWrap;
            var words = Kit.Stack(0,
                name,
                Kit.Text(when, "SXCaption", "SXText3Brush"));
            words.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(words, 1);
            line.Children.Add(words);
            AutomationProperties.SetName(line, app.Name + ", " + when);
            body.Children.Add(line);
        }
        return SleepKit.Section(body, new Thickness(20, 16, 20, 16));
    }

    private static FrameworkElement HowCard()
    {
        var body = new StackPanel { Spacing = 12 };
        var heading = Kit.Fredoka(NewApps.HowTitle, 20, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        body.Children.Add(heading);
        // Steps are numbered from 1 in the badge and in the spoken name, for example "Step 1. …".
        for (int i = 0; i < NewApps.Steps.Count; i++)
        {
            var line = new Grid { ColumnSpacing = 12 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var number = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13.0), VerticalAlignment = VerticalAlignment.Top,
                Background = SleepKit.B("SXSunkBrush"),
                Child = new TextBlock { Text = (i + 1).ToString(), FontWeight = FontWeights.Black, FontSize = 13,
                    Foreground = SleepKit.B("SXText2Brush"), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center }
            };
            line.Children.Add(number);
            var step = Kit.Text(NewApps.Steps[i], "SXBody", "SXText2Brush");
            Grid.SetColumn(step, 1);
            line.Children.Add(step);
            AutomationProperties.SetName(line, Lang.F("Step {0}. {1}", i + 1, NewApps.Steps[i]));
            body.Children.Add(line);
        }
        return SleepKit.Section(body, new Thickness(20, 16, 20, 18));
    }

    private void Request(PowerSpec spec, bool on)
    {
        // Flips are ignored while busy or while the watcher has no policy. The decision uses the
        // watcher's current policy, not the one last drawn.
        if (_busy || _watcher.Policy is not { } policy) return;
        var now = DateTimeOffset.Now;
        // PowerPages.Ask decides between turning on, turning off, confirming, holding back, or by
        // default a wait before turning off.
        switch (PowerPages.Ask(spec, policy, on, now))
        {
            case SwitchAsk.TurnOn:
                // Turning NewApps on needs a Warrior account. Without one, a sheet offers plans,
                // and its first action closes the sheet and opens the plans door.
                if (_kind == Kind.NewApps && !_account.Warrior)
                    Show(SleepSheet.WarriorOffer(
                        () => { CloseSheet(); Plans.PlansDoor.Open("newApps"); },
                        CloseSheet, NewApps.OfferTitle, NewApps.OfferLine));
                else if (_kind == Kind.NewApps && _apps == null) return;
                else if (_kind == Kind.NewApps)
                    Show(SleepSheet.NewAppsAsk(NewApps.Counted(_apps, a => a.Id, a => a.WindowsOwn),
                        policy.Locks.IsLocked(now),
                        () => { CloseSheet(); _ = Change(spec.On, spec.Field.Key + "-on"); }, CloseSheet));
                else if (_kind == Kind.VpnApps) AskVpnApps(spec);
                else if (_kind is Kind.BrowserProtection or Kind.RequireCalneTo) AskExtensionPower(spec);
                else if (_kind == Kind.OtherBrowsers) AskOtherBrowsers(spec);
                else _ = Change(spec.On, spec.Field.Key + "-on");
                break;
            case SwitchAsk.TurnOff:
                _ = Change(spec.Off, spec.Field.Key + "-off");
                break;
            case SwitchAsk.Confirm when spec.Confirm is { } confirm:
                Show(SleepSheet.ConfirmOff(confirm.Title, confirm.Line, confirm.TurnOff, confirm.Keep,
                    () => { CloseSheet(); _ = Change(spec.Off, spec.Field.Key + "-off"); }, CloseSheet));
                break;
            case SwitchAsk.Held:
                // When TurnOff.Of gives no end time, the held sheet is told the hold ends now.
                var until = TurnOff.Of(spec.Field, policy, now).Until ?? now;
                Show(SleepSheet.Held(SleepHeldBy.UninstallLock, until, now, CloseSheet, spec.Name));
                break;
            default:
                // The off-wait sheet proposes on its own through Propose rather than Change, so
                // `_busy` is not set. The sheet is told true only for an accepted answer, and the
                // page redraws with that answer as its outcome either way.
                Show(SleepSheet.OffWait(WaitPhase.Of(spec.Field, policy, now),
                    policy.Locks.IsLocked(now), now,
                    async edit => { var answer = await Propose(edit, spec.Field.Key + "-off"); _outcome = answer; _drawn = null; Draw(); return answer is SleepOutcome.Accepted; }, CloseSheet, spec.Name,
                    spec.Field, spec.Off));
                break;
        }
    }

    private async Task Change(Action<PolicyDocument> edit, string what)
    {
        // Busy is set and a redraw runs before proposing, so every switch and allow button is
        // disabled and the old outcome callout is gone while the proposal is out.
        _busy = true; _outcome = null; _drawn = null; Draw();
        _outcome = await Propose(edit, what);
        // The redraw after clearing busy shows the new outcome and enables the controls again.
        _busy = false; _drawn = null; Draw();
    }

    private async Task<SleepOutcome> Propose(Action<PolicyDocument> edit, string what)
    {
        // At most two attempts: a stale answer retries once with a new Copy of the watcher's
        // policy, and a second stale answer ends as Unreachable.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // The edit is applied to the result of Copy, not to `_watcher.Policy` itself. No
            // policy at all means Unreachable at once.
            if (_watcher.Policy?.Copy() is not { } policy) return new SleepOutcome.Unreachable();
            edit(policy);
            // Each attempt gets its own ID. For example, `what` "allow-app" gives
            // "protect-allow-app-" followed by 32 hex digits.
            var decision = await _watcher.ProposeAsync(policy, $"protect-{what}-{Guid.NewGuid():N}");
            // A null decision or outcome is Unreachable. Any outcome string other than the three
            // named ones counts as Refused and carries the decision's Until.
            switch (decision?.Outcome)
            {
                case "accepted": return new SleepOutcome.Accepted();
                case "waiting": return new SleepOutcome.Waiting(decision.Until);
                case "stale": continue;  // moved since this page was last drawn
                case not null: return new SleepOutcome.Refused(decision.Until);
                default: return new SleepOutcome.Unreachable();
            }
        }
        return new SleepOutcome.Unreachable();
    }

    private void Announce(string text)
    {
        // Uses the content's existing automation peer, or creates one. ImportantMostRecent lets a
        // newer outcome replace one not yet spoken.
        var peer = FrameworkElementAutomationPeer.FromElement(_content) ?? FrameworkElementAutomationPeer.CreatePeerForElement(_content);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.ImportantMostRecent, text, "protect-outcome");
    }

    private void Show(FrameworkElement sheet)
    {
        // Any open sheet is removed first, so `_root` never holds two sheets.
        if (_sheet != null) _root.Children.Remove(_sheet);
        _sheet = sheet; _root.Children.Add(sheet);
    }

    private void CloseSheet()
    {
        // Safe to call when nothing is open; the callers use it both as cancel and as the first
        // step of confirm.
        if (_sheet == null) return;
        _root.Children.Remove(_sheet); _sheet = null;
    }

    private void ShowFix()
    {
        // A second press while the fix screen is open does nothing.
        if (_fix != null) return;
        CloseSheet();
        // The done callback turns the hurry off, clears `_fix`, removes the screen and forces a
        // redraw, so the fix card reflects the new state.
        _fix = new FirstRun.FixScreen(_watcher, () =>
        {
            _watcher.Hurry(false); _fix = null; CloseSheet(); _drawn = null; Draw();
        });
        // The fix screen goes inside a padded frame with the page background and replaces any open
        // sheet through Show.
        var frame = new Grid { Background = Theme.Get("SXPageBrush"), Padding = new Thickness(32), Children = { _fix } };
        Show(frame);
        // The watcher is hurried only while the fix screen is open. The done callback or Unloaded
        // turns it off again.
        _watcher.Hurry(true);
    }

    // ---- browser power pages ---------------------------------------------

    /// <summary>Under the browser switches: a warning when the protection was
    /// removed, or a note while the guard holds, then a footnote.</summary>
    private void AddExtensionPower(PolicyDocument policy)
    {
        if (_kind == Kind.BrowserProtection)
        {
            // Status may be null; ExtensionBoard.ProtectionLost gets whatever is there.
            var status = _watcher.Status?.Browsers;
            if (ExtensionBoard.ProtectionLost(status))
                _content.Children.Add(SleepKit.Callout(new SleepCallout(ExtensionPowers.ProtectionRemoved, CalloutHue.Sun, SleepGlyph.Lock)));
            _content.Children.Add(Footnote(ExtensionPowers.ProtectionFootnote, "\uE946"));
            return;
        }
        var door = _watcher.Status?.Browsers;
        // The guard note shows only when the status reports `DoorsGuard` and the policy has
        // RequireCalneTo on. It is leaf-coloured because it confirms the guard holds.
        if (door is { DoorsGuard: true } && policy?.Browsers.RequireCalneTo == true)
            _content.Children.Add(SleepKit.Callout(new SleepCallout(ExtensionPowers.GuardLine, CalloutHue.Leaf, SleepGlyph.Lock)));
        _content.Children.Add(Footnote(ExtensionPowers.DoorFootnote, "\uE946"));
    }

    private void AskExtensionPower(PowerSpec spec)
    {
        // Both extension kinds share one sheet. Only the protection kind lists items; the other
        // passes an empty list.
        bool protection = _kind == Kind.BrowserProtection;
        Show(SleepSheet.ExtensionAsk(
            protection ? ExtensionPowers.ProtectionAskTitle : ExtensionPowers.DoorAskTitle,
            protection ? ExtensionPowers.ProtectionAskLine : ExtensionPowers.DoorAskLine,
            protection ? ExtensionPowers.ProtectionAskItems : Array.Empty<string>(),
            protection ? ExtensionPowers.ProtectionAskNote : ExtensionPowers.DoorAskNote,
            () => { CloseSheet(); _ = Change(spec.On, spec.Field.Key + "-on"); }, CloseSheet));
    }

    // ---- other browsers --------------------------------------------------

    private async Task LoadOtherBrowsersAsync()
    {
        // Both reads start together; the supported browsers are awaited after
        // the scan.
        var supported = BrowserRegistry.ReadAsync();
        _otherBrowsers = await OtherBrowsersScan.ReadAsync();
        _browsers = await supported;
        // `_drawn` is cleared although OtherBrowsersSaid already changes once the scan is read, so
        // the redraw never depends on that.
        _drawn = null;
        Draw();
    }

    /// <summary>What the scan said, named into the page's freshness key so a
    /// browser installed while it is open draws on its own.</summary>
    private string OtherBrowsersSaid() => _kind == Kind.OtherBrowsers
        ? (_otherBrowsers == null ? "reading"
            : string.Join(",", _otherBrowsers.Found.Select(f => f.Name)) + "|" + _otherBrowsers.DefaultPath)
        : "";

    private void AddOtherBrowsers(PolicyDocument policy)
    {
        // Whether the switch is on decides what each lost browser row says and the hue of the
        // default-browser warning.
        bool on = policy?.Workarounds.NewBrowsers == true;
        var keep = new StackPanel { Spacing = 12 };
        keep.Children.Add(SleepKit.SectionLabel(OtherBrowsers.KeepTitle));
        keep.Children.Add(SleepKit.Section(KeepRows(), new Thickness(14, 4, 14, 4)));
        var lose = new StackPanel { Spacing = 12 };
        lose.Children.Add(SleepKit.SectionLabel(OtherBrowsers.LoseTitle));
        lose.Children.Add(SleepKit.Section(LoseRows(on, policy), new Thickness(14, 4, 14, 4)));

        // Keep what works beside what stops working on a wide window, one
        // above the other on a narrow one.
        if (_wide)
        {
            var two = new Grid { ColumnSpacing = 20 };
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            two.Children.Add(keep);
            Grid.SetColumn(lose, 1);
            two.Children.Add(lose);
            _content.Children.Add(two);
        }
        else
        {
            _content.Children.Add(keep); _content.Children.Add(lose);
        }

        // A warning about the computer's default browser, with a link to the
        // default-app settings.
        if (_otherBrowsers is { } read
            && OtherBrowsers.DefaultWarning(read.Found, read.DefaultPath) is { } warning)
        {
            // Sun hue while the switch is on, leaf while it is off.
            _content.Children.Add(SleepKit.Callout(new SleepCallout(warning,
                on ? CalloutHue.Sun : CalloutHue.Leaf, SleepGlyph.Lock)));
            // Opens the system default-apps settings; the launch task is discarded.
            var open = SleepKit.Secondary(OtherBrowsers.ChooseDefault,
                () => _ = Launcher.LaunchUriAsync(new Uri(@"ms-settings:defaultapps")));
            open.HorizontalAlignment = HorizontalAlignment.Left;
            _content.Children.Add(open);
        }
    }

    /// <summary>The left column: each protected browser the reach sees, named
    /// as `WhereRow` says of it, with a check where it is linked.</summary>
    private FrameworkElement KeepRows()
    {
        var body = new StackPanel();
        // Until the browser registry is read, the column shows only a checking line.
        if (_browsers == null)
        {
            body.Children.Add(Quiet(BrowsingWords.Checking));
            return body;
        }
        // BrowsingLink.Read gives each installed browser a row with a state and words.
        var rows = BrowsingLink.Read(_watcher).Rows(_browsers.Installed);
        if (rows.Count == 0)
        {
            body.Children.Add(Quiet(OtherBrowsers.KeepNone));
            return body;
        }
        foreach (var row in rows)
        {
            if (body.Children.Count > 0) body.Children.Add(BrowsingKit.Divider());
            // When the registry knows a program path for this browser, it is registered under
            // "browser:" plus the name, so AppIcons.Icon below can draw it from that file.
            if (_browsers.Programs is { } programs
                && programs.GetValueOrDefault(row.Name) is { } at)
                AppIcons.KnowFile("browser:" + row.Name, at);
            // Connected gives a check. NeedsCalneTo gives a link only when an open-browsers action was
            // passed in; otherwise, and for every other state, the row's words show as plain text.
            FrameworkElement lead = row.State switch
            {
                BrowserLinkState.Connected => SleepKit.Glyph("\uE73E", 14, SleepKit.B("SXLeafInkBrush")),
                BrowserLinkState.NeedsCalneTo when _openBrowsers != null
                    => BrowsingKit.Link(row.Words, _openBrowsers),
                _ => Kit.Text(row.Words, "SXCaption", "SXText3Brush")
            };
            body.Children.Add(BrowserRow(AppIcons.Icon("browser:" + row.Name, row.Name, 32),
                row.Name, null, lead, row.Name + ", " + row.Words));
        }
        return body;
    }

    /// <summary>The right column: every browser found that cannot be
    /// protected, with its icon, its name, and what the switch does to it.</summary>
    private FrameworkElement LoseRows(bool on, PolicyDocument policy)
    {
        var body = new StackPanel();
        if (_otherBrowsers == null) body.Children.Add(Quiet(OtherBrowsers.Reading));
        else if (_otherBrowsers.Found.Count == 0) body.Children.Add(Quiet(OtherBrowsers.NoneFound));
        else foreach (var found in _otherBrowsers.Found)
        {
            if (body.Children.Count > 0) body.Children.Add(BrowsingKit.Divider());
            // Every found browser's path is registered for its icon before the row asks for it.
            AppIcons.KnowFile("browser:" + found.Name, found.Path);
            // While the switch is on, a found browser is listed as cut off from the internet;
            // while it is off, as what it would lose.
            var loss = on ? OtherBrowsers.NoInternet : OtherBrowsers.WouldLose;
            body.Children.Add(BrowserRow(AppIcons.Icon("browser:" + found.Name, found.Name, 32),
                found.Name, loss, null, found.Name + ", " + loss));
        }
        // One notice row for Tor beside the found browsers, when the policy
        // gives a line for it.
        if (OtherBrowsers.TorLine(policy) is { } torLine)
        {
            // The divider goes before this row even when no browser was found, so it then sits
            // under the reading or none-found line.
            body.Children.Add(BrowsingKit.Divider());
            var tor = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 10, 0, 10) };
            tor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var torMark = SleepKit.IconTile("\uEA18", SleepKit.Hue.Leaf);
            torMark.VerticalAlignment = VerticalAlignment.Top;
            tor.Children.Add(torMark);
            var torWords = Kit.Text(torLine, "SXCaption", "SXText2Brush");
            torWords.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(torWords, 1);
            tor.Children.Add(torWords);
            body.Children.Add(tor);
        }
        return body;
    }

    /// <summary>One browser on a protection page: its icon, the name, a line
    /// beneath it, and what finishes the row (a check or a link).</summary>
    private static FrameworkElement BrowserRow(FrameworkElement icon, string name, string line,
        FrameworkElement end, string spoken)
    {
        // Three columns, the last one filled only when an end element is given. Lost browser rows
        // pass none.
        var row = new Grid { MinHeight = 52, ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(icon);
        var words = Kit.Stack(0, Kit.Text(name, "SXLabel", "SXTextBrush"));
        if (line != null) words.Children.Add(Kit.Text(line, "SXCaption", "SXText3Brush"));
        words.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        if (end != null)
        {
            end.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(end, 2);
            row.Children.Add(end);
        }
        AutomationProperties.SetName(row, spoken);
        return row;
    }

    /// <summary>
    /// Caption-style placeholder with room above and below, used for reading and empty states in
    /// the browser columns.
    /// </summary>
    private static TextBlock Quiet(string text)
    {
        var line = Kit.Text(text, "SXCaption", "SXText3Brush");
        line.Margin = new Thickness(0, 12, 0, 12);
        return line;
    }

    /// <summary>Turning the switch on asks first, naming the browsers found and
    /// warning about the default browser. Nothing is asked before the scan has
    /// read.</summary>
    private void AskOtherBrowsers(PowerSpec spec)
    {
        // No sheet opens before the scan has read, and the switch stays as it was.
        if (_otherBrowsers is not { } read) return;
        Show(SleepSheet.OtherBrowsersAsk(read.Found,
            OtherBrowsers.DefaultWarning(read.Found, read.DefaultPath),
            () => { CloseSheet(); _ = Change(spec.On, spec.Field.Key + "-on"); }, CloseSheet,
            () => _ = Launcher.LaunchUriAsync(new Uri(@"ms-settings:defaultapps"))));
    }

    // ---- watch, and choose what to watch on ------------------------------

    private async Task LoadBrowsersAsync()
    {
        // Reels reads only the supported browsers. `_browsers == null` is in its key, so the
        // redraw shows the where-it-works rows.
        _browsers = await BrowserRegistry.ReadAsync();
        _drawn = null; Draw();
    }

    private void DrawReels()
    {
        // The channels card redraws itself on every call, before and whether or not the page's key
        // has changed.
        _channels?.Draw();
        var inputs = Inputs();
        var now = inputs.Now;
        // As in Draw, the policy counts only while the reach is Reading.
        var policy = inputs.Reach == ProtectReach.Ready ? inputs.Policy : null;
        var reach = BrowsingLink.Read(_watcher);
        var waits = policy == null ? Array.Empty<SleepCallout>()
            : Reels.Waits(policy, now);
        var outcome = SleepWords.Outcome(_outcome, now);
        var fix = PowerPages.Fix(_spec, inputs);
        // With no registry read yet, the rows are built from an empty installed list.
        var rows = reach.Rows(_browsers?.Installed ?? Array.Empty<string>());
        // The Reels key adds the reach and the three video flags joined without separators, for
        // example "TrueFalseTrue", so a flip of any one of them redraws. It also adds the require
        // flag, the wait texts and each row's name and state.
        string said = "reels" + $"|{_wide}|{inputs.Reach}|{policy?.Version}"
            + $"|{policy?.Video.YoutubeShorts}{policy?.Video.InstagramReels}{policy?.Video.Tiktok}"
            + $"|{policy == null}|{policy?.Browsers.RequireCalneTo}"
            + $"|{string.Join(",", waits.Select(w => w.Text))}|{outcome}|{fix}|{_busy}"
            + $"|{reach.Carried}|{_browsers == null}|"
            + string.Join(",", rows.Select(r => r.Name + ":" + r.State));
        if (said == _drawn) return;
        _drawn = said;
        // Focus inside the channels card is noted before the rebuild removes it, so it can be
        // given back at the end.
        bool hadFocus = _channels?.HasFocus == true;

        _content.Children.Clear();
        // The card is taken out of its old panel before `_content` gets new children, so it can be
        // added again below.
        _channelsIn?.Children.Remove(_channels);
        var intro = Kit.Text(Reels.Intro, "SXBody", "SXText2Brush");
        intro.MaxWidth = 640;
        intro.HorizontalAlignment = HorizontalAlignment.Left;
        _content.Children.Add(intro);
        // An unverified reach gets a caution note and an undecidable one a leaf note. The Reading
        // reach adds nothing here.
        if (inputs.Reach == ProtectReach.Unreachable) _content.Children.Add(SleepKit.Callout(
            new SleepCallout(ProtectWords.NotAnsweringTitle + ". " + ProtectWords.NotAnsweringLine, CalloutHue.Sun, SleepGlyph.Lock)));
        else if (inputs.Reach == ProtectReach.CantRead) _content.Children.Add(SleepKit.Callout(
            new SleepCallout(ProtectWords.CantReadTitle + ". " + ProtectWords.CantReadLine, CalloutHue.Leaf, SleepGlyph.Lock)));
        // Reels.SaysNotCarried decides from the reach and the policy whether the not-connected
        // note shows.
        if (Reels.SaysNotCarried(reach, policy)) _content.Children.Add(SleepKit.Callout(
            new SleepCallout(BrowsingWords.NotConnectedYet, CalloutHue.Leaf, SleepGlyph.Lock)));

        var app = new StackPanel { Spacing = 12 };
        app.Children.Add(SleepKit.SectionLabel(Reels.BlockReelsMore));
        var switches = new StackPanel();
        // One switch row for each video switch, with a divider between rows.
        foreach (var which in VideoSwitches.All)
        {
            if (switches.Children.Count > 0) switches.Children.Add(BrowsingKit.Divider());
            switches.Children.Add(SwitchRow(which, policy, reach));
        }
        app.Children.Add(SleepKit.Section(switches, new Thickness(20, 4, 12, 4)));
        foreach (var c in waits) app.Children.Add(SleepKit.Callout(c));
        if (_channels != null)
        {
            app.Children.Add(_channels);
            // Recorded so the next DrawReels can take the card out of this panel.
            _channelsIn = app;
        }

        var side = new StackPanel { Spacing = 12 };
        side.Children.Add(SleepKit.SectionLabel(Reels.WhereItWorks));
        side.Children.Add(SleepKit.Section(
            _browsers == null ? (FrameworkElement)Kit.Text(BrowsingWords.Checking, "SXCaption", "SXText3Brush")
                : BrowsingKit.WhereRows(rows, _openBrowsers), new Thickness(14, 4, 14, 4)));
        // The footnote's wording depends on whether the policy has RequireCalneTo on. An unknown
        // policy counts as off.
        side.Children.Add(Footnote(BrowsingWords.ReachNote(policy?.Browsers.RequireCalneTo == true), "\uE946"));

        if (_wide)
        {
            var two = new Grid { ColumnSpacing = 20 };
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ReelsSide) });
            two.Children.Add(app);
            Grid.SetColumn(side, 1);
            two.Children.Add(side);
            _content.Children.Add(two);
        }
        else
        {
            _content.Children.Add(app);
            _content.Children.Add(side);
        }

        if (fix != null) _content.Children.Add(FixCard(fix));
        // The lock note is always shown for Reels, whatever the policy.
        _content.Children.Add(SleepKit.Callout(new SleepCallout(Reels.LockLine, CalloutHue.Brand, SleepGlyph.Lock)));
        // Here the outcome is added after the columns and the fix card, and it is spoken on each
        // rebuild, as in Draw.
        if (outcome != null) { _content.Children.Add(SleepKit.Callout(outcome)); Announce(outcome.Text); }
        // The card has just been added back, so it can take the focus it had before the rebuild.
        if (hadFocus) _channels.TakeFocus();
    }

    private FrameworkElement SwitchRow(VideoSwitch which, PolicyDocument policy, BrowsingReach reach)
    {
        var spec = Reels.SpecOf(which);
        var toggle = Switch(spec, policy,
            on => Request(spec, on), canTurnOn: Reels.CanTurnOn(which, reach));
        // The same line shows under the name and is also the toggle's help text, so a screen
        // reader gives it with the switch.
        AutomationProperties.SetHelpText(toggle, BrowsingWords.Line(which));
        var row = BrowsingKit.ListRow(BrandLogos.Of(which, 26), spec.Name,
            BrowsingWords.Line(which), toggle);
        row.MinHeight = 64; row.Padding = new Thickness(0, 6, 0, 6);
        return row;
    }

    /// <summary>A quiet passage under a protection with an honest limit.</summary>
    internal static FrameworkElement Footnote(string text, string glyph)
    {
        // Small glyph and caption text in the faint brush, with the row's spoken name set to the
        // whole text.
        var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(4, 0, 4, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var mark = SleepKit.Glyph(glyph, 12, SleepKit.B("SXText3Brush"));
        mark.VerticalAlignment = VerticalAlignment.Top; mark.Margin = new Thickness(0, 3, 0, 0);
        row.Children.Add(mark);
        var words = Kit.Text(text, "SXCaption", "SXText3Brush");
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        AutomationProperties.SetName(row, text);
        return row;
    }

    // ---- VPN apps --------------------------------------------------------

    private async Task LoadVpnAppsAsync()
    {
        // `_vpns` turns non-null here, which enables turning the switch on and opens AskVpnApps;
        // the forced redraw shows it.
        _vpns = await VpnAppsScan.ReadAsync();
        _drawn = null; Draw();
    }

    /// <summary>What the scan said, named into the page's freshness key so an
    /// app installed while the page is open draws on its own.</summary>
    private string VpnAppsSaid() => _kind == Kind.VpnApps
        ? (_vpns == null ? "reading"
            : string.Join(",", _vpns.Found.Select(f => f.Name)) + "|" + _vpns.Connected)
        : "";

    private void AddVpnApps(PolicyDocument policy)
    {
        // Whether the switch is on decides what every listed app's line says.
        bool on = policy?.Workarounds.VpnApps == true;
        var list = new StackPanel();
        var heading = Kit.Fredoka(VpnApps.OnThisPc, 20, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        heading.Margin = new Thickness(0, 0, 0, 8);
        list.Children.Add(heading);
        if (_vpns == null) list.Children.Add(Kit.Text(VpnApps.Reading, "SXBody", "SXText3Brush"));
        else if (_vpns.Found.Count == 0) list.Children.Add(Kit.Text(VpnApps.NoneFound, "SXBody", "SXText3Brush"));
        else for (int i = 0; i < _vpns.Found.Count; i++)
        {
            var app = _vpns.Found[i];
            // A rule goes before every app except the first.
            if (i > 0) list.Children.Add(new Rectangle { Height = 1, Fill = SleepKit.B("SXLineSoftBrush") });
            var row = new Grid { MinHeight = 52, ColumnSpacing = 12, Padding = new Thickness(4, 0, 4, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Found VPN apps get a letter icon built from the name rather than an icon from a
            // file.
            var icon = SleepKit.LetterIcon(app.Name, 30);
            icon.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(icon);
            // What the switch means to this app: connected now, cut off from
            // the internet, or what it would lose.
            string will = string.Equals(_vpns.Connected, app.Name, StringComparison.OrdinalIgnoreCase) && !on
                ? VpnApps.ConnectedNow : on ? VpnApps.NoInternet : VpnApps.WouldLose;
            var words = Kit.Stack(0,
                Kit.Text(app.Name, "SXLabel", "SXTextBrush"),
                Kit.Text(will, "SXCaption", "SXText3Brush"));
            words.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(words, 1);
            row.Children.Add(words);
            AutomationProperties.SetName(row, app.Name + ", " + will);
            list.Children.Add(row);
        }
        _content.Children.Add(SleepKit.Section(list, new Thickness(20, 16, 20, 12)));
        // The footnote is given an empty glyph string.
        _content.Children.Add(Footnote(VpnApps.Footnote, ""));
    }

    /// <summary>Turning the switch on first reads which VPN is connected right
    /// now; while one the rules refuse is connected, a sheet says so instead of
    /// asking. Otherwise it asks, naming the VPN apps found. Nothing is asked
    /// before the scan has read.</summary>
    private void AskVpnApps(PowerSpec spec)
    {
        // No sheet opens before the scan has read; the switch stays as it was.
        if (_vpns is not { } read) return;
        _ = AskVpnAppsAsync(spec, read);
    }

    private async Task AskVpnAppsAsync(PowerSpec spec, VpnsOnThisPc read)
    {
        // The connected VPN is read again on a pool thread rather than taken from the scan. After
        // the await, the code goes on in the UI context, so Show can add the sheet.
        var connected = await Task.Run(VpnAppsScan.Connected);
        // While a VPN that VpnApps.Refused rejects is connected, the sheet only says so, and
        // nothing is proposed.
        if (VpnApps.Refused(connected))
        {
            Show(SleepSheet.VpnAppsRefused(connected, CloseSheet));
            return;
        }
        // Otherwise the sheet names the VPN apps found by the scan, and only its confirm action
        // proposes the On edit.
        Show(SleepSheet.VpnAppsAsk(read.Found,
            () => { CloseSheet(); _ = Change(spec.On, spec.Field.Key + "-on"); }, CloseSheet));
    }
}
