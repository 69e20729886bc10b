/*
 * Shows the welcome-back screen in one of three states and moves between them. The constructor
 * picks the starting state from the account, builds the ember's transforms and effects layer,
 * draws once, and then hooks a per-frame callback. Draw rebuilds the greeting and the actions for
 * the current state; a successful sign-in changes the state, redraws, grows the ember and plays
 * the burst, and later calls the welcomed-back action. Per-frame motion reads the shared sign-in
 * phase and its start time, which Set writes.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;

namespace CalneTo.App.FirstRun;

/// The way in for somebody who has been here before: a greeting, a summary of what is still
/// waiting — a streak, badges, a garden, a rank — the way out again, and below them the sign-in
/// options, because the account doesn't disappear just because the progress is still there.
public sealed class WelcomeBackScreen : UserControl, IFirstRunScreen
{
    /// <summary>
    /// SignIn is for guests and signed-out users, SignedIn is after a sign-in made on this screen,
    /// and AlreadyIn is for an account that was already signed in when the screen opened.
    /// </summary>
    private enum State { SignIn, SignedIn, AlreadyIn }

    /// <summary>
    /// Ratio of the ember box's height to its width, applied to every box size here and in Burst.
    /// </summary>
    private const double EmberBoxAspect = 1.0384615384615385;

    private readonly Account _account;
    private readonly Action _startFresh, _welcomedBack;

    // The ember lives in its own box and scales from its feet, so they stay on its floor.
    private readonly EmberView _ember;
    private readonly Grid _emberBox = new() { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ScaleTransform _squash = new();
    private readonly TranslateTransform _shift = new();
    private readonly Canvas _effects = new() { IsHitTestVisible = false };
    private readonly ContentControl _words = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ContentControl _actions = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private CentredMoment? _moment;
    private SignInOptions? _signIn;

    /// <summary>
    /// Fixed in the constructor and changed only by SignedIn, which moves SignIn to SignedIn once.
    /// </summary>
    private State _state;
    private SignInPhase _phase = SignInPhase.Idle;
    private double _since;
    private bool _wasBusy;

    public WelcomeBackScreen(Account account, bool backward, Action startFresh, Action welcomedBack)
    {
        _account = account;
        _startFresh = startFresh;
        _welcomedBack = welcomedBack;
        // AlreadyIn needs a signed-in account with a non-null, non-guest user; a signed-in guest
        // or a null user still gets SignIn.
        _state = account.SignedIn && account.User is { IsGuest: false } ? State.AlreadyIn : State.SignIn;

        _ember = new EmberView(EmberWidth, EmberMood.Neutral, EmberStage.Flicker, EmberPose.Idle,
            EmberWear.None, true, 1, false)
        { RenderTransformOrigin = new Windows.Foundation.Point(0.5, 1) };
        // The squash comes before the shift in the group, so the shift offsets are applied after
        // scaling and are not scaled themselves.
        var body = new TransformGroup();
        body.Children.Add(_squash);
        body.Children.Add(_shift);
        _ember.RenderTransform = body;

        // The effects canvas is added first, so the rings and confetti draw behind the ember.
        _emberBox.Children.Add(_effects);
        _emberBox.Children.Add(_ember);

        Draw();
        Frames.Follow(this, Move);

        // The wave only plays on forward navigation with motion allowed, 650 ms after load, and
        // only if the screen is still loaded by then.
        if (!backward && !Frames.ReduceMotion)
            Loaded += (_, _) => Tween.After(650, () => IsLoaded, _ember.Wave);
    }

    /// <summary>
    /// Only an already signed-in user gets a default action; the other states return null.
    /// </summary>
    public Action? Default => _state == State.AlreadyIn ? _welcomedBack : null;

    // ----------------------------------------------------------------- the words per state

    private void Draw()
    {
        var words = new StackPanel { Spacing = 18 };
        // PersonName is null in SignIn, so the name only appears once the account is known.
        words.Children.Add(Pieces.Words(FirstRunWords.BackTitle, FirstRunWords.BackLine, false, PersonName));
        // The chips show what comes back with the account, so they are only shown before signing
        // in.
        if (_state == State.SignIn)
        {
            var missed = new CentredFlow { Spacing = 8 };
            missed.Children.Add(Pieces.Chip(FirstRunWords.YourStreak,
                Pieces.FlameShape, "Sun"));
            missed.Children.Add(Pieces.Chip(FirstRunWords.YourBadges,
                Pieces.RosetteShape, "Brand"));
            missed.Children.Add(Pieces.Chip(FirstRunWords.YourGarden,
                Pieces.LeafShape, "Leaf"));
            missed.Children.Add(Pieces.Chip(FirstRunWords.Warrior,
                Pieces.CrownShape, "Sun"));
            AutomationProperties.SetName(missed, FirstRunWords.ComesBack);
            words.Children.Add(missed);
        }
        _words.Content = words;

        switch (_state)
        {
            case State.SignIn:
            {
                var content = new StackPanel { Spacing = 10 };
                // The sign-in control is created once and reused on later redraws, so its handlers
                // stay attached to a single instance.
                _signIn ??= MakeSignIn();
                content.Children.Add(_signIn);

                var stay = new StackPanel();
                stay.Children.Add(Pieces.Link(FirstRunWords.StartFresh, _startFresh));
                stay.Children.Add(Pieces.Note(FirstRunWords.FreshNote, "SXText3Brush"));
                content.Children.Add(stay);

                _actions.Content = content;
                break;
            }
            case State.SignedIn:
                _actions.Content = Pieces.Done(FirstRunWords.SignedIn);
                break;
            case State.AlreadyIn:
                var done = new StackPanel { Spacing = 18 };
                done.Children.Add(Pieces.Done(FirstRunWords.SignedIn));
                done.Children.Add(Pieces.MomentButton(FirstRunWords.Continue, _welcomedBack, true));
                _actions.Content = done;
                break;
        }

        // The layout is built once; later redraws keep it and only change the gap above the
        // actions, 22 for SignIn and 30 otherwise.
        if (_moment is null)
        {
            _moment = new CentredMoment(_emberBox, _words, _actions, 14, _state == State.SignIn ? 22 : 30, true);
            Content = _moment;
        }
        else
            _actions.Margin = new Thickness(0, _state == State.SignIn ? 22 : 30, 0, 0);

        // For example, SignIn gives a 188-wide box whose height is 188 times the ratio; the other
        // states use 226.
        _emberBox.Width = EmberWidth;
        _emberBox.Height = EmberWidth * EmberBoxAspect;
    }

    private double EmberWidth => _state == State.SignIn ? 188 : 226;

    /// The name to greet with, once the account is known; nothing while still signing in.
    private string? PersonName
    {
        get
        {
            if (_state == State.SignIn) return null;
            var name = _account.User?.Name;
            // An empty name is treated like a missing one, so the greeting gets null.
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }

    // ----------------------------------------------------------------- sign in

    private SignInOptions MakeSignIn()
    {
        var options = new SignInOptions(_account);
        options.Busy += busy =>
        {
            // When busy ends, the phase only returns to Idle if it is still Busy, so a
            // Failed or Saved phase set in the meantime is kept.
            if (busy) Set(SignInPhase.Busy);
            else if (_phase == SignInPhase.Busy) Set(SignInPhase.Idle);
        };
        options.Failed += () => Set(SignInPhase.Failed);
        options.Succeeded += SignedIn;
        return options;
    }

    /// Celebrates, grows, then arrives as oneself.
    private void SignedIn()
    {
        // Repeated or late success notifications do nothing once the state has left SignIn.
        if (_state != State.SignIn) return;
        // The phase is set to Saved before the state changes, so the burst starts and the face
        // and body motion restart from this moment.
        Set(SignInPhase.Saved);
        _state = State.SignedIn;
        const double from = 188;
        Draw();
        _emberBox.Width = 226;
        _emberBox.Height = 226 * EmberBoxAspect;
        // The ember's frame grows from the sign-in width of 188 to 226 over 250 ms while the box
        // already has its full size.
        Tween.Run(250, Curve.Std, p => _ember.FrameWidth = Time.Lerp(from, 226, p), null);
        // Long enough to read the line that is now true of the account, not just of the window.
        Tween.After(1450, () => IsLoaded && _state == State.SignedIn, _welcomedBack);
    }

    // ----------------------------------------------------------------- motion

    private void Set(SignInPhase phase)
    {
        // Records whether the phase being left was Busy, so the body motion can react to busy
        // ending.
        _wasBusy = _phase == SignInPhase.Busy;
        _phase = phase;
        // Motion for the new phase is timed from this moment.
        _since = Frames.Now;
        if (phase == SignInPhase.Saved && !Frames.ReduceMotion) Burst(_effects, 226);
    }

    private void Move(double now)
    {
        // With reduced motion the time is pushed far ahead, so the face takes its settled look for
        // the phase.
        var at = Frames.ReduceMotion ? 1e6 : now - _since;
        _ember.Mood = SignInMotion.Face(_phase, at);
        // Reduced motion keeps the body still: no offset and a scale of 1.
        var (sx, sy, kx, ky) = Frames.ReduceMotion ? (0.0, 0.0, 1.0, 1.0) : SignInMotion.Body(_phase, at, _wasBusy);
        _shift.X = sx; _shift.Y = sy; _squash.ScaleX = kx; _squash.ScaleY = ky;
    }

    // ----------------------------------------------------------------- the celebration

    /// The rings and the confetti, behind whatever screen they happen to be held over.
    public static void Burst(Canvas effects, double w)
    {
        // Clearing first means a repeated burst replaces the previous rings and confetti instead
        // of stacking on them.
        effects.Children.Clear();
        double h = w * EmberBoxAspect;
        var rings = SignInMotion.Rings(SignInPhase.Saved)
            .Select(r =>
            {
                // Each ring is inset 30 on every side of the box and scales about its own centre.
                var ring = new Ellipse { Width = w - 60, Height = h - 60 };
                ring.Stroke = Pieces.Paint(Pieces.Hex(r.Item2, 1));
                ring.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
                ring.RenderTransform = new ScaleTransform();
                Canvas.SetLeft(ring, 30); Canvas.SetTop(ring, 30);
                effects.Children.Add(ring);
                // Item1 is the ring's start time, Item2 its colour and Item3 its final scale.
                return (ring, startsAt: r.Item1, to: r.Item3);
            })
            .ToArray();

        // Centred over the ember's head.
        var confetti = new ConfettiLayer(SignInMotion.ConfettiBits, w / 2 - (w - 360) / 2, h * 0.40 - (h - 360) / 2)
        { Width = 360, Height = 360 };
        Canvas.SetLeft(confetti, (w - 360) / 2); Canvas.SetTop(confetti, (h - 360) / 2);
        effects.Children.Add(confetti);

        double start = Frames.Now;
        // The ease is linear and its progress is ignored; time is measured from start against the
        // frame clock instead.
        Tween.Run(2810, new Ease(0, 0, 1, 1), _ =>
        {
            double at = Frames.Now - start;
            foreach (var (ring, startsAt, to) in rings)
            {
                // A negative u means the ring has not started yet, so it is collapsed.
                double u = SignInMotion.Ring(at, startsAt);
                ring.Visibility = u >= 0 ? Visibility.Visible : Visibility.Collapsed;
                if (u < 0) continue;
                // As u goes from 0 to 1, the stroke thins from 5 to 1 and the opacity falls from
                // 0.8 to 0; at u = 0.5 the stroke is 3 and the opacity 0.4.
                ring.StrokeThickness = 4 * (1 - u) + 1;
                var s = (ScaleTransform)ring.RenderTransform;
                s.ScaleX = s.ScaleY = 1 + (to - 1) * Curve.Std[u];
                ring.Opacity = 0.8 * (1 - u);
            }
            // The confetti runs 150 ms behind the rings.
            confetti.Draw(at - 150);
        }, () => effects.Children.Clear());
    }
}
