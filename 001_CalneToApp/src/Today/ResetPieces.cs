/*
 * Builds three pieces of UI used around a streak reset: a confirmation sheet, an undo toast with a
 * shrinking countdown line, and a burst of animated sparks. Sheet builds a content panel and a
 * facts panel and hands them, with Keep and Reset buttons, to SideDialog.Build. A busy flag shared
 * by the button closures stops a second action once Reset is pressed. UndoToast lays a dark
 * rounded bar over a thin line whose width a 33 ms timer recalculates from the time left. Sparks
 * places eight sparks on a zero-size canvas and animates them with one storyboard that starts when
 * the canvas loads.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Journey;
using CalneTo.Core.Today;
using System.Numerics;

namespace CalneTo.App.Today;

/// <summary>
/// The reset side dialog, the bottom undo toast, and the celebration sparks.
/// </summary>
internal static class ResetPieces
{
    /// <summary>The confirmation sheet shown before a reset.</summary>
    public static FrameworkElement Sheet(int day, Action onReset, Action onKeep)
    {
        // The stage comes from the day count and decides which ember is drawn above the text.
        EmberStage stage = EmberStages.ForDay(day);
        StackPanel content = new();
        // The ember for this day's stage, glowing above the copy.
        content.Children.Add(SideDialog.EmberGlow(172, new EmberView(
            136,
            EmberMood.Excited,
            stage,
            EmberPose.Idle)));
        // Reassurance under the glow: the days-ago line from day 1 on,
        // otherwise only the day-0 line.
        FrameworkElement reassurance = SideDialog.ChangeLine(
            day >= 1 ? ResetWords.Days(day) : null,
            ResetWords.Day0);
        reassurance.Margin = new Thickness(0, 20, 0, 0);
        content.Children.Add(reassurance);

        // Facts go to SideDialog.Build separately from the content panel: three tick rows, then
        // the bold note under them.
        StackPanel facts = new();
        StackPanel ticks = new() { Spacing = 15 };
        ticks.Children.Add(SideDialog.TickRow(ResetWords.GuardTitle));
        // On day 0 there are no kept days to count, so the spark title takes the place of
        // KeptTitle(day).
        ticks.Children.Add(SideDialog.TickRow(
            day >= 1 ? ResetWords.KeptTitle(day) : ResetWords.SparkTitle));
        ticks.Children.Add(SideDialog.TickRow(ResetWords.EarnedTitle));
        facts.Children.Add(ticks);
        TextBlock note = Kit.Nunito(ResetWords.GuardLine, 15, Microsoft.UI.Text.FontWeights.Bold,
            "SXText3Brush", true);
        note.LineHeight = 21;
        note.Margin = new Thickness(0, 18, 0, 0);
        facts.Children.Add(note);

        // One double-firing guard per visit to the sheet.
        bool busy = false;
        // Both buttons are declared as null first so the reset lambda, which is built before
        // either assignment finishes, can capture them both.
        Button? keep = null, reset = null;
        // This wrapper is used by both the Keep button and the dialog's own dismiss path passed to
        // Build. Once a reset has started, neither of them can call onKeep.
        Action keepUnlessBusy = () =>
        {
            if (!busy)
            {
                onKeep();
            }
        };
        keep = ShopKit.Sx(ResetWords.Keep, ShopKit.Look.Secondary,
            keepUnlessBusy, fill: true);
        reset = ShopKit.Sx(ResetWords.Confirm, ShopKit.Look.Primary,
            () =>
            {
                if (busy || reset == null || keep == null)
                {
                    return;
                }
                // The flag is set and both buttons are disabled before onReset runs, so clicks
                // made while the reset waits in the queue are ignored. Nothing clears busy, so one
                // sheet instance resets only once.
                busy = true;
                keep.IsEnabled = false;
                reset.IsEnabled = false;
                // The spinner and the Resetting label replace the chip's child only when the
                // button's content is a Border. Otherwise only the accessible name changes.
                if (reset.Content is Border chip)
                {
                    StackPanel row = new()
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    };
                    row.Children.Add(new ProgressRing
                    {
                        IsActive = true,
                        Width = 18,
                        Height = 18,
                        Foreground = Theme.Get("SXOnBrandBrush"),
                    });
                    TextBlock label = Kit.Nunito(ResetWords.Resetting, 17,
                        Microsoft.UI.Text.FontWeights.Black, "SXOnBrandBrush");
                    label.VerticalAlignment = VerticalAlignment.Center;
                    row.Children.Add(label);
                    chip.Child = row;
                }
                // Screen readers announce the new state because the button's accessible name now
                // matches the busy label.
                AutomationProperties.SetName(reset, ResetWords.Resetting);
                // Let the sheet paint its busy state before the reset runs.
                if (!reset.DispatcherQueue.TryEnqueue(
                    DispatcherQueuePriority.Low,
                    () => onReset()))
                {
                    // If the queue refuses the work item, the reset runs at once instead. It still
                    // happens, just without the busy state being painted first.
                    onReset();
                }
            }, fill: true, glyph: "\uE7A7");
        FrameworkElement card = SideDialog.Build(ResetWords.Title,
            ResetWords.Line, content, facts, keepUnlessBusy, width: 760,
            stageWidth: 230, buttons: [keep, reset]);
        // Focus lands on Keep when the card loads, so keyboard activation reaches the
        // non-destructive choice first.
        card.Loaded += (_, _) => keep?.Focus(FocusState.Programmatic);
        return card;
    }

    /// <summary>
    /// The toast shown after a reset, with a countdown line along its bottom.
    /// Clicking Undo takes the reset back.
    /// </summary>
    public static FrameworkElement UndoToast(DateTimeOffset until, double total,
        Action onUndo)
    {
        // There are three columns: the badge and the undo button size to their content, and the
        // message takes the space left between them.
        Grid row = new()
        {
            ColumnSpacing = 12,
            MinHeight = 60,
            Padding = new Thickness(12, 0, 6, 0),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A leaf-tinted badge holding a white glyph.
        Border spriteRoom = new()
        {
            Width = 34, Height = 34,
            CornerRadius = new CornerRadius(10),
            Background = Theme.Get("SXLeafBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = ShopKit.Glyph("\uEA18", 15, ShopKit.Fixed(0xFFFFFF), true),
        };
        row.Children.Add(spriteRoom);
        TextBlock said = Kit.Nunito(ResetWords.UndoText, 15,
            Microsoft.UI.Text.FontWeights.Black, "SXTextBrush", true);
        // This foreground replaces the one Kit.Nunito set from the theme brush key, so the text
        // keeps a fixed colour on the toast's fixed dark background.
        said.Foreground = ShopKit.Fixed(0xFFFFFF);
        said.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(said, 1);
        row.Children.Add(said);
        TextBlock wordmark = Kit.Nunito(ResetWords.Undo, 15,
            Microsoft.UI.Text.FontWeights.Black, "SXTextBrush");
        wordmark.Foreground = ShopKit.Fixed(0xFFDC7A);
        wordmark.VerticalAlignment = VerticalAlignment.Center;
        // A compact plain button for the undo action.
        Button undo = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = wordmark,
            MinHeight = 44,
            Padding = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(undo, ResetWords.Undo);
        // Undo only calls onUndo. The toast does not stop its timer or remove itself here.
        undo.Click += (_, _) => onUndo();
        Grid.SetColumn(undo, 2);
        row.Children.Add(undo);
        // The countdown runs across the toast's own bottom, not a bar under
        // it, stepped by one timer instead of a translation animation.
        Border line = new()
        {
            Height = 3,
            CornerRadius = new CornerRadius(1.5),
            Background = ShopKit.Fixed(0xFFDC7A),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Pinned to the toast's own bottom edge, inset from both sides.
        Grid lineRoom = new()
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(14, 0, 14, 5),
            IsHitTestVisible = false,
        };
        // lineRoom stretches across the toast minus its 14-unit side insets. The line is
        // left-aligned inside it, so it shrinks toward the left edge.
        lineRoom.Children.Add(line);
        Grid composite = new();
        composite.Children.Add(row);
        composite.Children.Add(lineRoom);
        // The z translation of 24 is what gives the ThemeShadow its depth.
        Border bar = new()
        {
            CornerRadius = new CornerRadius(20),
            Background = ShopKit.Fixed(0x1F1838),
            Child = composite,
            MaxWidth = 520,
            Margin = new Thickness(16, 0, 16, 12),
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0, 0, 24),
        };
        AutomationProperties.SetName(bar, ResetWords.UndoText);
        // An assertive live setting makes screen readers announce the toast as soon as it appears.
        AutomationProperties.SetLiveSetting(bar, AutomationLiveSetting.Assertive);
        Microsoft.UI.Dispatching.DispatcherQueueTimer arc = bar.DispatcherQueue.CreateTimer();
        // At 33 ms the timer ticks about thirty times a second.
        arc.Interval = TimeSpan.FromMilliseconds(33);
        arc.Tick += (_, _) =>
        {
            // The fraction is the time left divided by the total. For example, with total 5 and
            // until 2 s away, it is 0.4. Clamping keeps it between 0 and 1 once the deadline
            // passes or if until starts beyond the total.
            double fraction = Math.Clamp((until - DateTimeOffset.Now).TotalSeconds / total, 0, 1);
            // The width is rebuilt from lineRoom's current ActualWidth on every tick, so resizing
            // is picked up. For example, with a 492-unit room and a fraction of 0.4, the line is
            // 196.8 wide.
            line.Width = Math.Max(0, lineRoom.ActualWidth * fraction);
            // When the fraction reaches 0 the line has width 0 and the timer stops for good.
            if (fraction <= 0)
            {
                arc.Stop();
            }
        };
        // The timer runs only while the toast is in the tree. Loading it again restarts the timer,
        // and because the fraction is recomputed from until, the line resumes at the real
        // remaining time.
        bar.Loaded += (_, _) => arc.Start();
        bar.Unloaded += (_, _) => arc.Stop();
        return bar;
    }

    /// <summary>
    /// The celebration spark burst: eight sparks, stars alternating with dots,
    /// flying out from the centre. ~800ms.
    /// </summary>
    public static FrameworkElement Sparks(double radius = 90)
    {
        // A zero-size canvas centred in its parent puts the canvas origin at the parent's centre,
        // and every spark flies out from that point.
        Canvas field = new()
        {
            Width = 0, Height = 0,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The raw accessibility view keeps these decorative sparks out of what screen readers
        // read.
        AutomationProperties.SetAccessibilityView(field, AccessibilityView.Raw);
        Storyboard story = new();
        for (int i = 0; i < 8; i++)
        {
            // Angles step by 45 degrees starting at -90. Spark 0 flies straight up, because
            // negative y is up, spark 2 flies right, spark 4 down and spark 6 left.
            double angle = (i * 45 - 90) * Math.PI / 180;
            bool star = i % 2 == 0;
            FrameworkElement spark = star
                ? ShopKit.Glyph("\uE735", 16,
                    ShopKit.Fixed(0xFFDC7A), true)
                : new Ellipse
                {
                    Width = 6, Height = 6,
                    Fill = ShopKit.Fixed(0xC4B6FB),
                };
            // The scale centre is half the spark's size, 8 for the 16-unit glyph and 3 for the
            // 6-unit dot. The canvas offsets below then centre each spark on the origin.
            CompositeTransform transform = new()
            {
                CenterX = star ? 8 : 3, CenterY = star ? 8 : 3,
                ScaleX = 0.4, ScaleY = 0.4,
            };
            spark.RenderTransform = transform;
            // Sparks start invisible so nothing shows before the storyboard begins.
            spark.Opacity = 0;
            Canvas.SetLeft(spark, star ? -8 : -3);
            Canvas.SetTop(spark, star ? -8 : -3);
            field.Children.Add(spark);
            void anim(string property, double from, double to, double begin,
                double seconds, DependencyObject target)
            {
                DoubleAnimation d = new()
                {
                    From = from, To = to,
                    BeginTime = TimeSpan.FromSeconds(begin),
                    Duration = TimeSpan.FromSeconds(seconds),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                };
                Storyboard.SetTarget(d, target);
                Storyboard.SetTargetProperty(d, property);
                story.Children.Add(d);
            }
            // Each spark travels from a quarter of the radius to the full radius over 0.7 s. For
            // example, with radius 90, spark 2 moves along x from 22.5 to 90 and stays at 0 on y.
            anim("TranslateX", Math.Cos(angle) * radius * 0.25,
                Math.Cos(angle) * radius, 0, 0.7, transform);
            anim("TranslateY", Math.Sin(angle) * radius * 0.25,
                Math.Sin(angle) * radius, 0, 0.7, transform);
            void keys(string property, DependencyObject target,
                params (double T, double V)[] frames)
            {
                DoubleAnimationUsingKeyFrames d = new();
                foreach ((double t, double v) in frames)
                {
                    d.KeyFrames.Add(new LinearDoubleKeyFrame
                    {
                        KeyTime = TimeSpan.FromSeconds(t), Value = v,
                    });
                }
                Storyboard.SetTarget(d, target);
                Storyboard.SetTargetProperty(d, property);
                story.Children.Add(d);
            }
            // Both scales grow from 0.4 to 1.2 by 0.3 s, then shrink to 0.6 by 0.8 s.
            keys("ScaleX", transform, (0, 0.4), (0.3, 1.2), (0.8, 0.6));
            keys("ScaleY", transform, (0, 0.4), (0.3, 1.2), (0.8, 0.6));
            // The spark fades in over 50 ms, holds until 0.4 s and is gone by 0.8 s. Since the
            // storyboard holds its end values, the sparks stay invisible after it finishes.
            keys("Opacity", spark, (0, 0), (0.05, 1), (0.4, 1), (0.8, 0));
        }
        // The storyboard begins on every Loaded, so re-adding the canvas replays the burst.
        field.Loaded += (_, _) => story.Begin();
        return field;
    }
}
