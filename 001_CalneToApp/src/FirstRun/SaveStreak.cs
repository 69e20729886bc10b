/*
 * Shows the first-run screen that offers sign-in or guest use while a clock counts up from the
 * start time. Events from SignInOptions drive a small phase machine through Set, which stamps the
 * frame time of each change. Tick runs every frame and reads the phase and the time spent in it to
 * pose, shift and squash the ember, and it also refreshes the clock. Sign-in success and guest use
 * both end in Leave, which hands off to the carry-on action after a delay. The _signedIn and
 * _leaving flags keep repeated events from doing that work twice.
 */
using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;

namespace CalneTo.App.FirstRun;

/// <summary>
/// Localized strings for the save and reminder screens, each looked up through Lang.T every
/// time the property is read.
/// </summary>
public static class KeepItWords
{
    public static string SaveTitle => Lang.T("Save your streak");
    public static string SaveLine => Lang.T("Sign in to keep it, even on a new PC.");
    public static string Guest => Lang.T("Continue as guest");
    public static string RemindTitle => Lang.T("Can I remind you?");
    public static string RemindLine => Lang.T("A morning pledge, and a nudge on hard nights.");
    public static string TurnOn => Lang.T("Turn on reminders");
    public static string NotNow => Lang.T("Not now");
    public static string SampleTitle => Lang.T("Ember · Day 1");
    public static string SampleTime => Lang.T("now");
    public static string SampleBody => Lang.T("I’m flickering. Click to check in.");
    public static string Discreet => Lang.T("Discreet: it never says what CalneTo is for.");
}

public sealed class SaveStreakScreen : UserControl, IFirstRunScreen
{
    /// <summary>
    /// ClockLayoutSize is the ember's width before sign-in; on success the box and the drawn frame
    /// grow to ClockSize.
    /// </summary>
    private const double ClockLayoutSize = 176, ClockSize = 184;

    private readonly Account _account;
    private readonly Action _carryOn;
    private readonly DateTimeOffset _start;

    private readonly EmberView _ember = new(ClockLayoutSize, EmberMood.Neutral, scale: 1);
    private readonly Grid _emberBox = new() { HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// _squash and _shift are combined into the ember's render transform, and Tick overwrites both
    /// every frame.
    /// </summary>
    private readonly ScaleTransform _squash = new();
    private readonly TranslateTransform _shift = new();
    private readonly Canvas _effects = new() { IsHitTestVisible = false };
    private readonly TextBlock _clock;
    private readonly ContentControl _words = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ContentControl _actions = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// _phase is the current sign-in phase and _since is the frame time it began, which Tick uses
    /// to measure time in the phase; _wasBusy records whether the phase just left was Busy.
    /// </summary>
    private SignInPhase _phase;
    private bool _wasBusy;
    private double _since = Frames.Now;
    private bool _signedIn;
    private bool _leaving;

    public SaveStreakScreen(Account account, DateTimeOffset start, Action carryOn)
    {
        _account = account;
        _start = start;
        _carryOn = carryOn;

        // Scaling pivots on the bottom centre, so a squash keeps the ember standing on its base.
        _ember.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 1);
        var transforms = new TransformGroup();
        transforms.Children.Add(_squash);
        transforms.Children.Add(_shift);
        _ember.RenderTransform = transforms;
        _emberBox.Children.Add(_effects);
        _emberBox.Children.Add(_ember);
        SizeEmber(ClockLayoutSize);

        _clock = Kit.Fredoka(SetupMotion.ClockText(0), 46, "SXTextBrush");
        _clock.HorizontalAlignment = HorizontalAlignment.Center;
        var felt = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        felt.Children.Add(_emberBox);
        _clock.Margin = new Thickness(0, 8, 0, 0);
        felt.Children.Add(_clock);
        felt.Children.Add(Pieces.Note(OnGuardWords.Started(start), "SXText3Brush"));

        var options = new SignInOptions(account);
        // Busy(true) always enters Busy, but Busy(false) returns to Idle only while still Busy,
        // so a Failed or Saved set before the busy flag clears is not overwritten.
        options.Busy += busy =>
        {
            if (busy) { Set(SignInPhase.Busy); return; }
            if (_phase == SignInPhase.Busy) Set(SignInPhase.Idle);
        };
        options.Failed += () => Set(SignInPhase.Failed);
        options.Succeeded += SignedIn;

        var actions = new StackPanel { Spacing = 10 };
        actions.Children.Add(options);
        actions.Children.Add(Pieces.Link(KeepItWords.Guest, Guest));
        _actions.Content = actions;
        _words.Content = Pieces.Words(KeepItWords.SaveTitle, KeepItWords.SaveLine);

        Content = new CentredMoment(felt, _words, _actions, 20, 24);
        Frames.Follow(this, Tick);
    }

