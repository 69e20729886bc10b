/*
 * Builds the press-and-hold pledge sheet and hands it back as a JourneySheet. Make lays out a grid
 * with the header, ember, title, ring, status legend and an optional coin pill. It then routes
 * pointer and Space/Enter input into local Press and Release functions that drive a PledgeHold. A
 * 16 ms dispatcher timer calls Tick, which advances the hold by real stopwatch time and calls the
 * pledge callback once the hold reports full. All the local functions share the phase, hold,
 * failure reason and timer captured in Make. Each one ends in Paint, which redraws every
 * state-dependent visual from that shared state.
 */
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace CalneTo.App.Journey;

/// <summary>
/// The momentum pledge. You press-and-hold the ring and the fill grows around
/// it until it seals. Release early and it drains, and you can start again.
/// </summary>
internal static class PledgeSheet
{
    /// <summary>
    /// Box is the face size, Lane the diameter of the track circle and Track its stroke width, so
    /// (168 − 145.6) / 2 = 11.2 leaves one track width of margin on each side; Disc is the inner
    /// disc's diameter.
    /// </summary>
    private const double Box = 168;
    private const double Unit = 1.4;
    private const double Track = 11.2;
    private const double Lane = 145.59999999999997;
    private const double Disc = 100.8;

    /// <summary>
    /// Only Done blocks further presses. Nothing sets the phase back to Ready after Failed, so
    /// during a retry hold the status line keeps the failure reason until the ring seals.
    /// </summary>
    private enum Phase
    {
        Ready = 0,
        Failed = 1,
        Done = 2,
    }

    /// <param name="day">The day on the eyebrow; null for the start pledge.</param>
    /// <param name="stage">The ember's stage.</param>
    /// <param name="coins">The pledge reward shown under the ring.</param>
    /// <param name="pledge">The persisted act. null means it saved; a string is the reason it didn't, shown in the status line.</param>
    /// <param name="made">Runs a moment after the ring seals, if the sheet is still open.</param>
    public static JourneySheet Make(int? day, EmberStage stage, int? coins, Func<string?> pledge,
        Action close, Action made, bool shownMade = false)
    {
        var root = new Grid { Padding = new Thickness(0, 0, 0, 28) };
        foreach (var height in new[] {
            GridLength.Auto,              // close
            GridLength.Auto,              // ember
            GridLength.Auto,              // title
        }) root.RowDefinitions.Add(new RowDefinition { Height = height });
        // Row 3 is the only star row, with a 12 px floor, so spare height gathers between the
        // title and the ring and pushes the ring, legend and reward toward the bottom; those land
        // in rows 4, 5 and 6.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 12 });
        foreach (var height in new[] {
            GridLength.Auto,              // hold ring
            GridLength.Auto,              // status
            GridLength.Auto,              // coin reward
        }) root.RowDefinitions.Add(new RowDefinition { Height = height });

        // The two 28 px side columns are equal, so the eyebrow in the star column stays centred
        // even though the left column is empty.
        var head = new Grid { Padding = new Thickness(20, 18, 20, 0), ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        var eyebrow = SheetKit.Words(PledgeWords.Head, 13.5, FontWeights.Black, "SXTextBrush");
        // With no day, as for the start pledge, the eyebrow shows only the head words.
        if (day is { } d)
        {
            eyebrow.Inlines.Add(new Run { Text = " · ", Foreground = JourneyColors.B("SXText3Brush") });
            eyebrow.Inlines.Add(new Run { Text = PledgeWords.Day(d), Foreground = JourneyColors.B("SXText3Brush") });
        }
        eyebrow.HorizontalAlignment = HorizontalAlignment.Center;
        eyebrow.VerticalAlignment = VerticalAlignment.Center;
        eyebrow.TextAlignment = TextAlignment.Center;
        Grid.SetColumn(eyebrow, 1);
        head.Children.Add(eyebrow);
        var closeKey = SheetKit.RoundKey(SheetKit.CrossPath, PledgeWords.Close, close);
        closeKey.HorizontalAlignment = HorizontalAlignment.Center;
        closeKey.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(closeKey, 2);
        head.Children.Add(closeKey);
        root.Children.Add(head);

        // The ember, in the stage it's actually in.
        var ember = new EmberView(128, EmberMood.Neutral, stage, EmberPose.Idle) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        var glow = SheetKit.EmberGlow(160, ember);
        glow.Margin = new Thickness(0, 4, 0, 0);
        Grid.SetRow(glow, 1);
        root.Children.Add(glow);

        var title = SheetKit.Centered(SheetKit.Title(PledgeWords.Title, 30));
        title.Margin = new Thickness(36, 18, 36, 0);
        Grid.SetRow(title, 2);
        root.Children.Add(title);

        // The ring: the track and the fill are two thick rounded arcs on one
        // circle, with the disc in the middle.
        var face = new Grid { Width = Box, Height = Box };
        // The transparent ellipse gives the whole Box square a hit-testable surface, so a press
        // anywhere on the circle reaches the face's pointer handlers.
        face.Children.Add(new Ellipse { Width = Box, Height = Box, Fill = new SolidColorBrush(Colors.Transparent) });
        face.Children.Add(new Ellipse { Width = Lane, Height = Lane, Stroke = JourneyColors.B("SXBrandTintBrush"), StrokeThickness = Track });
        // Paint clears and rebuilds this grid's single arc on every redraw. The overlays have hit
        // testing off so they never swallow the press meant for the face.
        var fill = new Grid { Width = Lane, Height = Lane, IsHitTestVisible = false };
        face.Children.Add(fill);
        var disc = new Ellipse { Width = Disc, Height = Disc, IsHitTestVisible = false };
        face.Children.Add(disc);
        var label = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        var flame = Art.Glyph(TrailIcon.Pledge, 34, 2.25, JourneyColors.B("SXOnBrandBrush"));
        flame.HorizontalAlignment = HorizontalAlignment.Center;
        label.Children.Add(flame);
        label.Children.Add(SheetKit.Centered(SheetKit.Words(PledgeWords.Hold, 16, FontWeights.Black, "SXOnBrandBrush")));
        face.Children.Add(label);
        // Paint keeps the check collapsed until the phase is Done, when it replaces the flame and
        // hold label.
        var check = Art.Glyph(TrailIcon.Check, 38, 2.6, new SolidColorBrush(Colors.White));
        check.HorizontalAlignment = HorizontalAlignment.Center;
        check.VerticalAlignment = VerticalAlignment.Center;
        face.Children.Add(check);
        var ring = SheetKit.Focusable(face, "HoldRing");
        AutomationProperties.SetName(ring, PledgeWords.HoldName);
        AutomationProperties.SetHelpText(ring, PledgeWords.HoldFor);
        Grid.SetRow(ring, 4);
        root.Children.Add(ring);

        // The status line doubles as the hold legend: it tells you to keep
        // holding while the ring fills, and carries the outcome afterwards.
        var status = SheetKit.Words(PledgeWords.HoldFor, 15, FontWeights.ExtraBold, "SXText3Brush");
        status.VerticalAlignment = VerticalAlignment.Center;
        status.TextAlignment = TextAlignment.Center;
        // Screen readers hear the line when it changes.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var keycap = SheetKit.SpaceKeycap();
        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, MinHeight = 24, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 14, 24, 0) };
        legend.Children.Add(status);
        legend.Children.Add(keycap);
        Grid.SetRow(legend, 5);
        root.Children.Add(legend);

