/*
 * Shows a removal page that reads the installed product, its removal route and the removal gate,
 * then draws one of six stages: loading, held, asleep, ready, removing or removed. LoadAsync fills
 * _product, _route and _view and calls Draw, and Draw rebuilds the whole content from those fields
 * each time. PressAsync checks the gate again, switches to HandingOver and hands over to RemovalLink,
 * while a half-second dispatcher timer driven by Look refreshes the part marks inside a reused
 * host. Once a removal is under way or done, loads are ignored and both ways back are shut. A held
 * page can lay an emergency-code sheet or a clock-fix sheet over the page, and closing either one
 * reloads the gate.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.FirstRun;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.SleepMode;
using CalneTo.Core.Journey;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;
using Windows.System;
using UiControl = Microsoft.UI.Xaml.Controls.Control;
using GridLength = Microsoft.UI.Xaml.GridLength;

namespace CalneTo.App.Protect;

/// <summary>Removes the app once its removal gate is open, and shows why it is held otherwise.</summary>
public sealed class RemovePage : UserControl
{
    /// <summary>
    /// Width at or above which the stage card and the panel sit side by side in two equal columns;
    /// below it they stack in two rows. For example, 900 wide gives columns and 800 gives rows.
    /// </summary>
    private const double WideFrom = 820;
    private const string DebugRefused =
        "This debug build never starts Windows’ uninstaller; it hands over only to its pretend service (CALNETO_SETUP_DEMO).";

    private readonly ProtectionWatcher _watcher;
    private readonly Action _back;
    private readonly UnlockInbox? _unlocks;
    private readonly Action? _gone;
    private readonly Action? _quit;
    /// <summary>
    /// _root holds the scrolling page and, above it, at most one sheet; _content is emptied and
    /// refilled on every Draw.
    /// </summary>
    private readonly Grid _root = new();
    private readonly StackPanel _content = new() { Spacing = 24 };

    private string _product = "";
    /// <summary>
    /// Starts in Checking, so the first Draw, which runs before LoadAsync finishes, shows the
    /// checking state.
    /// </summary>
    private RemovalView _view = new(RemovalStage.Checking);
    /// <summary>
    /// Keeps its default until LoadAsync reads it; a route of None blocks pressing and is passed to
    /// RemovalModel as "no route".
    /// </summary>
    private RemovalRoute _route;
    private bool _wide = true;
    private FrameworkElement? _sheet;
    /// <summary>
    /// _pressing blocks a second press while a hand-over runs and greys the Remove button; _started
    /// is set by the hand-over callback and passed to RemovalParts.Marks.
    /// </summary>
    private bool _pressing, _started;
    /// <summary>
    /// _look is created on the first call to Look and then reused; _looking keeps Sight reads from
    /// overlapping when a tick fires before the previous read returned.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _look;
    private bool _looking;
    private Button? _backButton;
    /// <summary>
    /// Kept across draws so each timer tick can swap its child without rebuilding the page.
    /// </summary>
    private readonly Border _partsHost = new();

    public RemovePage(ProtectionWatcher watcher, Action back, UnlockInbox? unlocks = null, Action? gone = null, Action? quit = null)
    {
        _watcher = watcher;
        _back = back;
        _unlocks = unlocks;
        _gone = gone;
        _quit = quit;

        var inner = new StackPanel { MaxWidth = 1120 };
        var headerRow = Header();
        headerRow.Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 16);
        inner.Children.Add(headerRow);
        inner.Children.Add(_content);
        var padded = new Grid { Padding = Kit.FramePadding(0) };
        padded.Children.Add(inner);
        _root.Children.Add(new ScrollViewer
        {
            Content = padded,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        Content = _root;
        // Alt+Left goes back just like the header button, but during HandingOver and Removed it is
        // swallowed without effect, which matches the collapsed back button.
        var backKey = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        backKey.Invoked += (_, e) =>
        {
            e.Handled = true;
            if (_view.Stage != RemovalStage.HandingOver && _view.Stage != RemovalStage.Removed) _back();
        };
        KeyboardAccelerators.Add(backKey);

        // Redraws only when the width crosses WideFrom; resizes that stay within one layout leave
        // the tree alone.
        SizeChanged += (_, e) =>
        {
            var wide = e.NewSize.Width >= WideFrom;
            if (wide == _wide) return;
            _wide = wide;
            Draw();
        };
        Loaded += (_, _) =>
        {
            // Subscribing here and unsubscribing in Unloaded keeps the inbox from calling into a
            // page that is no longer shown.
            if (_unlocks is not null)
            {
                // A code arriving is what can lift a hold, so the page looks again the instant one does.
                _unlocks.Changed += Redraw;
                _ = _unlocks.PullAsync();
            }
            // Draws the Checking stage at once; LoadAsync replaces it when the product and the gate
            // have been read.
            Draw();
            _ = LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            if (_unlocks is not null) _unlocks.Changed -= Redraw;
            // Stops ticks from polling Sight for a page that is gone; a later Look call would
            // start the timer again.
            _look?.Stop();
        };
    }

    /// <summary>
    /// Queues a fresh load of the gate on the page's dispatcher, so the reload and its redraw
    /// always run on the UI thread whichever thread raises Changed.
    /// </summary>
    private void Redraw() => DispatcherQueue.TryEnqueue(() => _ = LoadAsync());

    /// <summary>Reads the product and the gate again and redraws, unless a removal is under way or done.</summary>
    private async Task LoadAsync(RemovalNote note = RemovalNote.None)
    {
        // The stage is checked before the awaits and again after them, because a press can move
        // the page to HandingOver in the meantime; without the second check a late load would
        // overwrite the progress view.
        if (_view.Stage is RemovalStage.HandingOver or RemovalStage.Removed) return;
        // The product is read on the thread pool, and the route is then derived from it
        // synchronously.
        _product = await Task.Run(RemovalLink.Product);
        _route = RemovalLink.Route(_product);

        var gate = await RemovalLink.ReadGateAsync();
        if (_view.Stage is RemovalStage.HandingOver or RemovalStage.Removed) return;
        // RemovalModel.Read turns the gate, whether any route exists and the note into the view
        // that Draw shows.
        _view = RemovalModel.Read(gate, _route != RemovalRoute.None, note);
        Draw();
    }

    private async Task PressAsync()
    {
        // Returns at once while a press is running, when there is no route, or when Refusal gives
        // a reason, so a double click starts only one hand-over.
        if (_pressing || _route == RemovalRoute.None || Refusal() is not null) return;
        _pressing = true;

        // Asked again at the moment of pressing rather than trusting the drawn page.
        var gate = await RemovalLink.ReadGateAsync();
        // If the gate has closed since the page was drawn, the fresh gate is shown instead and
        // nothing is started.
        if (gate.Kind != RemovalGateKind.Open)
        {
            _pressing = false;
            _view = RemovalModel.Read(gate, true);
            Draw();
            return;
        }

        // _started is reset so the marks begin unstarted; the callback given to HandOverAsync sets
        // it on the UI thread and starts the polling timer through Look.
        _started = false;
        _view = new RemovalView(RemovalStage.HandingOver);
        Draw();
        var (remaining, exit) = await RemovalLink.HandOverAsync(_route, _product,
            () => DispatcherQueue.TryEnqueue(() => { _started = true; Look(); }));
        // Polling stops as soon as the hand-over returns, whatever the outcome.
        _look?.Stop();
        var end = RemovalModel.End(remaining, exit);
        _pressing = false;

        // On a finished removal the view becomes Removed, _gone is told, and only then is the page
        // redrawn.
        if (end == HandOverEnd.Removed)
        {
            _view = RemovalModel.Finished(remaining);
            _gone?.Invoke();
            Draw();
            return;
        }

        _started = false;
        // For this one remaining value the product and the route are read again before the next
        // view is built.
        if (remaining == 4) { _product = await Task.Run(RemovalLink.Product); _route = RemovalLink.Route(_product); }
        // Only a ReadAgain end reads the gate again; the other ends pass an open gate to
        // RemovalModel.After.
        var again = end == HandOverEnd.ReadAgain ? await RemovalLink.ReadGateAsync() : RemovalGate.Open;
        _view = RemovalModel.After(end, again, _route != RemovalRoute.None);
        Draw();
    }

    /// <summary>
    /// Serves both as the start call and as the tick handler: each tick refreshes the marks, and
    /// the timer stops itself once the stage leaves HandingOver.
    /// </summary>
    private void Look()
    {
        if (_look is null)
        {
            _look = DispatcherQueue.CreateTimer();
            _look.Interval = TimeSpan.FromMilliseconds(500);
            _look.Tick += (_, _) => Look();
        }

        if (_view.Stage != RemovalStage.HandingOver)
        {
            _look.Stop();
            return;
        }
        if (!_look.IsRunning) _look.Start();
        // The refresh is not awaited; a tick whose previous read is still running is skipped
        // inside RefreshPartsAsync.
        _ = RefreshPartsAsync();
    }

    private async Task RefreshPartsAsync()
    {
        if (_looking) return;
        _looking = true;
        try
        {
            var sight = await Task.Run(RemovalLink.Sight);
            // Throws away a Sight result that arrives after the stage has left HandingOver.
            if (_view.Stage != RemovalStage.HandingOver) return;
            _partsHost.Child = Parts(RemovalParts.Marks(sight, _started, false));
        }
        finally { _looking = false; }
    }

    private static string? Refusal() => null;

    // ---- Drawing ----

    private Grid Header()
    {
        // PushedHeader hands back its back button so that Draw can hide it during removal.
        return Kit.PushedHeader(Kit.Header(RemovalWords.Remove), _back, out _backButton);
    }

    private void Draw()
    {
        // One clock reading serves every time-dependent text in this draw, so the title and the
        // button agree.
        var now = DateTimeOffset.Now;
        if (_backButton is not null)
            _backButton.Visibility = _view.Stage is RemovalStage.HandingOver or RemovalStage.Removed ? Visibility.Collapsed : Visibility.Visible;
        _content.Children.Clear();

        var panel = new StackPanel { Spacing = 14 };
        FrameworkElement stage;
        switch (_view.Stage)
        {
            case RemovalStage.Checking:
                stage = Stage(EmberMood.Wonder, null, ProtectWords.Checking, quiet: true);
                panel.Children.Add(Parts(null));
                break;

            // A Held view that carries no gate does not match this case and falls through to the
            // default ready layout.
            case RemovalStage.Held when _view.Gate is { } gate:
                {
                    var (title, line, offerWait) = RemovalWords.Held(gate, now);
                    var extras = new List<FrameworkElement>();
                    if (offerWait)
                        extras.Add(Narrow(SleepKit.Callout(new SleepCallout(SleepWords.OpensOnceTimeChecked, CalloutHue.Sun, SleepGlyph.Clock))));
                    // Only a doubted clock gets the fix button, which opens the FixScreen sheet.
                    if (gate.Kind == RemovalGateKind.CheckingTime)
                    {
                        var fix = SleepKit.Secondary(RemovalWords.FixIt, ShowFix);
                        fix.HorizontalAlignment = HorizontalAlignment.Center;
                        extras.Add(fix);
                    }

                    stage = Stage(gate.Kind == RemovalGateKind.CheckingTime ? EmberMood.Thinking : EmberMood.Wonder, title, line, extras: [.. extras]);
                    panel.Children.Add(Parts(null));
                    // The emergency card appears only while the gate's kind is WaitsUntil.
                    if (gate.Kind == RemovalGateKind.WaitsUntil) panel.Children.Add(EmergencyCard());

                    // The held button is disabled and has no action; its text from HeldButton is
                    // all it offers.
                    panel.Children.Add(PageButton(RemovalWords.HeldButton(gate, now), false));
                    break;
                }

            case RemovalStage.NotInstalled:
                stage = Stage(EmberMood.Thinking, RemovalWords.NotInstalledTitle, RemovalWords.NotInstalledBody);
                panel.Children.Add(Parts(null));
                // The NotInstalled stage shows Remove disabled.
                panel.Children.Add(PageButton(RemovalWords.Remove, false));
                break;

            case RemovalStage.HandingOver:
                stage = Stage(EmberMood.Thinking, RemovalWords.RemovingTitle,
                    _route == RemovalRoute.Own ? RemovalWords.OwnBody : RemovalWords.HandingBody);
                // _partsHost is detached from the previous draw's panel before it is added here,
                // since a XAML element can have only one parent.
                if (_partsHost.Parent is Panel host) host.Children.Remove(_partsHost);
                // Starts with all four sight flags true until the first Sight read replaces the
                // marks.
                _partsHost.Child = Parts(RemovalParts.Marks(new RemovalSight(true, true, true, true), _started, false));
                panel.Children.Add(_partsHost);
                break;

            case RemovalStage.Removed:
                stage = Stage(EmberMood.Proud, RemovalWords.RemovedTitle, RemovalWords.RemovedBody);
                panel.Children.Add(Parts(RemovalParts.Marks(new RemovalSight(), true, true)));
                // The restart callout is added only when the note is Restart.
                if (_view.Note == RemovalNote.Restart)
                    panel.Children.Add(SleepKit.Callout(new SleepCallout(RemovalWords.RestartNote,
                        CalloutHue.Sun, SleepGlyph.Clock)));
                panel.Children.Add(PageButton(RemovalWords.Close, true, Exit));
                break;

            // Ready, and any stage not matched above: the Remove button works only while no press
            // runs and no refusal exists, and after a Cancelled note its text becomes Try
            // again. A Failed note gets an amber warning callout, and any other note gets a
            // neutral one.
            default:
                stage = Stage(EmberMood.Thinking, RemovalWords.ReadyTitle, RemovalWords.ReadyBody);
                panel.Children.Add(Parts(null));
                if (RemovalWords.Note(_view.Note) is { } why)
                    panel.Children.Add(SleepKit.Callout(new SleepCallout(why,
                        _view.Note == RemovalNote.Failed ? CalloutHue.Sun : CalloutHue.Brand,
                        _view.Note == RemovalNote.Failed ? SleepGlyph.Alert : SleepGlyph.Alert)));
                if (Refusal() is { } refusal)
                    panel.Children.Add(SleepKit.Callout(new SleepCallout(refusal, CalloutHue.Brand, SleepGlyph.Alert)));
                panel.Children.Add(PageButton(_view.Note == RemovalNote.Cancelled ? RemovalWords.TryAgain : RemovalWords.Remove,
                    !_pressing && Refusal() is null, () => _ = PressAsync()));
                break;
        }

        var grid = new Grid { ColumnSpacing = 18, RowSpacing = 24 };
        // In the wide layout the stage card takes the left column with a 480 minimum height and
        // the panel takes the right; in the narrow layout the stage card sits in the top row.
        if (_wide)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            stage.MinHeight = 480;
            Grid.SetColumn(panel, 1);
        }
        else
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(panel, 1);
        }
        grid.Children.Add(stage);
        grid.Children.Add(panel);
        _content.Children.Add(grid);
    }

    private static Border Stage(EmberMood mood, string? title, string line, bool quiet = false, params FrameworkElement[] extras)
    {
        var stack = new StackPanel
        {
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Microsoft.UI.Xaml.Thickness(24),
        };
        // Builds the stage card: the ember in the given mood, an optional title marked as a
        // level-2 heading for screen readers, the line in a dimmer brush when quiet, and each
        // extra given an 8-pixel top margin.
        stack.Children.Add(new EmberView(150, mood) { HorizontalAlignment = HorizontalAlignment.Center });
        if (title is not null)
        {
            var heading = Centered(title, "SXHeadline", "SXTextBrush", 420);
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
            stack.Children.Add(heading);
        }
        if (line is not null)
            stack.Children.Add(Centered(line, "SXBody", quiet ? "SXText3Brush" : "SXText2Brush", 400));
        foreach (var extra in extras)
        {
            extra.Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0);
            stack.Children.Add(extra);
        }

        return new Border { Background = SleepKit.B("SXSunkBrush"), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(24), Child = stack };
    }

    private static TextBlock Centered(string text, string style, string brush, double maxWidth)
    {
        var block = Kit.Text(text, style, brush);
        block.TextAlignment = TextAlignment.Center;
        block.HorizontalAlignment = HorizontalAlignment.Center;
        block.TextWrapping = TextWrapping.Wrap;
        block.MaxWidth = maxWidth;
        return block;
    }

    private static FrameworkElement Narrow(FrameworkElement element)
    {
        // Changes the passed element in place, capping it at 420 wide and centring it, and returns
        // it for inline use.
        element.MaxWidth = 420;
        element.HorizontalAlignment = HorizontalAlignment.Center;
        return element;
    }

    /// <summary>The parts being removed, with a mark beside each; null shows them plainly under a heading.</summary>
    private static FrameworkElement Parts(IReadOnlyList<PartMark>? marks)
    {
        var stack = new StackPanel { Spacing = 12 };
        if (marks is null)
        {
            var heading = Kit.Fredoka(RemovalWords.WhatItDoes, 20, "SXTextBrush");
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level3);
            stack.Children.Add(heading);
        }
        // Always draws one row for each entry in RemovalWords.Parts, even when marks is shorter;
        // rows beyond the end of marks get no mark, an outlined circle and no status text. For
        // example, with three parts and two marks the third row is plain.
        for (var i = 0; i < RemovalWords.Parts.Count; i++)
        {
            var mark = marks is not null && i < marks.Count ? marks[i] : (PartMark?)null;
            var grid = new Grid { ColumnSpacing = 12, MinHeight = 26 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // WaitingForOk and Working show a spinning ring, Done shows a filled badge, and Waiting or
            // no mark shows an outlined circle.
            FrameworkElement lead = mark switch
            {
                PartMark.WaitingForOk or PartMark.Working => new ProgressRing { IsActive = true, Width = 18, Height = 18 },
                PartMark.Done => new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
                    Background = SleepKit.B("SXLeafBrush"),
                    Child = SleepKit.Glyph("", 10, SleepKit.B("SXOnBrandBrush"), bold: true),
                },
                _ => new Ellipse { Width = 20, Height = 20, Stroke = SleepKit.B("SXLineBrush"), StrokeThickness = 2 },
            };
            lead.VerticalAlignment = VerticalAlignment.Center;
            lead.HorizontalAlignment = HorizontalAlignment.Center;
            grid.Children.Add(lead);

            // Only Waiting dims the part name; a row with no mark keeps the normal text brush.
            var names = Kit.Text(RemovalWords.Parts[i], "SXSubtitle",
                mark == PartMark.Waiting ? "SXText3Brush" : "SXTextBrush");
            names.VerticalAlignment = VerticalAlignment.Center;
            names.TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(names, 1);
            grid.Children.Add(names);

            var said = mark switch
            {
                PartMark.Working => RemovalWords.Working,
                PartMark.WaitingForOk => RemovalWords.WaitingForOk,
                PartMark.Done => RemovalWords.PartRemoved,
                _ => null,
            };
            if (said is not null)
            {
                var verb = Kit.Text(said, "SXCaption", mark == PartMark.Done ? "SXLeafInkBrush" : "SXText3Brush");
                verb.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(verb, 2);
                grid.Children.Add(verb);
            }

            // Screen readers hear the part name, followed by its status when it has one.
            AutomationProperties.SetName(grid, said is null ? RemovalWords.Parts[i] : $"{RemovalWords.Parts[i]}, {said}");
            stack.Children.Add(grid);
        }
        return SleepKit.Section(stack, new Microsoft.UI.Xaml.Thickness(20, 16, 20, 16));
    }

    private static Button PageButton(string text, bool enabled, Action? action = null)
    {
        // A null action becomes a no-op so that Primary always gets a handler; disabled buttons
        // rely on IsEnabled alone.
        var button = SleepKit.Primary(text, action ?? (static () => { }));
        button.IsEnabled = enabled;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0);
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>
    /// True only when an inbox exists and reports ServerSigns; a null inbox counts as false.
    /// </summary>
    private bool Codes => _unlocks?.ServerSigns == true;

    private FrameworkElement EmergencyCard()
    {
        // The card's wording and button follow Codes: the code sheet when codes can be used,
        // otherwise a message to support.
        var left = Kit.Stack(4, [
            Kit.Text(LockWords.InAnEmergency, "SXSubtitle", "SXTextBrush"),
            Kit.Text(Codes ? EmergencyWords.CardLine : LockWords.EmergencyCardLine, "SXBody", "SXText2Brush"),
        ]);
        var action = Codes
            ? SleepKit.Secondary(EmergencyWords.UseCode, ShowCode)
            : SleepKit.Secondary(LockWords.WriteToSupport, WriteToSupport);
        action.VerticalAlignment = VerticalAlignment.Top;
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(left);
        Grid.SetColumn(action, 1);
        grid.Children.Add(action);
        return SleepKit.Section(grid, new Microsoft.UI.Xaml.Thickness(20, 16, 20, 16));
    }

    /// <summary>
    /// Opens the mail client through the system launcher without awaiting the result.
    /// </summary>
    private static void WriteToSupport() => _ = Launcher.LaunchUriAsync(new Uri("mailto:support@helpdesk.example"));

    private void ShowCode()
    {
        // Without an inbox there is nothing to send codes to, so no sheet opens.
        if (_unlocks is null) return;
        // When the sheet reports it is done, it closes and the gate is reloaded so that an
        // accepted code can open it.
        Show(SleepSheet.EmergencyCode(_unlocks.SendCodeAsync, () =>
        {
            CloseSheet();
            _ = LoadAsync();
        }));
    }

    private void ShowFix()
    {
        var sheet = new Grid { Background = SleepKit.B("SXPageBrush"), Padding = new Microsoft.UI.Xaml.Thickness(32) };
        // The watcher is switched to Hurry(true) while this sheet is up and back to Hurry(false)
        // when FixScreen finishes, followed by a fresh load of the gate.
        sheet.Children.Add(new FixScreen(_watcher, () =>
        {
            _watcher.Hurry(false);
            CloseSheet();
            _ = LoadAsync();
        }));
        Show(sheet);
        _watcher.Hurry(true);
    }

    private void Show(FrameworkElement sheet)
    {
        // Only one sheet exists at a time; a new one replaces the old, and because it is added
        // after the scroll viewer it draws on top of the page.
        if (_sheet is not null) _root.Children.Remove(_sheet);
        _sheet = sheet;
        _root.Children.Add(sheet);
    }

    private void CloseSheet()
    {
        // Calling this with no sheet open does nothing.
        if (_sheet is null) return;
        _root.Children.Remove(_sheet);
        _sheet = null;
    }

    /// <summary>
    /// Uses the quit action given to the constructor, or ends the whole application when none was
    /// given.
    /// </summary>
    private void Exit() => (_quit ?? new Action(Application.Current.Exit)).Invoke();
}
