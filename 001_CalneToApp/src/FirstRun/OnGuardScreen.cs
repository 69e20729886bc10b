/*
 * Builds the on-guard first-run screen, with a spark hero, a title, a streak area, an optional
 * tomorrow line and a continue button. The constructor draws the first streak reading. If a later
 * task is given, the screen awaits it and redraws with its answer, replacing whatever is shown. A
 * per-frame Tick, registered through Frames.Follow, stages each piece's rise and refreshes the
 * clock text while a Clock reading is on screen.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Languages;

namespace CalneTo.App.FirstRun;

/// <summary>The clock, the day count, a note line, or nothing yet.</summary>
public abstract record OnGuardStreak
{
    public sealed record Clock(DateTimeOffset Start, string Caption) : OnGuardStreak;

    public sealed record Day(string Figure, string Caption) : OnGuardStreak;

    public sealed record Note(string Line) : OnGuardStreak;

    /// <summary>
    /// Waiting carries no data; ShowStreak adds an empty box for it, so the streak area stays
    /// blank.
    /// </summary>
    public sealed record Waiting : OnGuardStreak;
}

/// <summary>"I'm on guard." — how long the streak has been running. A later answer, when
/// given, replaces the first reading.</summary>
public sealed class OnGuardScreen : UserControl, IFirstRunScreen
{
    private readonly Action _continue;
    private readonly SparkLanding _hero = new(1.3);
    private readonly StackPanel _title;
    private readonly Grid _streak = new();
    private readonly TextBlock? _tomorrow;
    private readonly Button _button;
    private readonly double _born;
    private readonly bool _celebrate;
    private TextBlock? _clock;
    private DateTimeOffset? _clockStart;

    public OnGuardScreen(OnGuardStreak streak, bool tomorrow, bool celebrate,
        Task<OnGuardStreak>? later, Action carryOn)
    {
        _continue = carryOn;
        // Reduced motion turns the celebration off even when the caller asked for it.
        _celebrate = celebrate && !Frames.ReduceMotion;
        // Without a celebration the start time is pushed 100000 back, so Tick sees a large t from
        // the first frame rather than starting at zero.
        _born = _celebrate ? Frames.Now : Frames.Now - 100000;

        _title = Pieces.Words(OnGuardWords.OnGuard, null);
        var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(_title);
        _streak.Margin = new Thickness(0, 10, 0, 0);
        content.Children.Add(_streak);
        if (tomorrow)
        {
            _tomorrow = Pieces.Line(OnGuardWords.Tomorrow, 17);
            _tomorrow.Margin = new Thickness(0, 14, 0, 0);
            content.Children.Add(_tomorrow);
        }
        _button = Pieces.MomentButton(FirstRunWords.Continue, carryOn, returnKey: true);
        Content = new CentredMoment(_hero, content, _button);

        ShowStreak(streak);
        // The later task runs without being awaited here; its answer replaces the first reading
        // whenever it arrives.
        if (later is not null) _ = Finish(later);
        Frames.Follow(this, Tick);
    }

    public Action Default => _continue;

    private async Task Finish(Task<OnGuardStreak> later)
    {
        var answer = await later;
        // The redraw is queued on the control's DispatcherQueue, so ShowStreak touches the
        // elements from that queue's thread.
        DispatcherQueue.TryEnqueue(() => ShowStreak(answer));
    }

    private void ShowStreak(OnGuardStreak streak)
    {
        // Clearing the clock fields first stops Tick from updating a clock that a Day, Note or
        // Waiting reading has replaced.
        _streak.Children.Clear();
        _clock = null;
        _clockStart = null;
        var box = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
        switch (streak)
        {
            case OnGuardStreak.Clock clock:
                _clockStart = clock.Start;
                // The text is set straight away from the elapsed milliseconds, so the clock has a
                // value before the next Tick.
                _clock = Kit.Fredoka(SetupMotion.ClockText((DateTimeOffset.Now - clock.Start).TotalMilliseconds),
                    46, "SXTextBrush");
                _clock.HorizontalAlignment = HorizontalAlignment.Center;
                box.Children.Add(_clock);
                box.Children.Add(Pieces.Note(clock.Caption, "SXText3Brush"));
                break;
            case OnGuardStreak.Day day:
                var figure = Kit.Fredoka(day.Figure, 56, "SXTextBrush");
                figure.HorizontalAlignment = HorizontalAlignment.Center;
                box.Children.Add(figure);
                box.Children.Add(Pieces.Note(day.Caption, "SXText3Brush"));
                break;
            case OnGuardStreak.Note note:
                var line = Pieces.Note(note.Line, "SXText3Brush");
                line.MaxWidth = 320;
                box.Children.Add(line);
                break;
        }
        _streak.Children.Add(box);
        // Each new reading fades in over 250 ms, with its opacity following the tween's progress
        // p.
        Tween.Run(250, Curve.Std, p => box.Opacity = p);
    }

    private void Tick(double now)
    {
        // t is the time since construction, in the same units as Frames.Now.
        var t = now - _born;
        _hero.Show(SetupMotion.SparkAt(t));
        Rise(_title, SetupMotion.GuardRise(0, t));
        Rise(_streak, SetupMotion.GuardRise(1, t));
        // The tomorrow line and the button share stage 3, so they rise together.
        if (_tomorrow is not null) Rise(_tomorrow, SetupMotion.GuardRise(3, t));
        Rise(_button, SetupMotion.GuardRise(3, t));
        // Both fields are checked, and ShowStreak always sets or clears them together.
        if (_clock is not null && _clockStart is { } start)
        {
            var elapsed = DateTimeOffset.Now - start;
            _clock.Text = SetupMotion.ClockText(elapsed.TotalMilliseconds);
            // The int cast truncates to whole minutes, so 125 seconds is read out as 2 minutes.
            AutomationProperties.SetName(_clock, Lang.F("Streak running for {0} minutes", (int)elapsed.TotalMinutes));
        }
    }

    /// <summary>
    /// At p = 0 the element is invisible and 10 units low; at p = 0.5 it has opacity 0.5 and Y = 5;
    /// at p = 1 it is fully shown at rest. An existing TranslateTransform is reused, so frames
    /// after the first don't allocate one.
    /// </summary>
    private static void Rise(FrameworkElement e, double p)
    {
        e.Opacity = p;
        if (e.RenderTransform is not TranslateTransform slide)
            e.RenderTransform = slide = new TranslateTransform();
        slide.Y = 10 * (1 - p);
    }
}

/// <summary>Every sentence of the on-guard moment.</summary>
public static class OnGuardWords
{
    public static string OnGuard => Lang.T("I’m on guard.");
    public static string SparkLit => Lang.T("Spark lit");
    public static string Tomorrow => Lang.T("Come back tomorrow: I start to flicker on Day 1.");
    public static string BringingBack => Lang.T("Bringing your streak back…");
    public static string CarriesOn => Lang.T("Welcome back. Your streak carries on.");
    public static string BringLater => Lang.T("I’ll bring your streak back as soon as I can reach your account.");
    /// <summary>
    /// The start is shown in local time using the current culture's short-time pattern "t".
    /// </summary>
    public static string Started(DateTimeOffset start) =>
        Lang.F("Your streak started · Today, {0}", start.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture));
}