    /// <summary>
    /// This screen has no default action.
    /// </summary>
    public Action Default => null;

    private void SizeEmber(double width)
    {
        _emberBox.Width = width;
        // The box is slightly taller than wide: a width of 176 gives about 182.8, and 184 gives
        // about 191.1.
        _emberBox.Height = width * 1.0384615384615385;
    }

    private void Set(SignInPhase phase)
    {
        // This must read the old phase before it is replaced, so that Body can tell a phase was
        // entered straight from Busy.
        _wasBusy = _phase == SignInPhase.Busy;
        _phase = phase;
        _since = Frames.Now;
        // The burst is drawn into the effects canvas, which sits behind the ember, and only when
        // motion is allowed.
        if (phase == SignInPhase.Saved && !Frames.ReduceMotion) WelcomeBackScreen.Burst(_effects, ClockSize);
    }

    private void SignedIn()
    {
        // Succeeded can fire again, but only the first call does anything.
        if (_signedIn) return;
        _signedIn = true;
        Set(SignInPhase.Saved);
        // Takes the first space-separated word of the user's name, so " Alex Doe " gives "Alex";
        // the result is null when there is no user, no name, or only spaces.
        var first = _account.User?.Name?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        _words.Content = Pieces.Words(KeepItWords.SaveTitle, KeepItWords.SaveLine, false, first);
        _actions.Content = Pieces.Done(FirstRunWords.SignedIn);
        // The layout box jumps to ClockSize at once, while the drawn frame grows from 176 to 184
        // over 250 ms.
        SizeEmber(ClockSize);

        Tween.Run(250, Curve.Std, p => _ember.FrameWidth = Time.Lerp(ClockLayoutSize, ClockSize, p));
        Announce.Polite(this, FirstRunWords.SignedIn);
        // Leaves after 1450 ms, compared with 800 ms for guest use.
        Leave(1450);
    }

    private void Guest()
    {
        // Guest use is ignored once the user has signed in or while sign-in is in progress.
        if (_signedIn || _phase == SignInPhase.Busy) return;
        Set(SignInPhase.Guest);
        Leave(800);
    }

    private void Leave(double after)
    {
        // Only the first call to Leave schedules the hand-off, whichever path calls it.
        if (_leaving) return;
        _leaving = true;
        // Under reduced motion the delay is zero; the IsLoaded check is passed to Tween.After
        // along with the callback.
        Tween.After(Frames.ReduceMotion ? 0 : after, () => IsLoaded, _carryOn);
    }

    private void Tick(double now)
    {
        // Reduced motion uses a very large elapsed time, so every phase reads as long settled.
        var t = Frames.ReduceMotion ? 1e6 : now - _since;
        // Idle always shows the idle face, whatever the elapsed time.
        _ember.Mood = _phase == SignInPhase.Idle ? EmberMood.Neutral : SignInMotion.Face(_phase, t);
        // Body returns x and y shift, then x and y scale; reduced motion holds the identity pose.
        var body = Frames.ReduceMotion ? (0.0, 0.0, 1.0, 1.0) : SignInMotion.Body(_phase, t, _wasBusy);
        _shift.X = body.Item1;
        _shift.Y = body.Item2;
        _squash.ScaleX = body.Item3;
        _squash.ScaleY = body.Item4;
        // The clock counts wall time from _start rather than frame time; for example, a start 90 s
        // ago passes 90000 ms.
        _clock.Text = SetupMotion.ClockText((DateTimeOffset.Now - _start).TotalMilliseconds);
    }
}