        // The reward — the act first, the coins as what the act held.
        TextBlock? coinWords = null;
        // The reward row appears only for a positive amount; coinWords is filled through the out
        // parameter so Paint can swap the pill text once the pledge seals.
        if (coins is { } earned && earned > 0)
        {
            var reward = SheetKit.CoinPill(PledgeWords.Coins(earned), out coinWords);
            reward.Margin = new Thickness(0, 14, 0, 0);
            Grid.SetRow(reward, 6);
            root.Children.Add(reward);
        }

        var hold = new PledgeHold(3, 0.3);
        var phase = Phase.Ready;
        var failed = PledgeWords.Failed;
        // Tick measures time from the stopwatch rather than trusting the timer interval. last
        // holds the time of the previous step.
        var clock = Stopwatch.StartNew();
        double last = 0;
        // The timer runs only while the hold is moving: Press starts it, and Tick stops it once
        // the hold reports it is no longer moving.
        var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(16);
        // Declared before it is assigned so the Seal closure can later check whether the sheet is
        // still in the tree.
        JourneySheet? sheet = null;

        timer.Tick += (_, _) => Tick();
        face.PointerPressed += (_, e) =>
        {
            // Capturing the pointer means a release outside the face still arrives, and a lost or
            // cancelled capture is treated as a release.
            face.CapturePointer(e.Pointer);
            ring.Focus(FocusState.Pointer);
            Press();
        };
        face.PointerReleased += (_, _) => Release();
        face.PointerCaptureLost += (_, _) => Release();
        face.PointerCanceled += (_, _) => Release();

        var host = new Grid();
        host.Children.Add(root);
        // The sheet's own close path stops the timer before running the caller's close.
        sheet = new JourneySheet(host, () => { timer.Stop(); close(); }, 520, 600, null, null, PledgeWords.Eyebrow(day), true, true, null);
        sheet.KeyDown += (_, e) =>
        {
            if (!IsHoldKey(e))
            {
                return;
            }

            e.Handled = true;
            // WasKeyDown is true on auto-repeat, so holding the key down presses only once and
            // does not restart the hold.
            if (!e.KeyStatus.WasKeyDown)
            {
                Press();
            }
        };
        sheet.KeyUp += (_, e) =>
        {
            if (!IsHoldKey(e))
            {
                return;
            }

            e.Handled = true;
            Release();
        };
        // Focusing the ring on load lets Space or Enter start a hold without first clicking.
        sheet.Loaded += (_, _) => ring.Focus(FocusState.Programmatic);
        // Stopping the timer and releasing the hold on unload means no later tick can fill the
        // ring and call pledge on a sheet that is gone.
        sheet.Unloaded += (_, _) =>
        {
            timer.Stop();
            hold.Release();
        };

