/*
 * Builds the result page of the protection self-test, choosing art, words and buttons by outcome
 * in the constructor. Elements meant to rise in are stored in _rises with a curve of elapsed time.
 * Tick, handed to Frames.Follow, uses those curves each frame to set their opacity and lift, and
 * also drives the passed seal or the shield. Default picks the button action for the outcome,
 * Escape skips unless the test passed, and the outcome is announced politely once the control
 * loads. PassedHero draws the success seal, its rings and Ember at a fixed size scaled by a render
 * transform.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using CalneTo.Core.Setup;
using System;
using System.Collections.Generic;
using Windows.System;

namespace CalneTo.App.FirstRun;

/// <summary>
/// "Test the protection" finale. Shows one page per test outcome: passed,
/// not blocked, or offline.
/// </summary>
public sealed class TestResultScreen : UserControl, IFirstRunScreen
{
    readonly ProtectionTestOutcome _outcome;
    /// <summary>
    /// At most one of these is set, by the Blocked or NotBlocked branch; Tick drives whichever is
    /// non-null and skips the other.
    /// </summary>
    readonly PassedHero? _passed;
    readonly ShieldView? _shield;
    /// <summary>
    /// Captured at construction, so Tick measures animation time from when the screen was built,
    /// not from when it loaded.
    /// </summary>
    readonly double _born = Frames.Now;

    // Each element that rises in, with the curve giving its progress at time t.
    readonly List<(FrameworkElement Element, Func<double, double> Start)> _rises = [];
    /// <summary>
    /// Blocked (the test passed) gives carry-on. NotBlocked gives fix, since _fix is set only then. Offline finds _fix
    /// null and falls back to retry.
    /// </summary>
    public System.Action Default => _outcome == ProtectionTestOutcome.Blocked
        ? _continue : (_fix ?? _retry);
    readonly System.Action _continue, _retry;
    readonly System.Action? _fix;

    public TestResultScreen(ProtectionTestOutcome outcome, System.Action carryOn,
                            System.Action retry, System.Action fix)
    {
        _outcome = outcome;
        _continue = carryOn;
        _retry = retry;
        if (outcome == ProtectionTestOutcome.NotBlocked) _fix = fix;

        var buttons = new StackPanel { Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Center };

        switch (outcome)
        {
            case ProtectionTestOutcome.Blocked:
                _passed = new(scale: 1.5);
                var speech = Pieces.Words(FirstRunWords.SteppedIn, null);
                var beat = Pieces.Line(FirstRunWords.BlockedLine, 17);
                var panel = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
                panel.Children.Add(speech); panel.Children.Add(beat);
                var goAhead = Pieces.MomentButton(FirstRunWords.Continue, carryOn);
                buttons.Children.Add(goAhead);
                // Each curve is fixed here and called by Tick with the elapsed time; the index
                // given to PassedItem differs per element.
                _rises.Add((speech, t => SetupMotion.PassedItem(0, t)));
                _rises.Add((beat, t => SetupMotion.PassedItem(1, t)));
                _rises.Add((goAhead, t => SetupMotion.PassedItem(3, t)));
                Content = new CentredMoment(_passed, panel, buttons,
                    wordsGap: 18, actionsGap: 32, twinkles: true);
                break;

            case ProtectionTestOutcome.NotBlocked:
                _shield = new();
                var title = Pieces.Words(FirstRunWords.NotBlockedTitle, FirstRunWords.CheckPowers);
                buttons.Children.Add(Pieces.MomentButton(FirstRunWords.FixIt, fix));
                buttons.Children.Add(Pieces.Link(FirstRunWords.TryAgain, retry));
                buttons.Children.Add(Pieces.Link(FirstRunWords.SkipTest, carryOn));
                // The title's progress is the elapsed time spanned over 100 to 400 and eased by
                // Curve.Emph; the whole button panel rises as a single element.
                _rises.Add((title, t => Curve.Emph[Time.Span(t, 100, 400)]));
                _rises.Add((buttons, t => SetupMotion.CheckItem(1, t)));
                Content = new CentredMoment(_shield, title, buttons,
                    wordsGap: 16, actionsGap: 28, twinkles: false);
                break;

            // In the offline case nothing is added to _rises and no hero is kept, so its elements
            // show at full opacity from the start and Tick changes nothing.
            default:
                var asleep = new EmberView(height: 196, EmberMood.Sleepy);
                var offline = Pieces.Words(FirstRunWords.TestTitle, FirstRunWords.Offline);
                buttons.Children.Add(Pieces.MomentButton(FirstRunWords.TryAgain, retry));
                buttons.Children.Add(Pieces.Link(FirstRunWords.SkipTest, carryOn));
                Content = new CentredMoment(asleep, offline, buttons,
                    wordsGap: 22, actionsGap: 28, twinkles: false);
                break;
        }

        // Escape skips the test unless it passed.
        var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escape.Invoked += (_, e) =>
        {
            // When the test passed, the key is left unhandled and carry-on is not called, so
            // Escape does nothing on this page.
            if (_outcome == ProtectionTestOutcome.Blocked) return;
            e.Handled = true;
            carryOn();
        };
        KeyboardAccelerators.Add(escape);
        // Hidden keeps the Escape accelerator from appearing in this control's tooltip.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        // Blocked reads two phrases joined by a period; the other outcomes read one line each.
        Loaded += (_, _) => Announce.Polite(this, outcome switch {
            ProtectionTestOutcome.Blocked => FirstRunWords.TestPassed + ". " + FirstRunWords.SteppedIn,
            ProtectionTestOutcome.NotBlocked => FirstRunWords.NotBlockedTitle,
            _ => FirstRunWords.Offline });
        Frames.Follow(this, Tick);
    }

    void Tick(double now)
    {
        // With reduce motion every curve is evaluated at a fixed large time, so the page draws a
        // settled frame at once instead of animating.
        double t = Frames.ReduceMotion ? 100000 : now - _born;
        _passed?.Show(SetupMotion.PassedAt(t));
        _shield?.Show(SetupMotion.CheckAt(t));
        foreach (var (e, start) in _rises)
        {
            double p = start(t);
            e.Opacity = p;
            // The transform is created on first use and reused after that; any other kind of
            // RenderTransform already on the element is replaced.
            var move = e.RenderTransform as TranslateTransform;
            if (move is null) e.RenderTransform = move = new TranslateTransform();
            // Lift falls as progress rises: p 0 puts the element 10 points low, p 0.5 puts it five
            // points low, and p 1 puts it in place.
            move.Y = 10 * (1 - p);
        }
    }
}

/// <summary>
/// The "You're protected" seal: a leaf badge stamps down, Ember kips in
/// with the success nod, and two rings expand. The art is laid out at the
/// fixed 200×180 point size and scaled by <paramref name="scale"/> via a
/// render transform, so paths and strokes keep their proportions at any
/// size. The art is hidden from the automation tree.
/// </summary>
public sealed class PassedHero : StackPanel
{
    readonly Grid _check;
    readonly ScaleTransform _checkScale;
    readonly TextBlock _label;
    readonly TranslateTransform _labelMove;
    readonly Canvas _art;
    readonly Ellipse _ring1, _ring2;
    readonly EmberView _ember;

    public PassedHero(double scale)
    {
        _check = new() { Width = 24, Height = 24 };
        // Centring the scale on the middle of the 24-point badge makes it stamp from its centre
        // rather than its corner.
        _checkScale = new() { CenterX = 12, CenterY = 12 };
        _labelMove = new();
        _art = new() { Width = 200, Height = 180, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        _ring1 = new() { StrokeThickness = 3 };
        _ring2 = new() { StrokeThickness = 3 };
        Spacing = 10; HorizontalAlignment = HorizontalAlignment.Center;

        var seal = new StackPanel { Orientation = Orientation.Horizontal,
            Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        _check.Children.Add(new Ellipse { Fill = Pieces.Paint(Pieces.Hex(0x5C8A1E)),
            RenderTransform = new TranslateTransform { Y = 2 } });   // the pressed shadow
        _check.Children.Add(new Ellipse { Fill = Theme.Get("SXLeafBrush") });
        var tick = Pieces.Glyph("\uE73E", 12, new SolidColorBrush(Colors.White));
        tick.HorizontalAlignment = HorizontalAlignment.Center;
        tick.VerticalAlignment = VerticalAlignment.Center;
        _check.Children.Add(tick);
        _check.RenderTransform = _checkScale;
        seal.Children.Add(_check);
        _label = Kit.Nunito(FirstRunWords.TestPassed, 16, FontWeights.Black, "SXLeafInkBrush");
        _label.VerticalAlignment = VerticalAlignment.Center;
        _label.RenderTransform = _labelMove;
        seal.Children.Add(_label);
        Children.Add(seal);

        var tone = Pieces.Paint(Pieces.Brand500);
        _ring1.Stroke = tone; _ring2.Stroke = tone;
        _art.Children.Add(_ring1); _art.Children.Add(_ring2);
        _ember = new EmberView(160,
            EmberMood.Happy, EmberStage.Spark, EmberPose.Idle, EmberWear.None, true, scale);
        _art.Children.Add(_ember);
        _art.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
        // A render transform does not change layout size, so this grid reserves the scaled
        // footprint; at scale 1.5 it is 300 by 270.
        var fit = new Grid { Width = 200 * scale, Height = 180 * scale };
        fit.Children.Add(_art);
        Children.Add(fit);
        AutomationProperties.SetName(this, FirstRunWords.TestPassed);
        foreach (var item in _art.Children)
            AutomationProperties.SetAccessibilityView(item, AccessibilityView.Raw);
    }

    public void Show(PassedFrame f)
    {
        _checkScale.ScaleX = _checkScale.ScaleY = f.Check;
        // At zero or below the badge is hidden outright, not just scaled away.
        _check.Opacity = f.Check > 0 ? 1 : 0;
        _label.Opacity = f.LabelAlpha;
        _labelMove.X = f.LabelX;
        // Ring centres sit at (156 + push, 77) in the 200 by 180 art space; Ember's left edge also
        // adds push, so both shift together.
        double push = f.Push, cx = 156 + push, cy = 77;
        Ring(_ring1, f.Ring1, cx, cy);
        Ring(_ring2, f.Ring2, cx, cy);
        Canvas.SetLeft(_ember, 20 + push);
        Canvas.SetTop(_ember, 14 + f.KipY);
        _ember.Opacity = f.KipAlpha;
        _ember.Show(new EmberLook(f.Face, f.Gesture, EmberStage.Spark, 0));
    }

    static void Ring(Ellipse e, double r, double x, double y)
    {
        // A negative value collapses the ring and skips the sizing below.
        e.Visibility = r < 0 ? Visibility.Collapsed : Visibility.Visible;
        if (r < 0) return;
        // The radius grows from 14 by four times the eased value: an eased 0.5 gives 14 × 3 = 42,
        // an 84-point circle. Opacity fades from 0.7 at r 0 to 0 at r 1.
        double radius = 14 * (1 + 4 * Curve.Emph[r]);
        e.Width = e.Height = 2 * radius;
        e.Opacity = 0.7 * (1 - r);
        // Subtracting the radius keeps the centre fixed at the given point as the ring grows.
        Canvas.SetLeft(e, x - radius); Canvas.SetTop(e, y - radius);
    }
}
