/*
 * A WinUI grid that runs the first-run setup from one FirstRunProgress tracker. Every action goes
 * through Move, which changes the tracker, saves it when saving is on, and calls Draw. Draw
 * rebuilds the bar and wordmark, picks the screen for the current step and beat, and hands it to
 * Push, which slides or fades it in. The protection test runs in the background under a
 * CancellationTokenSource that is cancelled whenever the step changes, and its answer waits in
 * _outcome for the result screen. A fix screen can cover rows 1 and 2, and while it is up Back and
 * Enter act on it first.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Setup;
using Windows.Foundation;
using Windows.System;
using Window = Microsoft.UI.Xaml.Window;

namespace CalneTo.App.FirstRun;

// The setup, one panel in the app window. `progress` is where it stands, old
// when the person has quit midway. `save` is whether anything is kept: when it
// is off, nothing is saved or noted.
public sealed class FirstRunView : Grid
{
    private readonly Account _account;
    /// <summary>
    /// Both are optional and set at creation. Without StreakSync, a returning person's streak is
    /// looked up through the account alone.
    /// </summary>
    internal Services.ReminderCenter? Reminders { get; init; }
    internal Services.StreakLink? StreakSync { get; init; }
    private readonly ProtectionWatcher _watcher;
    // The browser's test page stays up at least this long before the answer shows.
    private static readonly TimeSpan TestShown = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Set the first time the on-guard screen is built, so its fire flag is true on that build
    /// only.
    /// </summary>
    private bool _sparkLit;
    private readonly bool _save;
    private readonly Action<FirstRunProgress> _finished;
    private readonly Action<FrameworkElement?> _passthrough;
    private readonly FirstRunProgress _progress;
    private readonly ReadingBox _reading = new();
    /// <summary>
    /// Taken when the view is created. When saving is off it serves as the streak start, so nothing
    /// has to be written.
    /// </summary>
    private readonly DateTimeOffset _shownAt = DateTimeOffset.Now;

    // Three rows: the bar, the wordmark, and the screen, which is the only one
    // that moves. `passthrough` is handed the back button, or null once setup
    // is done.
    private readonly Grid _bar = new() { Height = 48 };
    private readonly Grid _top = new();
    private readonly Grid _screens = new();
    /// <summary>
    /// An empty key means no screen yet or a forced redraw. Draw compares against it to choose
    /// between a new screen and an in-place beat change.
    /// </summary>
    private string _screenKey = "";
    private FrameworkElement? _screen;
    private Button? _back;
    /// <summary>
    /// Non-null while the fix overlay is up. Back and Enter check it before the screen underneath.
    /// </summary>
    private FixScreen? _fix;
    /// <summary>
    /// The running test's canceller. _checking makes repeated OpenTest calls do nothing, and
    /// _outcome keeps the last answer for the result screen.
    /// </summary>
    private CancellationTokenSource? _test;
    private bool _checking;
    private ProtectionTestOutcome? _outcome;

    public FirstRunView(Account account, ProtectionWatcher watcher, FirstRunProgress progress,
        bool save, Action<FirstRunProgress> finished, Action<FrameworkElement?> passthrough)
    {
        _account = account;
        _watcher = watcher;
        _progress = progress;
        _save = save;
        _finished = finished;
        _passthrough = passthrough;

        // ElementTheme doesn't reach a view hung straight on the window the
        // way it reaches a Window; this keeps the page to the light or dark
        // set applied.
        Background = Theme.Get("SXPageBrush");

        // Bar, wordmark, then screens filling the rest. The bar's fixed 48 is subtracted when
        // measuring before layout.
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        Children.Add(_bar);
        Grid.SetRow(_top, 1);
        Children.Add(_top);
        Grid.SetRow(_screens, 2);
        Children.Add(_screens);

        AddKeys();
        // On the first load _screenKey is empty, so there is no slide. If Loaded fires again, the
        // key matches and the screen is left in place.
        Loaded += (_, _) => Draw(push: true);
    }

    public void Redraw()
    {
        // The page is always the light or dark set; a new theme recolours it.
        Background = Theme.Get("SXPageBrush");
        // Every value on the current screen was read out of the resources
        // that just changed: turn the key over and the screen is drawn again.
        _screenKey = "";
        // With push false the rebuilt screen replaces the old one at once, with no slide or fade.
        Draw(push: false);
    }

    // Ctrl+[ goes back, Enter takes the current screen's default action.
    private void AddKeys()
    {
        var back = new KeyboardAccelerator
        {
            Key = (VirtualKey)219, // [
            Modifiers = VirtualKeyModifiers.Control,
        };
        // Marked handled so the key goes no further. Back itself does nothing where the tracker
        // cannot go back.
        back.Invoked += (_, e) => { e.Handled = true; Back(); };
        KeyboardAccelerators.Add(back);

        var go = new KeyboardAccelerator { Key = VirtualKey.Enter };
        go.Invoked += (_, e) =>
        {
            // An open fix wins over the screen under it. A screen that has no IFirstRunScreen or
            // no Default leaves Enter unhandled for the focused control.
            if ((_fix as IFirstRunScreen ?? _screen as IFirstRunScreen)?.Default is not { } act) return;
            e.Handled = true;
            act();
        };
        KeyboardAccelerators.Add(go);
        // Hides the automatic accelerator tips. The back button writes its own tooltip with the
        // shortcut.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    // Every move is applied to the tracker, saved when saving is on, and drawn.
    private void Move(Action<FirstRunProgress> move)
    {
        // The tracker changes first because Draw reads it. Saving comes before Draw, so a Draw
        // that ends the setup leaves the final state already saved.
        move(_progress);
        if (_save) FirstRunStore.Save(_progress);
        Draw();
    }

    // Back walks the tracker, except on a fix, where Back closes the fix and
    // the screen it was opened over is there the way it was left.
    private void Back()
    {
        if (_fix is not null) { CloseFix(); return; }
        if (!_progress.CanGoBack) return;
        // Passed to the tracker's Back, which decides where back leads for a non-guest member.
        var member = _account.SignedIn && _account.User is { IsGuest: false };
        Move(p => p.Back(member));
    }

    private void ShowFix()
    {
        if (_fix is not null) return;
        // A check still running is cancelled before the fix covers it. When the fix closes, the
        // test screen is drawn fresh with _checking false.
        StopTest();
        _fix = new FixScreen(_watcher, CloseFix);
        // Row 1 is the wordmark and the fix holds the rest to itself, so it
        // joins this grid like the screens do and the bar stays above it.
        Grid.SetRow(_fix, 1);
        Grid.SetRowSpan(_fix, 2);
        // Added after _screens, so it sits above the current screen in the shared rows.
        Children.Add(_fix);
    }

    private void CloseFix()
    {
        if (_fix is null) return;
        Children.Remove(_fix);
        _fix = null;
        // The screen the fix was opened over is drawn again, without a slide.
        _screenKey = "";
        Draw(push: false);
    }

    private void Draw(bool push = true)
    {
        // Leaving the test step cancels a check still running.
        if (_progress.Step != FirstRunStep.Test) StopTest();
        // Steps past the built range leave the setup. The back button is withdrawn from the host
        // and the tracker is handed to _finished.
        if (!Built(_progress.Step)) { _passthrough(null); _finished(_progress); return; }
        DrawBar();
        DrawTop();

        // The story and the help keep one screen through all their beats;
        // every other step gets a new screen for each beat.
        string key = _progress.Step is FirstRunStep.Story or FirstRunStep.Help
            ? FirstRunSteps.Key(_progress.Step) : $"{FirstRunSteps.Key(_progress.Step)}.{_progress.Beat}";
        if (key == _screenKey)
        {
            // The same screen again is not turned over at all: it moves on
            // to the new beat in place.
            if (_screen is StoryScreen story) story.GoTo(_progress);
            if (_screen is HelpScreen help) help.GoTo(_progress);
            return;
        }
        string was = _screenKey;
        _screenKey = key;

        // Measured where the screen will stand; before layout, the whole view
        // with the bar set aside.
        var size = new Size(_screens.ActualWidth > 0 ? _screens.ActualWidth : ActualWidth,
                            _screens.ActualHeight > 0 ? _screens.ActualHeight : ActualHeight - 48);
        var next = _progress.Step switch
        {
            FirstRunStep.Welcome => (FrameworkElement)new WelcomeScreen(_progress.Backward,
                () => Move(p => p.Start()), () => Move(p => p.HaveAccount())),
            FirstRunStep.Returning => new WelcomeBackScreen(
                _account, _progress.Backward,
                () => Move(p => p.Start()), () => Move(p => p.WelcomedBack())),
            FirstRunStep.Story => new StoryScreen(_progress, _reading, size,
                () => Move(p => p.NextBeat())),
            FirstRunStep.Help => new HelpScreen(_progress, _reading, size,
                () => Move(p => p.NextBeat())),
            FirstRunStep.SwitchOn => new FixScreen(_watcher,
                () => Move(p => p.SkipSwitchOn()), () => Move(p => p.SwitchedOn())),
            FirstRunStep.Ready => new ReadyScreen(_watcher,
                () =>
                {
                    // Saving on records the moment protection was applied. StreakStart later reads
                    // it back through Reached.
                    if (_save) OnGuardMemory.Note();
                    Move(p => p.Ready());
                }, ShowFix),
            FirstRunStep.OnGuard => OnGuard(),
            FirstRunStep.Test => new TestItScreen(_checking, OpenTest, SkipTest),
            FirstRunStep.Everywhere => new EverywhereScreen(
                () => Move(p => p.CarryOn(Member, NotificationsAsked))),
            FirstRunStep.Reminders => RemindersStep(),
            FirstRunStep.SaveStreak => new SaveStreakScreen(
                _account, StreakStart(),
                () => Move(p => p.CarryOn(true, NotificationsAsked))),
            _ => _outcome is { } outcome
                ? (FrameworkElement)new TestResultScreen(outcome, SkipTest, Retest, ShowFix)
                : new TestItScreen(false, OpenTest, SkipTest),
        };
        // Only a change from an existing screen slides. The first draw and forced redraws come in
        // directly.
        Push(next, push && was.Length > 0);
    }

    // Opens the test page in the browser and checks whether protection blocks it.
    private void OpenTest()
    {
        // Only on the test step, and never twice at once.
        if (_progress.Step != FirstRunStep.Test || _checking) return;
        _checking = true;
        (_screen as TestItScreen)?.SetChecking(true);
        Announce.Polite(this, FirstRunWords.Opening);
        // Any older run is cancelled before its source is replaced, so it returns at its
        // cancellation check.
        _test?.Cancel();
        _test = new CancellationTokenSource();
        // Not awaited. RunTestAsync handles its own answer and cancellation.
        RunTestAsync(_test.Token);
    }

    private async Task RunTestAsync(CancellationToken cancel)
    {
        var opened = false;
        ProtectionTestOutcome outcome;
        try
        {
            // When the browser did not open, there is neither the wait nor the bringing forward at
            // the end.
            opened = TestProbe.OpenInBrowser();
            var shownAt = DateTimeOffset.Now;
            outcome = await ProtectionCheck.RunAsync(TestProbe.LoadAsync, cancel);
            // The check can settle almost at once; the browser page stays up
            // for three seconds no matter which way it answered.
            var remaining = TestShown - (DateTimeOffset.Now - shownAt);
            // A cancel during the wait throws OperationCanceledException, which is caught below.
            if (opened && remaining > TimeSpan.Zero) await Task.Delay(remaining, cancel);
        }
        catch (OperationCanceledException) { return; }
        // Back or Skip while checking leaves the step; the answer no longer
        // has anywhere to stand.
        if (cancel.IsCancellationRequested || _progress.Step != FirstRunStep.Test) return;

        _checking = false;
        // Set before Move so the redraw it triggers can find the answer.
        _outcome = outcome;
        Move(p => p.Tested());
        // The browser opened over the setup; the app comes forward again with
        // the answer on it.
        if (opened) Win32Shim.ComeForward(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
    }

    private void Retest()
    {
        // The tracker moves first, since OpenTest runs only when the step is now Test and
        // otherwise returns without checking.
        Move(p => p.Retest());
        OpenTest();
    }

    private void SkipTest()
    {
        // Stopped before moving, so a late answer is dropped by the step check in RunTestAsync.
        StopTest();
        var member = _account.SignedIn && _account.User is { IsGuest: false };
        Move(p => p.CarryOn(member, NotificationsAsked));
    }

    private void StopTest()
    {
        // Cancelling lets the running task return quietly. Clearing _checking lets a later
        // OpenTest start.
        _test?.Cancel();
        _test = null;
        _checking = false;
    }

    /// <summary>
    /// The cast turns any negative value into a huge number, so it fails. Steps ordered up to
    /// Reminders count as built.
    /// </summary>
    public static bool Built(FirstRunStep step) => (uint)step <= (uint)FirstRunStep.Reminders;

    // Signed in with an account of one's own, not as a guest.
    private bool Member => _account.SignedIn && _account.User is { IsGuest: false };

    // Without a reminder center there is nothing to ask, so it counts as asked.
    private bool NotificationsAsked => Reminders?.Asked ?? true;

    private FrameworkElement RemindersStep()
    {
        // Read when the screen is built, not when a button is pressed.
        var member = Member;
        return new RemindersScreen(
            () => { if (_save) Reminders?.Allow(); Move(p => p.CarryOn(member, true)); },
            () => { if (_save) Reminders?.NotNow(); Move(p => p.CarryOn(member, true)); });
    }

    private DateTimeOffset StreakStart()
    {
        if (_save)
        {
            // The first recorded reach is kept. Without one, Note records now and returns it.
            var reached = OnGuardMemory.Reached();
            return reached ?? OnGuardMemory.Note();
        }
        return _shownAt;
    }

    private OnGuardScreen OnGuard()
    {
        // True only on the first build, since the flag is set straight after.
        var fire = !_sparkLit;
        _sparkLit = true;
        var start = StreakStart();
        var started = new OnGuardStreak.Clock(start, OnGuardWords.Started(start));
        var member = Member;
        // Someone coming back signed in may have a streak already: it is
        // asked for rather than a new clock being started over it.
        async Task<OnGuardStreak> BackAsync()
        {
            // The sync service's answer decides when it exists. Resumed shows whole days once at
            // least one has passed, and otherwise a clock from its start.
            if (StreakSync is { } sync)
            {
                switch (await StreakBackAsk.AskAsync(sync, OnGuardMemory.Reached()))
                {
                    case StreakBack.Resumed resumed:
                        var days = new Streak(resumed.Start).Days(DateTimeOffset.Now);
                        return days >= 1
                            ? new OnGuardStreak.Day(FirstRunWords.Day(days), OnGuardWords.CarriesOn)
                            : new OnGuardStreak.Clock(resumed.Start, OnGuardWords.CarriesOn);
                    case StreakBack.Started fresh:
                        return new OnGuardStreak.Clock(fresh.Start, OnGuardWords.Started(fresh.Start));
                    default:
                        return new OnGuardStreak.Note(OnGuardWords.BringLater);
                }
            }
            // Without sync, the account is refreshed. An unknown streak asks to bring it later,
            // and a known but absent one uses the fresh clock.
            await _account.RefreshStreakAsync();
            if (!_account.StreakKnown) return new OnGuardStreak.Note(OnGuardWords.BringLater);
            if (_account.Streak is { } again)
            {
                var days = again.Days(DateTimeOffset.Now);
                return days < 1
                    ? new OnGuardStreak.Clock(again.Start, OnGuardWords.CarriesOn)
                    : new OnGuardStreak.Day(FirstRunWords.Day(days), OnGuardWords.CarriesOn);
            }
            return started;
        }
        // New, or not signed in: the fresh clock shows at once and no lookup runs. Otherwise a
        // placeholder shows while BackAsync, started here, finds the streak.
        if (!_progress.Returning || !_account.SignedIn)
            return new OnGuardScreen(started, true, fire, null,
                () => Move(p => p.CarryOn(member, NotificationsAsked)));
        return new OnGuardScreen(new OnGuardStreak.Note(OnGuardWords.BringingBack), false, fire,
            BackAsync(), () => Move(p => p.CarryOn(member, NotificationsAsked)));
    }

    // One screen across, out and in, in the step's direction.
    private void Push(FrameworkElement next, bool animate)
    {
        // The new screen goes on the tree before the old one leaves, so both overlap during the
        // change.
        var old = _screen;
        _screen = next;

        var slide = new TranslateTransform();
        next.RenderTransform = slide;
        _screens.Children.Add(next);

        // No earlier screen, no animation, or reduced motion means no slide.
        if (old is null || !animate || Frames.ReduceMotion)
        {
            // A screen still on the tree is taken off, not left under the one
            // now showing.
            if (old is not null)
            {
                // With animation but reduced motion, the two screens crossfade over 150 ms and the
                // old one is removed at the end.
                if (animate) Tween.Run(150, Curve.InOut, p => { old.Opacity = 1 - p; next.Opacity = p; }, () => _screens.Children.Remove(old));
                else _screens.Children.Remove(old);
            }
            Focus(next);
            return;
        }

        // The fading screen stops taking pointer input, so clicks reach only the new one.
        old.IsHitTestVisible = false;
        // Backward comes in from the left. With dx at -32, slide.X runs from -32 to 0, and halfway
        // it is -16.
        double dx = _progress.Backward ? -32 : 32;
        // The old screen fades in 125 ms, half the new screen's 250 ms entrance.
        Tween.Run(125, new Ease(0, 0, .58, 1), p => old.Opacity = 1 - p, () => _screens.Children.Remove(old));
        Tween.Run(250, Curve.Decel, p =>
        {
            slide.X = dx * (1 - p);
            next.Opacity = p;
        });
        Focus(next);
    }

    // Keyboard focus goes to the new screen's first control once it is loaded.
    private static void Focus(FrameworkElement screen) => screen.Loaded += (_, _) =>
    {
        // Only a focusable element that is a Control is focused. A screen without one leaves focus
        // where it was.
        if (FocusManager.FindFirstFocusableElement(screen) is Control c) c.Focus(FocusState.Programmatic);
    };

    private void DrawBar()
    {
        // The bar is rebuilt on every draw. _back is cleared so the host receives null when there
        // is no way back.
        _bar.Children.Clear();
        _back = null;
        // The progress line shows only on steps that belong to a part.
        if (FirstRunSteps.Part(_progress.Step) is { } part)
        {
            var line = Pieces.Progress(part, _progress.Fraction, FirstRunWords.Parts);
            line.HorizontalAlignment = HorizontalAlignment.Center;
            line.VerticalAlignment = VerticalAlignment.Center;
            line.Margin = new Thickness(0, 6, 0, 0);
            // Pointer input passes through the line to anything sharing the bar's cell.
            line.IsHitTestVisible = false;
            _bar.Children.Add(line);
        }

        if (_progress.CanGoBack)
        {
            _back = new Button
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"],
                Width = 36, Height = 32,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(12, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = Pieces.Glyph("\uE76B", 14, Theme.Get("SXText2Brush")),
            };
            AutomationProperties.SetName(_back, FirstRunWords.Back);
            ToolTipService.SetToolTip(_back, $"{FirstRunWords.Back} (Ctrl+[)");
            // The button's own hover wash.
            var hover = _back;
            // The hover wash is read from the current theme each time the pointer enters.
            _back.PointerEntered += (_, _) => hover.Background = Theme.Wash(hover, "SXTextBrush", 0.06);
            _back.PointerExited += (_, _) => hover.Background = Theme.Clear;
            _back.Click += (_, _) => Back();
            _bar.Children.Add(_back);
        }

        // Called on every draw, so the host always holds the current back button, or null.
        _passthrough(_back);
    }

    // The wordmark shows on the first screen only.
    private void DrawTop()
    {
        _top.Children.Clear();
        if (_progress.Step != FirstRunStep.Welcome) return;
        var wordmark = Pieces.Wordmark();
        wordmark.Margin = new Thickness(32, 24, 32, 8);
        _top.Children.Add(wordmark);
    }
}
