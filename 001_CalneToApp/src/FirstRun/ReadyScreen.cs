/*
 * Shows a first-run checklist whose rows, progress fill and shield pose are all recomputed in Tick
 * from the watcher's current status. The constructor builds the shield button, the title and one
 * ReadyRowView per item of a ReadyRun. Tick runs from a 200 ms dispatcher timer and from
 * Frames.Follow; each call reads fresh states into the run, takes a frame, and pushes it to the
 * rows and shield. Fields shared across ticks (_fill, _sealedAt, _failedAt, _failedShown, _done)
 * make the fill ease, the announcements fire once and the finished callback queue only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Setup;

namespace CalneTo.App.FirstRun;

/// <summary>
/// Almost there: a board of what is being switched on, updated as each item becomes
/// true. Once everything is, the tour opens. Until then only the Fix button leaves
/// this screen.
/// </summary>
public sealed class ReadyScreen : UserControl, IFirstRunScreen
{
    public Action? Default => null;

    readonly ProtectionWatcher _watcher;
    readonly Action _finished;
    readonly Action _fix;
    /// <summary>
    /// Built once from ReadyBoard.Items(); its Items order is the order of _rows, and Tick pairs
    /// them by index.
    /// </summary>
    readonly ReadyRun _run = new(ReadyBoard.Items(), DateTimeOffset.Now);
    readonly TextBlock _title;
    readonly TextBlock _line;
    readonly ShieldView _shield = new();
    /// <summary>
    /// Parallel to _run.Items: _rows[i] always shows _run.Items[i].
    /// </summary>
    readonly List<ReadyRowView> _rows = [];
    /// <summary>
    /// Frames.Now at construction; row entrance motion is timed from here.
    /// </summary>
    readonly double _born = Frames.Now;
    /// <summary>
    /// Time of the previous Tick, so the fill step depends on real elapsed time and not on how
    /// often Tick runs.
    /// </summary>
    double _lastFrame = Frames.Now;
    /// <summary>
    /// Displayed fill from 0 to 1, easing toward the fraction of rows that are On.
    /// </summary>
    double _fill;
    /// <summary>
    /// Frames.Now when the frame first reported Sealed; null until then and never cleared.
    /// </summary>
    double? _sealedAt;
    /// <summary>
    /// Frames.Now when the current failure began; null while nothing has failed.
    /// </summary>
    double? _failedAt;
    /// <summary>
    /// Keeps the finished callback from being queued more than once.
    /// </summary>
    bool _done;
    /// <summary>
    /// Failure state last written to the title and line, so they change and announce only on a
    /// transition.
    /// </summary>
    bool _failedShown;

    public ReadyScreen(ProtectionWatcher watcher, Action finished, Action fix)
    {
        _watcher = watcher;
        _finished = finished;
        _fix = fix;

        // Tapping the shield hurries the run along.
        var hurry = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = _shield,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(hurry, SetupWords.HurryLabel);
        hurry.Click += (_, _) => _run.Hurry();

        _title = Kit.Fredoka(SetupWords.Ready, 30, "SXTextBrush");
        _title.TextAlignment = TextAlignment.Center;
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);
        _line = Pieces.Line(SetupWords.ReadyLine, 17);

        var cap = new StackPanel { Width = 300, Spacing = 18 };
        cap.Children.Add(hurry);
        cap.Children.Add(new StackPanel { Spacing = 6, Children = { _title, _line } });

        var column = new StackPanel { Spacing = 6, MaxWidth = 480, MinWidth = 360, VerticalAlignment = VerticalAlignment.Center };
        foreach (var item in _run.Items)
        {
            // Every row's Fix button calls the screen's single fix callback.
            var line = new ReadyRowView(item, () => _fix());
            _rows.Add(line);
            column.Children.Add(line);
        }

        var room = new Grid();
        room.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(56, 32, 56, 32),
            Children = { cap, column }
        });

        // The room is kept at least the size of the viewport so its content stays
        // centred, and scrolls once the window is smaller than the board.
        var scroll = new ScrollViewer
        {
            Content = room,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto
        };
        scroll.SizeChanged += (_, _) =>
        {
            room.MinHeight = scroll.ActualHeight;
            room.MinWidth = scroll.ActualWidth;
        };
        Content = scroll;

        // This timer keeps Tick running every 200 ms while the screen is loaded, independently of
        // the Frames.Follow call below.
        var steps = DispatcherQueue.GetForCurrentThread().CreateTimer();
        steps.Interval = TimeSpan.FromMilliseconds(200);
        steps.Tick += (_, _) => Tick(Frames.Now);

        // While visible the watcher is hurried and asked to refresh, and the timer runs; Unloaded
        // undoes both. RefreshAsync is not awaited.
        Loaded += (_, _) => { _watcher.Hurry(true); _watcher.RefreshAsync(); steps.Start(); };
        Unloaded += (_, _) => { _watcher.Hurry(false); steps.Stop(); };

        Frames.Follow(this, Tick);
    }

    void Tick(double now)
    {
        var at = DateTimeOffset.Now;
        // States are read fresh on every tick, combining watcher status, what was asked, and the
        // installed app info.
        var states = ReadyBoard.States(_watcher.Status, _watcher.Asked, AppInfo.Installed);

        // Read must come before Frame so the frame reflects the states just recorded at the same
        // instant.
        _run.Read(states, at);
        var frame = _run.Frame(states, at);
        var step = Frames.ReduceMotion;
        // Fraction of items On; with 2 of 3 on this is 0.667. Max(1, …) avoids dividing by zero on
        // an empty list.
        var settled = _run.Items.Count(i => frame.Row(i) == ReadyRow.On) /
            (double)Math.Max(1, _run.Items.Count);
        // Per-tick step: 70 ms elapsed with 3 items gives 70/350/3 ≈ 0.067, so one item's share
        // (1/3) takes 350 ms to fill.
        var rise = (now - _lastFrame) / 350 / Math.Max(_run.Items.Count, 1);
        _lastFrame = now;
        // Reduced motion jumps straight to the target; otherwise the fill moves toward it, up or
        // down, clamped so it never overshoots.
        _fill = step ? settled :
            _fill < settled ? Math.Min(settled, _fill + rise) : Math.Max(settled, _fill - rise);

        for (int i = 0; i < _rows.Count; i++)
        {
            var line = _rows[i];
            line.Show(frame.Row(_run.Items[i]));
            // Under reduced motion rows are fully opaque with no offset; otherwise RowIn staggers
            // them by index and time since construction.
            var (emerge, lift) = step
                ? (1, 0)
                : SetupMotion.RowIn(i, now - _born);
            line.Opacity = emerge;
            line.Lift.Y = lift;
        }

        bool failed = frame.Failed.Count > 0;
        // Only the first sealed frame records the time and speaks the announcement.
        if (frame.Sealed && _sealedAt is null)
        {
            _sealedAt = now;
            Announce.Polite(this, SetupWords.OnGuardSpoken);
        }
        if (failed && _failedAt is null) _failedAt = now;
        // Clearing on recovery makes the shiver start from zero the next time something fails.
        if (!failed) _failedAt = null;

        // Title, line and spoken notice change only when the failure state flips, not on every
        // tick.
        if (failed != _failedShown)
        {
            _failedShown = failed;
            _title.Text = failed ? SetupWords.AlmostReady : SetupWords.Ready;
            _line.Text = failed ? SetupWords.AlmostLine : SetupWords.ReadyLine;
            if (failed) Announce.Polite(this, SetupWords.AlmostLine);
        }

        // Null before sealing; under reduced motion a fixed large age is passed instead of real
        // elapsed time.
        double? age = _sealedAt is { } a ? (step ? 100000 : now - a) : null;
        var pose = SetupMotion.SealFrame(age);
        // SealFrame's fill is overridden with the eased fill computed above.
        pose.Fill = _fill;
        if (failed)
        {
            pose.Face = EmberMood.Worried;
            pose.Gesture = EmberPose.Stop;
            // No shake under reduced motion or without a failure start time.
            pose.Shake = _failedAt is { } f && !step ? SetupMotion.FailShiver(now - f) : 0;
        }
        _shield.Show(pose);

        // Finished can stay true across ticks; _done limits the hand-over to one.
        if (frame.Finished && !_done)
        {
            _done = true;
            // Not inside this tick: the tour must not be able to throw into it.
            DispatcherQueue.TryEnqueue(() => _finished());
        }
    }
}

/// <summary>
/// One board line: a tile with the item's glyph, its label, and a mark for its state
/// (a popping tick when on, dots while switching on, a Fix button when it failed).
/// </summary>
public sealed class ReadyRowView : Grid
{
    readonly ReadyItem _item;
    readonly Action _fix;
    readonly TextBlock _label;
    readonly Border _tile = new() { Width = 36, Height = 36, CornerRadius = new CornerRadius(11) };
    readonly Grid _mark = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Null until the first Show, so the constructor's Show(Waiting) always builds the row.
    /// </summary>
    ReadyRow? _shown;

    /// <summary>
    /// Applied as the render transform; ReadyScreen sets its Y to slide the row in.
    /// </summary>
    public TranslateTransform Lift { get; } = new();

    public ReadyRowView(ReadyItem item, Action fix)
    {
        _item = item;
        _fix = fix;
        MinHeight = 46;
        Padding = new Thickness(0, 3, 0, 3);
        ColumnSpacing = 12;
        RenderTransform = Lift;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Children.Add(_tile);

        _label = Kit.Nunito("", 15, FontWeights.Black, "SXTextBrush", true);
        _label.VerticalAlignment = VerticalAlignment.Center;
        SetColumn(_label, 1);
        Children.Add(_label);
        SetColumn(_mark, 2);
        Children.Add(_mark);
        Show(ReadyRow.Waiting);
    }

    public void Show(ReadyRow row)
    {
        // Tick calls Show on every row each tick; this early return keeps the tick pop tween and
        // Fix button from being rebuilt and restarted.
        if (_shown == row) return;
        _shown = row;

        var (tint, ink) = row switch
        {
            ReadyRow.On => ("SXLeafTintBrush", "SXLeafInkBrush"),
            ReadyRow.Working => ("SXBrandTintBrush", "SXBrandInkBrush"),
            ReadyRow.Failed => ("SXCoralTintBrush", "SXCoralInkBrush"),
            _ => ("SXSunkBrush", "SXText3Brush"),
        };
        _tile.Background = Theme.Get(tint);
        // The shield item gets its own glyph and every other item shares one; the glyph is
        // recreated on each state change to take the new ink.
        var glyph = Pieces.Glyph(_item == ReadyItem.AdultSites ? "\uEA18" : "\uED1A", 15, Theme.Get(ink));
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        _tile.Child = glyph;
        _label.Text = SetupWords.ReadyLabel(_item, row == ReadyRow.Failed);
        _label.Foreground = Theme.Get(row == ReadyRow.Failed ? "SXCoralInkBrush" :
            row == ReadyRow.Waiting ? "SXText3Brush" : "SXTextBrush");

        // The state mark is rebuilt from scratch for each new state.
        _mark.Children.Clear();
        switch (row)
        {
            case ReadyRow.On:
                var tick = new Grid { Width = 28, Height = 28 };
                tick.Children.Add(new Ellipse { Fill = Theme.Get("SXLeafBrush") });
                var mark = Pieces.Glyph("\uE73E", 12, new SolidColorBrush(Colors.White));
                mark.HorizontalAlignment = HorizontalAlignment.Center;
                mark.VerticalAlignment = VerticalAlignment.Center;
                tick.Children.Add(mark);

                var pop = new ScaleTransform { CenterX = 14, CenterY = 14 };
                tick.RenderTransform = pop;
                Tween.Run(420, Curve.Pop, p =>
                {
                    // Scale grows from 0.4 to 1 and opacity reaches 1 at p = 2/3; at p = 0.5 scale
                    // is 0.7 and opacity 0.75.
                    pop.ScaleX = pop.ScaleY = 0.4 + 0.6 * p;
                    tick.Opacity = Math.Min(1, p * 1.5);
                });
                _mark.Children.Add(tick);
                break;

            case ReadyRow.Working:
                var hold = new Grid { Width = 28, Height = 28 };
                hold.Children.Add(new Ellipse { Stroke = Theme.Get("SXBrandTintBrush"), StrokeThickness = 2 });
                hold.Children.Add(Dots.Make(5, 2.5));
                _mark.Children.Add(hold);
                break;

            case ReadyRow.Failed:
                // Failed rows replace the mark with a button that runs the shared fix callback.
                var fixButton = Kit.Primary(SetupWords.Fix, (_, _) => _fix());
                fixButton.MinHeight = 32;
                fixButton.Padding = new Thickness(16, 4, 16, 4);
                _mark.Children.Add(fixButton);
                break;

            default:
                _mark.Children.Add(new Ellipse { Width = 28, Height = 28,
                    Stroke = Theme.Get("SXLineBrush"), StrokeThickness = 2 });
                break;
        }

        // The accessible name repeats the label and adds a spoken state for On and Working; Failed
        // and Waiting rely on the label text alone.
        AutomationProperties.SetName(this, _label.Text + row switch
        {
            ReadyRow.On => ", " + Lang.T("On"),
            ReadyRow.Working => ", " + Lang.T("Switching on"),
            _ => ""
        });
    }
}
