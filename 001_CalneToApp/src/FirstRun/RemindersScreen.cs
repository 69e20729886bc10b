/*
 * Builds the reminders screen: a waving ember beside a sample notification, with a button to turn
 * reminders on and a link to skip. Sample assembles the notification once. Tick then animates the
 * screen on every frame, timed from when the screen was created: the ember hops once, and the
 * sample fades in and slides down into place. Turning reminders on passes through a one-shot
 * guard, so the caller's action runs at most once, whether it comes from the button or from
 * Default.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;

namespace CalneTo.App.FirstRun;

/// Sample of what the reminder says, dropping like a toast.
public sealed class RemindersScreen : UserControl, IFirstRunScreen
{
    /// <summary>
    /// Timings in ms from screen creation: the hop starts at 450 and lasts 380, and the sample
    /// starts appearing at 600 and takes 450.
    /// </summary>
    private const double Hop = 450, HopMs = 380, NoteAt = 600, NoteMs = 450;

    private readonly FrameworkElement _note;
    private readonly Action _turnOn;
    private readonly EmberView _ember = new(200, pose: EmberPose.Wave);
    private readonly TranslateTransform _lift = new();
    private readonly TranslateTransform _drop = new();
    /// <summary>
    /// Set by the first TurnOn call; later calls return early.
    /// </summary>
    private bool _done;
    private readonly double _since = Frames.Now;

    public RemindersScreen(Action turnOn, Action notNow)
    {
        _turnOn = turnOn;
        _ember.RenderTransform = _lift;
        _ember.VerticalAlignment = VerticalAlignment.Top;
        // The ember is decorative, so it is kept out of the control and content views of the
        // accessibility tree.
        AutomationProperties.SetAccessibilityView(_ember, AccessibilityView.Raw);
        _note = Sample();
        _note.RenderTransform = _drop;
        // Both items align to the top, so this margin sets how far the sample sits below the
        // ember's top edge.
        _note.Margin = new Thickness(0, 34, 0, 0);
        _note.VerticalAlignment = VerticalAlignment.Top;

        var preview = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        preview.Children.Add(_ember);
        preview.Children.Add(_note);

        var actions = new StackPanel { Spacing = 12 };
        actions.Children.Add(Pieces.MomentButton(KeepItWords.TurnOn, TurnOn));
        actions.Children.Add(Pieces.Link(KeepItWords.NotNow, notNow));
        Content = new CentredMoment(preview, Pieces.Words(KeepItWords.RemindTitle, KeepItWords.RemindLine), actions, 22, 30);
        Frames.Follow(this, Tick);
    }

    /// <summary>
    /// The default action turns reminders on through the same guard as the button.
    /// </summary>
    public Action Default => TurnOn;

    private void TurnOn()
    {
        if (_done) return;
        _done = true;
        _turnOn();
    }

    private static FrameworkElement Sample()
    {
        // Builds a 330-wide card shaped like a notification: a brand-coloured icon tile, a header
        // with the title and a time, and the body text, with a note underneath.
        var icon = new Border
        {
            Width = 36, Height = 36, CornerRadius = new(9), Background = Theme.Get("SXBrandBrush"),
            Child = new FontIcon { Glyph = "\uECAD", FontSize = 17, Foreground = Theme.Get("SXOnBrandBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        icon.VerticalAlignment = VerticalAlignment.Top;
        var head = new Grid();
        // The star column takes the spare width, which pushes the time in the auto column to the
        // right edge.
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.Children.Add(Kit.Nunito(KeepItWords.SampleTitle, 13, FontWeights.Bold, "SXTextBrush"));
        var time = Kit.Nunito(KeepItWords.SampleTime, 12, FontWeights.Normal, "SXText3Brush");
        Grid.SetColumn(time, 1);
        head.Children.Add(time);
        var words = new StackPanel { Spacing = 2 };
        words.Children.Add(head);
        words.Children.Add(Kit.Nunito(KeepItWords.SampleBody, 13, FontWeights.Normal, "SXText2Brush", true));
        var row = new Grid { ColumnSpacing = 11 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.Children.Add(icon);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        var toast = new Border
        {
            Width = 330, Padding = new(14, 12, 14, 12), CornerRadius = new(18),
            Background = Theme.Get("SXSurfaceBrush"), BorderBrush = Theme.Get("SXLineSoftBrush"),
            BorderThickness = new(1), Child = row
        };
        // Gives the card one accessible name made of the title and body, so it is read out as a
        // single notification.
        AutomationProperties.SetName(toast, KeepItWords.SampleTitle + ". " + KeepItWords.SampleBody);
        return new StackPanel
        {
            Spacing = 10, Width = 330,
            Children =
            {
                toast,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new FontIcon { Glyph = "\uE72E", FontSize = 11, Foreground = Theme.Get("SXText3Brush"), VerticalAlignment = VerticalAlignment.Center },
                        Pieces.Note(KeepItWords.Discreet, "SXText3Brush")
                    }
                }
            }
        };
    }

    private void Tick(double now)
    {
        // Reduced motion jumps far past both windows, so the hop reads as finished and the sample
        // as being at its end state.
        var t = Frames.ReduceMotion ? 1e6 : now - _since;
        var hop = t - Hop;
        // A half sine arc rises to 8 px above rest at the midpoint of the hop and returns to 0; at
        // t = 640, hop = 190 and the lift is -8. Outside the 450–830 ms window the lift stays 0.
        _lift.Y = hop <= 0 || hop >= HopMs ? 0 : -8 * Math.Sin(Math.PI * hop / HopMs);
        // Time.Span places t within the 600–1050 ms window and Curve.Emph shapes it into v; at v =
        // 0 the sample is invisible and 14 px higher, and at v = 1 it is opaque and at rest.
        var v = Curve.Emph[Time.Span(t, NoteAt, NoteAt + NoteMs)];
        _note.Opacity = v;
        _drop.Y = -14 * (1 - v);
    }
}
