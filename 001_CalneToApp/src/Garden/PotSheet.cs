/*
 * Builds the sheet for one pot as a vertical stack: a plot holding a glow, a ring, the plant, the
 * pot, a burst of pieces and an optional ribbon, then a heading, a growth line with its caption,
 * and a row of number tiles. Every animated piece is placed by Draw from a single elapsed time in
 * milliseconds, so any frame can be rebuilt from the clock alone. Loaded calls Start, which hooks
 * CompositionTarget.Rendering; Tick then redraws each frame until 14000 ms, unhooks and draws the
 * settled frame, and Unloaded unhooks as well. A size change redraws at the current time because
 * all placement in the plot depends on its width and height.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
using CalneTo.Core.Garden;
using Windows.UI;

namespace CalneTo.App.Garden;

/// <summary>
/// The day behind one planted pot, opened by tapping it: the plant that day
/// earned, a ribbon for a marked pot, its date line, how it grew and its numbers.
/// </summary>
internal sealed class PotSheet : StackPanel
{
    private readonly PotDetail _detail;
    /// <summary>
    /// The height is fixed, while the width comes from layout; both reach _width and _height through
    /// SizeChanged.
    /// </summary>
    private readonly Grid _plot = new() { Height = 214, CornerRadius = new(26) };
    private readonly Canvas _stage = new() { IsHitTestVisible = false };
    private readonly Ellipse _glow = new() { IsHitTestVisible = false };
    private readonly Ellipse _ring = new() { IsHitTestVisible = false, Opacity = 0 };
    private readonly Canvas _plant;
    private readonly Canvas _pot;
    private readonly Canvas _burst = new() { IsHitTestVisible = false };
    private readonly FrameworkElement? _ribbon;
    private readonly CompositeTransform _plantMove = new();
    private readonly CompositeTransform _potPlace = new();
    private readonly CompositeTransform _ribbonMove = new() { CenterX = 12, CenterY = 11 };
    private readonly GrowthLine _line;
    private readonly FrameworkElement _caption;
    private readonly List<FrameworkElement> _facts = [];
    /// <summary>
    /// A palette chosen once per mark, with light and dark pairs for the plot, glow colours for
    /// each theme, the ring colour, and the burst colours together with whether some burst pieces
    /// are drawn as sparkles.
    /// </summary>
    private readonly (uint Plot, uint PlotDark, uint Border, uint BorderDark, uint Glow, uint GlowDark, uint Ring,
        (uint[] Hues, bool Sparkle) Bits) _hue;
    /// <summary>
    /// The start instant for Time, read only while _running is true.
    /// </summary>
    private DateTime _opened;
    private bool _running;
    /// <summary>
    /// These stay zero until the first SizeChanged, and Draw skips the plot art while either is
    /// zero.
    /// </summary>
    private double _width, _height;

    public PotSheet(PotDetail detail, DateTimeOffset now, CultureInfo culture)
    {
        _detail = detail;
        Spacing = 16;
        string days = GardenWords.Days(detail.Days, culture);
        string plant = GardenWords.Plant(detail.Stage);
        // A pot with no End is still open, so it shows a "since" line built from its start date
        // instead of a range.
        string range = detail.End is { } end
            ? GardenWords.Range(detail.Start, end, now, culture)
            : GardenWords.SheetSince(GardenWords.Date(detail.Start, now, culture));

        // The default arm covers a null Mark as well as any mark not listed.
        _hue = detail.Mark switch
        {
            PotMark.Now => (0xF3F0FFu, 0x202023u, 0xE7E1FDu, 0x37363Cu, 0xC8BBFFu, 0xA08CF3u, 0xB3A1FFu,
                (new uint[] { 0x7DB82Fu, 0xB3A1FFu, 0xC4F28Cu }, false)),
            PotMark.Best => (0xFFF9E6u, 0x202023u, 0xFFF0C2u, 0x37363Cu, 0xFFDC7Au, 0xE0A21Au, 0xFFC53Du,
                (new uint[] { 0xFFC53Du, 0x7DB82Fu, 0xFFDC7Au }, true)),
            _ => (0xF3FAE6u, 0x202023u, 0xE4F4C8u, 0x37363Cu, 0xC4F28Cu, 0x6A9E25u, 0x7DB82Fu,
                (new uint[] { 0x7DB82Fu, 0xC4F28Cu, 0x6A9E25u }, false)),
        };

        _plot.Background = GardenKit.Pair(_hue.Plot, _hue.PlotDark);
        _plot.BorderBrush = GardenKit.Pair(_hue.Border, _hue.BorderDark);
        _plot.BorderThickness = new(2);

        Color glow = PlantArt.C(GardenKit.Dark ? _hue.GlowDark : _hue.Glow);
        _glow.Fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Color = glow, Offset = 0 },
                new GradientStop { Color = PlantArt.C(GardenKit.Dark ? _hue.GlowDark : _hue.Glow, 0), Offset = 1 },
            },
        };
        // The glow is 208 across, which is why Draw offsets it by 104 to centre it.
        _glow.Width = _glow.Height = 208;
        _ring.Stroke = PlantArt.Paint(_hue.Ring);

        _stage.Children.Add(_glow);
        _plot.Children.Add(_stage);
        _plot.Children.Add(GardenKit.Hill(64));

        // Children draw in the order they are added: the ring behind the plant, the pot over the
        // plant's base, and the burst on top.
        Canvas art = new() { IsHitTestVisible = false };
        art.Children.Add(_ring);
        _plant = PlantArt.Plant(detail.Stage);
        _plant.RenderTransform = _plantMove;
        art.Children.Add(_plant);
        _pot = PlantArt.Pot(detail.Mark == PotMark.Best,
            detail.Days.ToString(CultureInfo.InvariantCulture));
        _pot.RenderTransform = _potPlace;
        art.Children.Add(_pot);
        art.Children.Add(_burst);
        _plot.Children.Add(art);

        // Only a marked pot gets a ribbon; otherwise _ribbon stays null and Draw skips it.
        if (detail.Mark is { } mark)
        {
            _ribbon = GardenKit.Ribbon(mark);
            _ribbon.Margin = new(14, 14, 0, 0);
            _ribbon.RenderTransform = _ribbonMove;
            _plot.Children.Add(_ribbon);
        }

        // Redrawing at Time keeps a resize during the animation on the same frame; after the
        // animation Time is 1e6, the settled frame.
        _plot.SizeChanged += (_, e) =>
        {
            _width = e.NewSize.Width;
            _height = e.NewSize.Height;
            Draw(Time);
        };
        AutomationProperties.SetName(_plot, GardenWords.PotDescription(plant, days, range));
        Children.Add(_plot);

        StackPanel heading = new() { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Stretch };
        TextBlock eyebrow = GardenKit.Eyebrow(plant, GardenKit.B("SXLeafInkBrush"));
        eyebrow.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Children.Add(eyebrow);
        TextBlock title = GardenKit.Fredoka(days, 34, GardenKit.B("SXTextBrush"));
        title.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        heading.Children.Add(title);
        TextBlock under = GardenKit.Nunito(range, 15, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"), wrap: true);
        under.TextAlignment = TextAlignment.Center;
        under.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Children.Add(under);
        TextBlock kind = GardenKit.Lead(GardenWords.KindLine(detail));
        kind.Margin = new(8, 6, 8, 0);
        heading.Children.Add(kind);
        Children.Add(heading);

        // The stages this pot earned, then the next one if there is one.
        List<(PlantStage Stage, string Day, bool Next)> stops =
        [
            ..detail.Reached.Select(m => (m.Stage, m.Day.ToString(CultureInfo.InvariantCulture), false)),
        ];
        if (detail.Next is { } next)
        {
            stops.Add((next.Stage, next.Day.ToString(CultureInfo.InvariantCulture), true));
        }

        // The line is given the stops and the progress Along toward the next stage, or 0 when
        // there is no next stage.
        _line = new(stops, detail.Next?.Along ?? 0);
        PotMilestone? latest = detail.Reached.Count > 0 ? detail.Reached[^1] : null;
        // The caption counts down to the next stage if one exists, otherwise names the last
        // reached stage and its date, and stays empty when neither exists.
        string line = detail.Next is { } onward
            ? GardenWords.NextStage(GardenWords.Plant(onward.Stage), onward.InDays)
            : latest is { } last
                ? GardenWords.Reached(GardenWords.Plant(last.Stage), GardenWords.Date(last.At, now, culture))
                : "";
        // The ink differs: leaf ink once no next stage remains, brand ink while one is still
        // ahead.
        TextBlock caption = GardenKit.Nunito(line, 14, FontWeights.ExtraBold,
            GardenKit.B(detail.Next is null ? "SXLeafInkBrush" : "SXBrandInkBrush"), wrap: true);
        caption.TextAlignment = TextAlignment.Center;
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        _caption = caption;

        StackPanel how = new() { Spacing = 10, Margin = new(0, 4, 0, 0) };
        how.Children.Add(GardenKit.Label(GardenWords.SheetHow));
        how.Children.Add(_line);
        how.Children.Add(_caption);
        // Screen readers hear the reached plants in order, then the same sentence as the caption.
        string said = string.Join(", ", detail.Reached.Select(m => GardenWords.Plant(m.Stage)));
        AutomationProperties.SetName(_line, $"{GardenWords.SheetHow}: {said}. {line}");
        Children.Add(how);

        // Clamping before the cast keeps very large values from wrapping; for example,
        // 3,000,000,000 hours shows as 2147483647.
        int hours = (int)Math.Min(detail.Hours, int.MaxValue);
        List<Border> tiles = [GardenKit.Tile(GardenWords.Count((long)hours, culture), GardenWords.Hours(hours), 23)];
        // The rank tile appears only when Rank is 3 or less; any value above that drops the tile.
        if (detail.Rank <= 3)
        {
            tiles.Add(GardenKit.Tile(GardenWords.Rank(detail.Rank), GardenWords.RankLabel(detail), 23));
        }

        tiles.Add(GardenKit.Tile(GardenWords.Pct(detail.Share), GardenWords.ShareLabel, 23));
        // _facts keeps the tiles in display order so that Rise can stagger them.
        _facts.AddRange(tiles);
        Grid numbers = GardenKit.Tiles([.. tiles]);
        numbers.Margin = new(0, 2, 0, 0);
        Children.Add(numbers);

        // Each tile and the caption gets its own TranslateTransform, because Rise lifts only
        // elements whose transform is of that type.
        foreach (FrameworkElement row in _facts.Append(_caption))
        {
            row.RenderTransform = new TranslateTransform();
        }

        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
        // Drawing at 1e6 shows the settled frame before load, since 1e6 ms is past every step of
        // the timeline.
        Draw(1e6);
    }

    /// <summary>
    /// The time since Start in milliseconds while running; otherwise 1e6, the settled frame.
    /// </summary>
    private double Time => _running ? (DateTime.UtcNow - _opened).TotalMilliseconds : 1e6;

    private void Start()
    {
        // With reduced motion the sheet never subscribes to Rendering and shows only the final
        // frame.
        if (EmberView.ReduceMotion)
        {
            Draw(1e6);
            return;
        }

        _opened = DateTime.UtcNow;
        // The guard keeps a second Loaded from subscribing Tick twice, while _opened is still
        // reset so the animation replays.
        if (!_running)
        {
            CompositionTarget.Rendering += Tick;
        }

        _running = true;
        Draw(0);
    }

    private void Stop()
    {
        // It unsubscribes only when subscribed, so calling Stop twice is harmless.
        if (_running)
        {
            CompositionTarget.Rendering -= Tick;
        }

        _running = false;
    }

    private void Tick(object? sender, object e)
    {
        double time = Time;
        // 14000 ms is also where Draw's sway fades to zero, so stopping there causes no visible
        // jump.
        if (time >= 14_000)
        {
            Stop();
            Draw(1e6);
            return;
        }

        Draw(time);
    }

    /// <summary>Where the plant's center and the rim of the pot sit, and the
    /// scale that fits the grown plant into the plot.</summary>
    private (double CenterX, double Rim, double Scale) Geometry()
    {
        // For example, a plot 214 high gives rise 168; a plant of height 60 then scales by 168/200
        // = 0.84 (capped at 1.06), and the rim sits at 214 − 12 − 44·0.84 ≈ 165.
        double rise = _height - 34 - 12;
        double scale = Math.Min(1.06, rise / (140 + PlantStages.Height(_detail.Stage)));
        return (_width / 2, _height - 12 - 44 * scale, scale);
    }

    private void Draw(double time)
    {
        // Before layout there is no plot size, so only the growth line and the fading text are
        // animated.
        if (_width <= 0 || _height <= 0)
        {
            _line.Draw(time);
            Rise(time);
            return;
        }

        PlantStage stage = _detail.Stage;
        (double x, double rim, double scale) = Geometry();
        // landed ramps from 0 to 1 over the first 420 ms, and breath swings between 0.72 and 1.0
        // every 3400 ms.
        double landed = GardenMotion.Clamp(time / 420);
        double breath = 0.86 + 0.14 * Math.Sin(2 * Math.PI * time / 3400);
        // Both the glow and the ring are centred on this point, which lies above the rim by 44
        // plus 60% of the plant's height, scaled.
        double rootsY = rim - (44 + PlantStages.Height(stage) * 0.6) * scale;

        Canvas.SetLeft(_glow, x - 104);
        Canvas.SetTop(_glow, rootsY - 104);
        _glow.Opacity = (GardenKit.Dark ? 0.42 : 0.62) * landed * breath;

        // The shoot reaches up out of the soil once the pot is seated, then sways
        // gently until the animation winds down.
        double grown = GardenMotion.Clamp((time - 180) / 660);
        Func<double, double> ease = GardenMotion.EaseOut;
        Func<double, double> pulse = GardenMotion.Smooth;
        // rise is 1.12·ease until grown reaches 0.55, then 1.12 − 0.16·pulse, then 0.96 +
        // 0.04·pulse, while width runs from 0.7 through 1.05 back to 1; when ease and pulse move
        // from 0 to 1, that makes a stretch past full height, a dip and a settle at 1.
        double rise = grown < 0.55 ? 1.12 * ease(grown / 0.55)
            : grown < 0.8 ? 1.12 - 0.16 * pulse((grown - 0.55) / 0.25)
            : 0.96 + 0.04 * pulse((grown - 0.8) / 0.2);
        double width = grown < 0.55 ? 0.7 + 0.3 * ease(grown / 0.55)
            : grown < 0.8 ? 1 + 0.05 * pulse((grown - 0.55) / 0.25)
            : 1.05 - 0.05 * pulse((grown - 0.8) / 0.2);
        // The sway begins at 840 ms, when grown reaches 1, builds to 2.2 degrees over 700 ms,
        // swings every 3600 ms, and fades over the 2400 ms before 14000.
        double since = Math.Max(time - 840, 0);
        double shimmy = 2.2 * GardenMotion.Clamp(since / 700) * GardenMotion.Clamp((14_000 - time) / 2400)
            * Math.Sin(2 * Math.PI * since / 3600);
        // The plant stays hidden until 180 ms, when grown first rises above 0.
        _plant.Opacity = grown > 0 ? 1 : 0;
        _plantMove.ScaleX = scale * width;
        _plantMove.ScaleY = scale * rise;
        _plantMove.Rotation = shimmy;
        // The plant and the pot are both moved to (x, rim), so the plant scales and sways around
        // the pot's rim.
        _plantMove.TranslateX = x;
        _plantMove.TranslateY = rim;

        _potPlace.ScaleX = _potPlace.ScaleY = scale;
        _potPlace.TranslateX = x;
        _potPlace.TranslateY = rim;

        // From 543 ms the ring widens over 640 ms, its radius going from 20 to 106 and its stroke
        // from 6 to 1, while its opacity falls from 0.5; outside that window it is hidden.
        double reveal = GardenMotion.Clamp((time - 543) / 640);
        if (reveal is > 0 and < 1)
        {
            double swell = GardenMotion.EaseOut(reveal);
            double swelled = 20 + 86 * swell;
            _ring.Width = _ring.Height = 2 * swelled;
            Canvas.SetLeft(_ring, x - swelled);
            Canvas.SetTop(_ring, rootsY - swelled);
            _ring.StrokeThickness = 6 - 5 * swell;
            _ring.Opacity = 0.5 * (1 - reveal);
        }
        else
        {
            _ring.Opacity = 0;
        }

        Burst(time, (x, rim, scale));

        if (_ribbon is not null)
        {
            (double s, double rot, double o) =
                GardenMotion.Stamp(GardenMotion.Clamp((time - 543 - 80) / 360));
            _ribbonMove.ScaleX = _ribbonMove.ScaleY = s;
            _ribbonMove.Rotation = rot;
            _ribbon.Opacity = o;
        }

        _line.Draw(time);
        Rise(time);
    }

    /// <summary>The handful of pieces that burst out over the plant when it is
    /// earned, <paramref name="g"/> being the plant's center, its rim and scale.</summary>
    private void Burst(double time, (double CenterX, double Rim, double Scale) g)
    {
        // Every frame the pieces are rebuilt from scratch, and they show only between 543 and 1643
        // ms.
        _burst.Children.Clear();
        double since = time - 543;
        if (since <= 0 || since >= 1100)
        {
            return;
        }

        // t is the fraction of the burst's life that has passed, while spread is the elapsed time
        // in seconds, which scales the distance each piece travels.
        double t = since / 1100;
        double spread = since / 1000;
        double bx = g.CenterX;
        double by = g.Rim - (78 + PlantStages.Height(_detail.Stage)) * g.Scale;
        // Pieces stay fully opaque for the first 55% of the burst, then fade linearly to nothing.
        double overall = t < 0.55 ? 1 : 1 - (t - 0.55) / 0.45;

        for (int i = 0; i < 12; i++)
        {
            // A fixed offset per piece between −0.5 and 0.4; for example, i = 1 gives 37 % 11 = 4,
            // so 0.4 − 0.5 = −0.1.
            double jitter = (i * 37) % 11 / 10.0 - 0.5;
            // The pieces fan around straight up at 13° apart, from about −161.5° at i = 0 to
            // −18.5° at i = 11, each nudged by up to 4.5° of jitter.
            double angle = (-90 + (i - 5.5) * 13 + jitter * 9) * Math.PI / 180;
            double reach = 170 + 70 * ((i * 53) % 13 / 12.0);
            double dx = bx + Math.Cos(angle) * reach * spread;
            // The 260·spread² term pulls each piece down harder over time, so the pieces arc back
            // like thrown confetti.
            double dy = by + Math.Sin(angle) * reach * spread + 260 * spread * spread;
            // Even pieces spin one way and odd pieces the other, each a little faster than the one
            // before.
            double spin = (i % 2 == 0 ? 1 : -1) * (200 + 40 * i) * spread + i * 37;
            double size = 1 - 0.35 * t;

            SolidColorBrush paint = PlantArt.Paint(_hue.Bits.Hues[i % _hue.Bits.Hues.Length]);
            FrameworkElement shape;
            // In a sparkle palette every third piece, starting at i = 1, becomes a four-point star
            // of radius p.
            if (_hue.Bits.Sparkle && i % 3 == 1)
            {
                double p = 7 * size;
                double n = p * 0.34;
                shape = new Microsoft.UI.Xaml.Shapes.Path
                {
                    Data = Pieces.Geometry(FormattableString.Invariant(
                        $"M0,{-p} Q{n * 0.4},{-n * 0.4} {p},0 Q{n * 0.4},{n * 0.4} 0,{p} Q{-n * 0.4},{n * 0.4} {-p},0 Q{-n * 0.4},{-n * 0.4} 0,{-p} Z")),
                    Fill = paint,
                    RenderTransform = new CompositeTransform { Rotation = spin * 0.25, TranslateX = dx, TranslateY = dy },
                };
            }
            else
            {
                // The ellipse is shifted by half its size so that the wrapping canvas rotates it
                // about its centre.
                shape = new Ellipse { Width = 6 * size, Height = 11 * size, Fill = paint,
                    RenderTransform = new CompositeTransform { TranslateX = -3 * size,
                        TranslateY = -5.5 * size } };
                shape = new Canvas { RenderTransform = new CompositeTransform { Rotation = spin,
                    TranslateX = dx, TranslateY = dy }, Children = { shape } };
            }

            shape.Opacity = overall;
            shape.IsHitTestVisible = false;
            _burst.Children.Add(shape);
        }
    }

    /// <summary>Fade and lift the caption and the numbers in one after another.</summary>
    private void Rise(double time)
    {
        void Up(FrameworkElement f, double at)
        {
            // Each element fades in and rises 8 px over 380 ms, starting at the time given by at.
            double e = GardenMotion.Smooth((time - at) / 380);
            f.Opacity = e;
            if (f.RenderTransform is TranslateTransform t)
            {
                t.Y = (1 - e) * 8;
            }
        }

        // The caption comes in with the last reached stage, then each number follows.
        int last = Math.Max(_detail.Reached.Count - 1, 0);
        Up(_caption, PotSheetTimes.LitAt(last));
        // The tiles follow the caption by 120 ms and each other by 70 ms; with three tiles they
        // start at at, at + 70 and at + 140.
        double at = PotSheetTimes.LitAt(last) + 120;
        for (int i = 0; i < _facts.Count; i++)
        {
            Up(_facts[i], at + i * 70);
        }
    }
}
