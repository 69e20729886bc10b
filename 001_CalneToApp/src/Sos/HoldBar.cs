/*
 * Builds a press-and-hold button from three stacked layers inside one padded grid: a darker lip, a
 * face holding a translucent sweep and the label, and a focus ring. Pointer presses and Enter or
 * Space feed Press and Release, which only record a start level and a start time. The per-frame
 * Tick registered with Frames then moves _progress up while held or back down while draining, and
 * Draw turns that into the sweep width and the face's drop. Reaching full fill, or an Invoke from
 * assistive technology through the nested peer, goes through Finish, which latches and runs the
 * callback once.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.FirstRun;
using Windows.System;

namespace CalneTo.App.Sos;

/// <summary>
/// A widget held down instead of clicked: the bar fills over ~1.5s, then done fires once. Letting go
/// early — or sliding off it — walks the fill back down, faster. The label sits above
/// the bar so the words stay readable while it fills.
/// </summary>
internal sealed class HoldBar : ContentControl
{
    /// <summary>
    /// Depth in pixels of the pressed drop: the lip shows this much below the face, and a held face
    /// moves down by the same amount.
    /// </summary>
    private const double Lip = 4;
    private readonly string _title, _holding;
    private readonly Action _done;

    private readonly Border _face = new() { CornerRadius = new CornerRadius(14), MinHeight = 52 };
    private readonly Border _lip = new() { CornerRadius = new CornerRadius(14) };
    private readonly Rectangle _sweep = new() { HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// The negative margin pushes the ring 3 pixels past the face on the top and sides; it stays
    /// collapsed until non-pointer focus arrives.
    /// </summary>
    private readonly Border _ring = new()
    {
        CornerRadius = new CornerRadius(17), BorderThickness = new Thickness(3),
        Margin = new Thickness(-3, -3, -3, 1), Visibility = Visibility.Collapsed,
    };
    private readonly TextBlock _words;

    /// <summary>
    /// _progress is the fill from 0 to 1; _from and _since hold the level and Frames time at the
    /// last press or release, so each Tick computes the level from them rather than adding
    /// per-frame steps.
    /// </summary>
    private double _progress, _from, _since;
    /// <summary>
    /// _finished latches after the callback fires and blocks every later press.
    /// </summary>
    private bool _held, _draining, _finished, _keyDown;

    public HoldBar(string title, string holding, string action, Action done, string? line = null, bool urge = false)
    {
        _title = title;
        _holding = holding;
        _done = done;
        IsTabStop = true;
        UseSystemFocusVisuals = false;                        // the drawn ring below is the focus marker
        HorizontalContentAlignment = HorizontalAlignment.Stretch;  // the finished bar fills the width
        HorizontalAlignment = HorizontalAlignment.Stretch;
        var words = urge ? (Microsoft.UI.Xaml.Media.Brush)new SolidColorBrush(Colors.White)
                         : (Brush)Application.Current.Resources["SXOnBrandBrush"];
        _face.Background = new SolidColorBrush(urge ? Pieces.Hex(0xD93A42, 1) : SosKit.Brand);
        _lip.Background = urge ? new SolidColorBrush(Pieces.Hex(0xB42A31, 1))
                               : SosKit.B("SXBrandLipBrush");
        // The sweep reuses the label's colour at low opacity, so it shows on either face colour
        // without a separate resource.
        _sweep.Fill = new SolidColorBrush(((SolidColorBrush)words).Color) { Opacity = urge ? 0.22 : 0.16 };
        _ring.BorderBrush = new SolidColorBrush(SosKit.Brand);
        _words = new TextBlock
        {
            Text = title, FontFamily = (FontFamily)Application.Current.Resources["SXTextBlackFont"],
            FontWeight = FontWeights.Black, FontSize = 16, Foreground = words,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var stack = new Grid();
        stack.Children.Add(_sweep);
        if (string.IsNullOrEmpty(line)) stack.Children.Add(_words);
        else
        {
            var lines = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
                                         Padding = new Thickness(12, 6, 12, 6) };
            lines.Children.Add(_words);
            lines.Children.Add(new TextBlock
            {
                Text = line, FontFamily = (FontFamily)Application.Current.Resources["SXTextHeavyFont"],
                FontWeight = FontWeights.ExtraBold, FontSize = 12, Opacity = 0.9, Foreground = words,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            stack.Children.Add(lines);
        }
        _face.Child = stack;
        _face.SizeChanged += (_, _) => Draw();
        // the lip sticks out the bottom; hold down into it so it reads as a button you press.
        var pair = new Grid { Padding = new Thickness(0, 0, 0, Lip) };
        // The lip sits Lip lower than the face and spills into the grid's bottom padding, so at
        // rest a 4-pixel band shows beneath the face.
        _lip.Margin = new Thickness(0, Lip, 0, -Lip);
        pair.Children.Add(_lip);
        pair.Children.Add(_face);
        pair.Children.Add(_ring);
        Content = pair;
        AutomationProperties.SetName(this, action);

        Frames.Follow(this, Tick);
        // Capturing the pointer keeps the release routed here; losing capture or a cancel also
        // counts as letting go.
        PointerPressed += (_, e) => { CapturePointer(e.Pointer); Press(); e.Handled = true; };
        PointerReleased += (_, e) => { ReleasePointerCapture(e.Pointer); Release(); };
        PointerCanceled += (_, _) => Release();
        PointerCaptureLost += (_, _) => Release();
        // The ring marks keyboard or programmatic focus only; focus from a click leaves it hidden.
        GotFocus += (_, _) => _ring.Visibility = FocusState == FocusState.Pointer ? Visibility.Collapsed : Visibility.Visible;
        LostFocus += (_, _) => _ring.Visibility = Visibility.Collapsed;
    }

    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        if (e.Key is VirtualKey.Enter or VirtualKey.Space)
        {
            e.Handled = true;
            if (!_keyDown) { _keyDown = true; Press(); }   // ignore key repeats
        }
        else base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyRoutedEventArgs e)
    {
        if (e.Key is VirtualKey.Enter or VirtualKey.Space) { e.Handled = true; _keyDown = false; Release(); }
        else base.OnKeyUp(e);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private void Press()
    {
        // A second press while held would reset _since and restart the timing, so it is ignored;
        // starting from _progress lets a re-press resume from a partly drained level.
        if (_finished || _held) return;
        _held = true; _draining = false;
        _from = _progress; _since = Frames.Now;
        _words.Text = _holding;
        Draw();
    }

    private void Release()
    {
        if (!_held) return;
        // The label reverts even after finishing, but a finished bar never starts draining.
        _held = false; _words.Text = _title;
        if (_finished) return;
        _draining = true;
        _from = _progress; _since = Frames.Now;
        Draw();
    }

    /// <summary>Fill the bar and fire — also what a screen reader's Invoke does.</summary>
    public void Finish()
    {
        // The latch makes the callback fire once, whether the fill completed or a screen reader
        // invoked it.
        if (_finished) return;
        _finished = true; _held = false; _draining = false;
        _progress = 1;
        Draw();
        _done();
    }

    private void Tick(double now)
    {
        if (_held)
        {
            // Linear fill over 1500 clock units from the start level: from 0.4, 600 units later
            // the bar is at 0.8, and it finishes 900 units after the press.
            _progress = Math.Min(1, _from + (now - _since) / 1500);
            Draw();
            if (_progress >= 1) Finish();
        }
        else if (_draining)
        {
            // The drain subtracts a share of the starting level, so it always empties in 250 units
            // whatever the level: from 0.6, 125 units in it is at 0.3.
            _progress = Math.Max(0, _from - (now - _since) / 250 * _from);
            // Clearing _draining at zero leaves Tick idle until the next press.
            if (_progress <= 0) _draining = false;
            Draw();
        }
    }

    private void Draw()
    {
        // For example, a 300-pixel face at 0.5 gives a 150-pixel sweep.
        _sweep.Width = Math.Max(_face.ActualWidth * _progress, 0);
        // pressed: the face drops onto its lip, so it sits where the next click would land
        bool down = _held || _finished;
        _face.Margin = new Thickness(0, down ? Lip : 0, 0, down ? -Lip : 0);
    }

    private sealed class Peer(HoldBar owner)
        : FrameworkElementAutomationPeer(owner), IInvokeProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override string GetClassNameCore() => nameof(HoldBar);
        protected override object? GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);
        /// <summary>
        /// Invoke skips the hold entirely and fires straight away.
        /// </summary>
        public void Invoke() => owner.Finish();
    }
}
