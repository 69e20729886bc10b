/*
 * How the helper is switched on, in two beats: Ember blocking what comes at the browser, then
 * Ember guarding as the days grow; the words said one after another and then the beat's title.
 * HelpPlay times a beat; every frame Frames.Follow hands the clock to Draw, which reads
 * HelpPlay's frame and shown words. GoTo moves to another beat through HelpPlay.Next. When a beat
 * starts, its sentences are set as SaidLines and Played is told its playback so the foot's button can fill as the words go.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;

namespace CalneTo.App.FirstRun;

/// <summary>The two-beat helper story, drawn frame by frame.</summary>
public sealed class HelpScene : UserControl
{
    private readonly IReadOnlyList<HelpWords> _words;
    private readonly ReadingBox _reading;
    private readonly Action<BeatPlayback> _played;
    private readonly HashSet<HelpBeat> _saidFirst = [];
    private readonly Canvas _stage = new() { Width = 360, Height = 356 };
    private readonly Ellipse _back = new() { Width = 170, Height = 140 };
    private readonly Ellipse _body = new() { Width = 150, Height = 124 };
    private readonly Rectangle _wash = new() { Width = 360, Height = 356, RadiusX = 28, RadiusY = 28 };
    private readonly EmberView _ember = new(110, EmberMood.Proud);
    private SaidLines _said = new([], 20) { Width = 360 };
    private readonly TextBlock _heading = Kit.Text("", "SXTitle");
    private HelpPlay _play;

    public HelpScene(double scale, IReadOnlyList<HelpWords> words, ReadingBox reading, Action<BeatPlayback> played,
        HelpBeat beat, HelpBeat? playFrom)
    {
        (_words, _reading, _played) = (words, reading, played);
        _heading.TextWrapping = TextWrapping.Wrap;
        _heading.Width = 360;
        _stage.Children.Add(_wash);
        Put(_back, 60, 40); Put(_body, 70, 48); Put(_ember, 250, 80);
        Put(_said, 16, 200); Put(_heading, 16, 250);
        Content = _stage;
        _play = HelpPlay.First(beat, words, reading.Pace, _saidFirst, Frames.Now, playFrom);
        Tell();
        Frames.Follow(this, Draw);
    }

    private void Put(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x); Canvas.SetTop(e, y);
        _stage.Children.Add(e);
    }

    /// <summary>Moves the story to <paramref name="beat"/> from wherever it stands now.</summary>
    public void GoTo(HelpBeat beat)
    {
        double now = Frames.Now;
        var pace = _reading.Pace;
        _play = _play.Next(beat, _words, _play.Now(now - _play.Start), ref pace, _saidFirst, now);
        _reading.Pace = pace;
        Tell();
    }

    // The foot hears how long this beat's words run; the beat's sentences are set as said lines.
    private void Tell()
    {
        _stage.Children.Remove(_said);
        _said = new SaidLines(_play.Times.Said, 20) { Width = 360 };
        Put(_said, 16, 200);
        _played(Frames.ReduceMotion ? BeatPlayback.Done : new BeatPlayback(_play.Start, _play.Times.End));
    }

    private void Draw(double clock)
    {
        double n = Frames.ReduceMotion ? _play.Times.End : _play.Now(clock - _play.Start);
        var frame = _play.Kip(n);
        // The shield in front of Ember fills as it rises; the wash follows the browser's glow.
        _back.Fill = Theme.Get("SXBrandTintBrush");
        _back.Opacity = Math.Clamp(frame.Shield, 0, 1);
        _body.Fill = Theme.Get("SXLeafTintBrush");
        _body.Opacity = Math.Clamp(frame.Grass, 0, 1);
        _wash.Fill = Theme.Get("SXSunkBrush");
        _wash.Opacity = Math.Clamp(frame.Browser, 0, 1);
        Canvas.SetLeft(_ember, frame.KipX);
        _ember.Mood = frame.Face;
        _ember.Pose = frame.Gesture;
        _said.Show(n);
        _heading.Text = n >= _play.Title.At ? _play.Title.Text : "";
    }
}
