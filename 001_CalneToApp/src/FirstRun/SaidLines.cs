/*
 * Sets spoken sentences as word chunks, each a TextBlock inside a clipped Border, laid out by a
 * CentredFlow under one line-wide TranslateTransform. SaidLines stacks its lines in one grid cell
 * over invisible reserve texts. Its Show turns one shared clock into each line's start-relative
 * time and exit share.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using System.Linq;

namespace CalneTo.App.FirstRun;

/// One of the turn's said lines: chunked words, each chunk clipped to its own line box
/// like a mask.
public sealed class SaidLine : Grid
{
    private static readonly Ease Reveal = new(.2, .8, .2, 1);
    private static readonly Ease Leave = new(.4, 0, 1, 1);
    private const double RiseShare = .62, FadeShare = .55, ExitRise = 10;

    private readonly (Border mask, TextBlock text, TranslateTransform slide)[] _chunks;
    private readonly TranslateTransform _exit = new();
    private readonly SaidPace _pace;

    public SaidLine(string text, double size, SaidPace pace = SaidPace.Brisk)
    {
        _pace = pace;
        var flow = new CentredFlow { Spacing = size * .26 };
        _chunks = [.. SaidTiming.Chunks(text).Select(chunk =>
        {
            var slide = new TranslateTransform();
            var words = new TextBlock
            {
                Text = chunk.TrimEnd(),
                FontFamily = (FontFamily)Application.Current.Resources["SXDisplayFont"],
                FontWeight = FontWeights.SemiBold,
                FontSize = size,
                Foreground = Theme.Get("SXTextBrush"),
                RenderTransform = slide,
                IsTextScaleFactorEnabled = false,
            };
            // The clip is the mask: the slide travels outside this box.
            var mask = new Border { Child = words };
            // The clip is rebuilt on every size change so it matches the box. It reaches 2 units
            // past each side so glyph edges aren't shaved, but it is exact top and bottom, so slid
            // words outside the box stay hidden.
            mask.SizeChanged += (_, e) => mask.Clip = new RectangleGeometry { Rect = new(-2, 0, e.NewSize.Width + 4, e.NewSize.Height) };
            flow.Children.Add(mask);
            return (mask, words, slide);
        })];
        Children.Add(flow);
        RenderTransform = _exit;
        AutomationProperties.SetName(this, text);   // one named element, not the chunks
    }

    /// <summary>
    /// Draws the line at a time from its start: each chunk, one stagger after the one before,
    /// rises out of its mask and fades in; null shows it whole, a time before 0 hides it. The
    /// exit share (0..1) lifts the whole line away and fades it out.
    /// </summary>
    public void Show(double? since, double exit)
    {
        for (int i = 0; i < _chunks.Length; i++)
        {
            var (mask, words, slide) = _chunks[i];
            // The share of this chunk's own rise that has passed.
            double p = since is not { } t ? 1 : System.Math.Clamp((t - i * _pace.StaggerMs()) / _pace.WordMs(), 0, 1);
            slide.Y = (1 - Reveal.At(System.Math.Min(p / RiseShare, 1))) * mask.ActualHeight;
            words.Opacity = System.Math.Min(p / FadeShare, 1);
        }
        double gone = Leave.At(exit);
        _exit.Y = -ExitRise * gone;
        Opacity = 1 - gone;
    }
}

/// A whole said sentence set on one grid: hidden reserves keep the block the height of
/// the sentences they hold.
public sealed class SaidLines : Grid
{
    private readonly System.Collections.Generic.IReadOnlyList<Said> _said;
    private readonly SaidLine[] _lines;

    public SaidLines(System.Collections.Generic.IReadOnlyList<Said> said, double size, System.Collections.Generic.IReadOnlyList<string>? reserve = null)
    {
        _said = said;
        // Reserves first (opacity 0), so the block has its full height from the first frame.
        foreach (var r in reserve ?? [])
            Children.Add(new TextBlock { Text = r, FontFamily = (FontFamily)Application.Current.Resources["SXDisplayFont"], FontWeight = FontWeights.SemiBold, FontSize = size, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Opacity = 0, IsHitTestVisible = false, IsTextScaleFactorEnabled = false });
        _lines = [.. said.Select(s => new SaidLine(s.Text, size))];
        foreach (var line in _lines) Children.Add(line);
        AutomationProperties.SetName(this, string.Join(" ", said.Select(s => s.Text)));
        AutomationProperties.SetHeadingLevel(this, AutomationHeadingLevel.Level1);
        // Show(null) puts the lines in their frozen state before the first tick.
        Show(null);
    }

    public void Show(double? time)
    {
        bool frozen = time is null || Frames.ReduceMotion;
        for (int i = 0; i < _said.Count; i++)
        {
            var s = _said[i];
            if (frozen) _lines[i].Show(i == _said.Count - 1 && s.Until is null ? null : -1.0, 0);
            else _lines[i].Show(time - s.At, s.Until is { } until ? System.Math.Clamp((time.Value - until) / SayTimes.Exit, 0, 1) : 0);
        }
    }
}
