/*
 * Draws the landing scene on a fixed 320x222 design canvas that a ScaleTransform enlarges to the
 * screen's scale, while the grid takes the scaled size so layout reserves the right room. The
 * constructor builds every piece once, in draw order. Show then only rewrites sizes, positions,
 * opacities and transforms from one SparkFrame. Coordinates are design units around the landing
 * point (160, 98), but the glow centres 50 units lower.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CalneTo.App.FirstRun;

/// The spark's landing: the ember over a soft glow, a star rising off the landing point
/// with its trail, a flare, falling specks and the tag above, all on a 320x222 canvas.
public sealed class SparkLanding : Grid
{
    private static readonly Color Sun = Pieces.Hex(0xFFC53D);
    private static readonly Color Leaf = Pieces.Hex(0x7DB82F);
    private const double LandX = 160, LandY = 98;

    private readonly Ellipse _glow;
    private readonly RadialGradientBrush _glowBrush;
    private readonly Ellipse _ripple;
    private readonly EmberView _ember;
    private readonly Line[] _trail;
    private readonly Path _spark;
    private readonly CompositeTransform _sparkMove;
    private readonly Ellipse _flare;
    private readonly Ellipse[] _specks = new Ellipse[4];
    private readonly StackPanel _tag = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    private readonly ScaleTransform _tagScale = new() { CenterX = 0, CenterY = 9 };
    private readonly Canvas _art;

    public SparkLanding(double scale)
    {
        // 320x222 at the screen's scale.
        Width = 320 * scale;
        Height = 222 * scale;
        _art = new Canvas { Width = 320, Height = 222, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale } };
        Children.Add(_art);
        AutomationProperties.SetName(this, OnGuardWords.SparkLit);

        // The landing ground: a soft green glow whose edge is the feather.
        Color glowColor = Pieces.Hex(0x3DB94F, Theme.Current == ElementTheme.Dark ? 41 / 255.0 : .20);
        _glowBrush = new RadialGradientBrush();
        _glowBrush.GradientStops.Add(new GradientStop { Color = glowColor, Offset = 0 });
        _glowBrush.GradientStops.Add(new GradientStop { Color = glowColor, Offset = .30 });
        _glowBrush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(0, glowColor.R, glowColor.G, glowColor.B), Offset = 1 });
        _glow = new Ellipse { Width = 210, Height = 210, Fill = _glowBrush };
        // 55 + 105 and 43 + 105 put the 210-wide glow's centre at (160, 148), the same centre Show
        // keeps.
        Place(_glow, 55, 43);
        _art.Children.Add(_glow);
        _ripple = new Ellipse { Stroke = Pieces.Paint(Leaf), StrokeThickness = 2 };
        _art.Children.Add(_ripple);

        // The ember stands over the landing point.
        _ember = new EmberView(LandX, EmberMood.Pleased, EmberStage.Spark, EmberPose.Idle, EmberWear.None, true, scale, false);
        Place(_ember, 80, 56);
        _art.Children.Add(_ember);

        // Three rounded strokes trailing the star.
        _trail = new Line[3];
        for (int i = 0; i < 3; i++)
        {
            _trail[i] = new Line { Stroke = Pieces.Paint(Sun), StrokeThickness = 2.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            _art.Children.Add(_trail[i]);
        }
        _spark = Pieces.Star(14, Sun); _sparkMove = new CompositeTransform { CenterX = 7, CenterY = 7 };
        _spark.RenderTransform = _sparkMove;
        _art.Children.Add(_spark);
        _flare = new Ellipse { Fill = new RadialGradientBrush { GradientStops = { new GradientStop { Color = Sun, Offset = 0 }, new GradientStop { Color = Color.FromArgb(0, Sun.R, Sun.G, Sun.B), Offset = 1 } } } };
        _art.Children.Add(_flare);
        for (int i = 0; i < 4; i++) { _specks[i] = new Ellipse { Width = 5, Height = 5, Fill = Pieces.Paint(i == 2 ? Leaf : Sun) }; _art.Children.Add(_specks[i]); }

        // The tag above the star.
        _tag.Children.Add(Pieces.Star(12, Pieces.Hex(Theme.Current == ElementTheme.Dark ? 0xC4F28Cu : 0x3F6B0Eu)));
        _tag.Children.Add(Kit.Nunito(OnGuardWords.SparkLit, 13, Microsoft.UI.Text.FontWeights.Black, "SXLeafInkBrush"));
        _tag.RenderTransform = _tagScale;
        Place(_tag, 222, 22);
        _art.Children.Add(_tag);

        // Marking every art piece Raw keeps the shapes and the tag's text out of the control view,
        // so the grid's single name stands for the whole scene.
        foreach (var c in _art.Children) AutomationProperties.SetAccessibilityView(c, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    }

    private static void Place(UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); }

    /// One frame of the landing.
    public void Show(SparkFrame f)
    {
        _glow.Opacity = f.Glow;
        // The glow's size follows its opacity: Glow 0 gives radius 89.25 and Glow 1 gives 105, and
        // placing at LandX - r, 148 - r keeps the centre fixed.
        double r = 105 * (0.85 + 0.15 * f.Glow);
        _glow.Width = _glow.Height = 2 * r; Place(_glow, LandX - r, 148 - r);
        _ripple.Visibility = f.Ripple < 0 ? Visibility.Collapsed : Visibility.Visible;
        // A negative Ripple hides the ring. Otherwise the radius goes from 12 to 48 as
        // Curve.Emph's value goes from 0 to 1, and opacity is 0.7 × (1 − Ripple)^1.5, so Ripple
        // 0.5 gives about 0.25.
        if (f.Ripple >= 0) { double rr = 12 * (1 + 3 * Curve.Emph[f.Ripple]); _ripple.Width = _ripple.Height = 2 * rr; _ripple.Opacity = .7 * System.Math.Pow(1 - f.Ripple, 1.5); Place(_ripple, LandX - rr, LandY - rr); }

        Place(_ember, 80, 56 + f.KipY);
        _ember.Opacity = f.KipAlpha;
        _ember.Show(new EmberLook(f.Face, EmberPose.Idle, EmberStage.Spark, 0));

        // The star and its trail rise off the landing point.
        double top = LandY + f.SparkDy - 8;
        (double dx, double y0, double y1)[] strokes = [(-6, -24, -8), (0, -38, -10), (6, -24, -8)];
        for (int i = 0; i < 3; i++)
        {
            // X1 equals X2, so each stroke is vertical. The outer two span 8 to 24 units above top
            // and the middle one spans 10 to 38, so the middle stroke is the longest.
            _trail[i].X1 = _trail[i].X2 = LandX + strokes[i].dx; _trail[i].Y1 = top + strokes[i].y0; _trail[i].Y2 = top + strokes[i].y1;
            _trail[i].Opacity = f.TrailAlpha;
        }
        _spark.Opacity = f.SparkAlpha;
        Place(_spark, LandX - 7, LandY + f.SparkDy - 7);
        _sparkMove.Rotation = f.SparkTurn; _sparkMove.ScaleX = f.SparkScaleX; _sparkMove.ScaleY = f.SparkScaleY;

        // The flare shows only while 0 < Flare < 1.2. fl caps at 1, so from 1 to 1.2 the flare
        // sits at radius 36 with opacity 0, and Flare 0.5 gives radius 23 and opacity 0.275.
        bool flared = f.Flare > 0 && f.Flare < 1.2;
        _flare.Visibility = flared ? Visibility.Visible : Visibility.Collapsed;
        if (flared) { double fl = System.Math.Min(f.Flare, 1), rr = 10 + 26 * fl; _flare.Width = _flare.Height = 2 * rr; _flare.Opacity = .55 * (1 - fl); Place(_flare, LandX - rr, LandY - rr); }

        (double a, double d)[] speckWays = [(-155, 20), (-115, 26), (-65, 24), (-25, 18)];
        for (int i = 0; i < 4; i++)
        {
            var e = _specks[i];
            e.Visibility = f.Specks < 0 ? Visibility.Collapsed : Visibility.Visible;
            if (f.Specks < 0) continue;
            double t = Curve.Emph[f.Specks], ang = speckWays[i].a * System.Math.PI / 180;
            // The burst offset scales with Curve.Emph while 22 × Specks² pulls the speck down. At
            // Specks 1 with an Emph value of 1, the first speck sits about 18 left of and 14 below
            // the landing point. The 2.5 centres the 5-unit dot.
            Place(e, LandX + System.Math.Cos(ang) * speckWays[i].d * t - 2.5, LandY + System.Math.Sin(ang) * speckWays[i].d * t + 22 * f.Specks * f.Specks - 2.5);
            e.Opacity = 1 - f.Specks * f.Specks;
        }

        // The tag grows from 0.7 to full size as Tag goes from 0 to 1, pivoting on its left edge
        // at height 9.
        _tag.Opacity = f.TagAlpha; _tagScale.ScaleX = _tagScale.ScaleY = .7 + .3 * f.Tag;
    }
}