        // When the pledge was already made, the hold is pressed and advanced by 3 directly,
        // without the local Tick. So pledge is never called, made is never scheduled, and the
        // sheet opens sealed.
        if (shownMade)
        {
            hold.Press();
            hold.Tick(3);
            phase = Phase.Done;
        }

        Paint();
        return sheet;

        // A Button as the original source is left alone, so Space or Enter on the close key
        // activates that key instead of the ring.
        static bool IsHoldKey(KeyRoutedEventArgs e) =>
            (e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space) && e.OriginalSource is not Button;

        void Paint()
        {
            bool isSealed = phase == Phase.Done;
            fill.Children.Clear();
            // Once sealed, the arc is drawn full whatever the hold reports; at progress 0 no arc
            // is added at all.
            double progress = isSealed ? 1 : hold.Progress;
            if (progress > 0)
            {
                fill.Children.Add(SheetKit.Arc(Lane, Track, progress, JourneyColors.P(0xA08CF3u, 1)));
            }
            disc.Fill = JourneyColors.P(isSealed ? 0x7DB82Fu : 0xA08CF3u, 1);
            label.Visibility = isSealed ? Visibility.Collapsed : Visibility.Visible;
            check.Visibility = isSealed ? Visibility.Visible : Visibility.Collapsed;
            title.Text = isSealed ? PledgeWords.TitleDone : PledgeWords.Title;
            // Keep holding shows only while holding in Ready; otherwise the phase decides, with a
            // failure showing the stored reason.
            status.Text = hold.Holding && phase == Phase.Ready
                ? PledgeWords.KeepHolding
                : phase switch
                {
                    Phase.Failed => failed,
                    Phase.Done => PledgeWords.Made,
                    _ => PledgeWords.HoldFor,
                };
            status.Foreground = JourneyColors.B(phase switch
            {
                Phase.Failed => "SXCoralInkBrush",
                Phase.Done => "SXLeafInkBrush",
                _ => hold.Holding ? "SXBrandInkBrush" : "SXText3Brush",
            });
            // The Space keycap hint shows only at rest in Ready; it is hidden while holding, after
            // a failure and once sealed.
            keycap.Visibility = phase == Phase.Ready && !hold.Holding ? Visibility.Visible : Visibility.Collapsed;
            if (coinWords is not null && coins is { } c)
            {
                coinWords.Text = isSealed ? PledgeWords.CoinsDone(c) : PledgeWords.Coins(c);
            }
            ember.Mood = isSealed ? EmberMood.Triumphant : EmberMood.Neutral;
            ember.Pose = isSealed ? EmberPose.Cheer : EmberPose.Idle;
            // The control's name carries the same truth as the status line.
            AutomationProperties.SetName(ring, isSealed ? PledgeWords.Made : PledgeWords.HoldName);
        }

        void Press()
        {
            // A sealed ring ignores presses, and a false result from hold.Press also leaves
            // everything unchanged.
            if (phase == Phase.Done || !hold.Press())
            {
                return;
            }

            // Resetting last here keeps the first tick's delta from including the idle time since
            // the previous hold.
            last = clock.Elapsed.TotalSeconds;
            timer.Start();
            Paint();
        }

        void Release()
        {
            // Release does not stop the timer, so Tick keeps running while the hold drains and
            // stops it once the hold is no longer moving.
            if (!hold.Holding)
            {
                return;
            }

            hold.Release();
            Paint();
        }

        void Seal()
        {
            phase = Phase.Done;
            Paint();
            // The one-shot 1.6 s timer gives the celebration time to show before the follow-up
            // runs.
            var after = DispatcherQueue.GetForCurrentThread().CreateTimer();
            after.Interval = TimeSpan.FromSeconds(1.6);
            after.IsRepeating = false;
            after.Tick += (_, _) =>
            {
                // A null Parent means the sheet has been closed or detached, so made is skipped.
                if (sheet?.Parent is not null)
                {
                    made();
                }
            };
            after.Start();
        }

        void Tick()
        {
            double now = clock.Elapsed.TotalSeconds;
            // For example, ticks at 2.000 s and 2.016 s advance the hold by 0.016 s. A delayed
            // tick passes a larger delta, so fill speed follows wall time.
            bool full = hold.Tick(now - last);
            last = now;
            if (!hold.Moving)
            {
                timer.Stop();
            }

            if (!full)
            {
                Paint();
                return;
            }

            string? reason;
            // pledge runs synchronously on the UI thread. A thrown exception is shown as the
            // generic failure text instead of escaping the timer callback.
            try
            {
                reason = pledge();
            }
            catch (Exception)
            {
                reason = PledgeWords.Failed;
            }

            if (reason is null)
            {
                Seal();
                return;
            }

            // After a failure the hold is reset and the ring starts empty; a new press can retry,
            // because only Done refuses presses.
            failed = reason;
            phase = Phase.Failed;
            hold.Reset();
            Paint();
        }
    }
}
