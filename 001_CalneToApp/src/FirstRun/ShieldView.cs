/*
 * Draws a pause shield from fixed-position pieces on one canvas and repaints them per animation
 * frame. The constructor builds a scaled shield layer (gradient body, dashed outline, solid
 * outline), then the seal, the ember and the badge, in that drawing order. It keeps the gradient
 * stops and transforms as fields, so Show only adjusts offsets, opacities and transforms and
 * passes the face and gesture on to the ember. Colours are chosen once from the theme at
 * construction.
 */
namespace CalneTo.App.FirstRun;

using CalneTo.App.Shell;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

/// <summary>
/// The pause shield: the shield body with its top-to-bottom wash, the Ember inside it, the dashed
/// outline giving way to a solid leaf outline, the sealed check and the bolt badge. All of it is one
/// WinUI Canvas in the shield's own 134.4 x 159.6 px box.
/// </summary>
public sealed class ShieldView : Canvas
{
    /// <summary>
    /// The box is 96 x 114 shield units at K px each.
    /// </summary>
    public const double W = 134.4, H = 159.6;
    /// <summary>px per shield-space unit.</summary>
    private const double K = 1.4;

    private const string Outline = "M12 2.5L20 5.6L20 11.7C20 16.5 16.7 20.3 12 21.7C7.3 20.3 4 16.5 4 11.7L4 5.6Z";

    private readonly EmberView _ember;
    private readonly CompositeTransform _emberMove;
    private readonly Microsoft.UI.Xaml.Shapes.Path _body = new(), _dash = new(), _solid = new();
    private readonly GradientStop _washTop = new() { Offset = 0 }, _washEnd = new();
    private readonly GradientStop _fillStart = new(), _fillEnd = new() { Offset = 1 };
    private readonly Grid _seal = new() { Width = 39.2, Height = 39.2 };
    private readonly ScaleTransform _sealScale = new() { CenterX = 19.6, CenterY = 19.6 };
    private readonly Grid _badge = new() { Width = 44.8, Height = 44.8 };
    private readonly ScaleTransform _badgeScale = new() { CenterX = 22.4, CenterY = 22.4 };

    public ShieldView()
    {
        Width = W;
        Height = H;
        bool dark = Theme.Current == ElementTheme.Dark;
        var washColor = dark ? Pieces.Hex(0x2a273a) : Pieces.Hex(0xf3f0ff);
        var fillColor = dark ? Pieces.Hex(0x24603a) : Pieces.Hex(0xbcebc3);
        // Each pair of adjacent stops shares one colour, so the body is a hard split between a
        // wash above and a fill below, placed by the shared offset set in Show.
        _washTop.Color = _washEnd.Color = washColor;
        _fillStart.Color = _fillEnd.Color = fillColor;

        // Maps the outline's path coordinates into the box: a point (x, y) lands at ((x - 3.4) s,
        // (y - 1.9) s), with s = W / 17.2, about 7.81.
        const double s = W / 17.2;
        var root = new Canvas { RenderTransform = new CompositeTransform { ScaleX = s, ScaleY = s, TranslateX = -3.4 * s, TranslateY = -1.9 * s } };

        _body.Data = Pieces.Geometry(Outline);
        _body.Fill = new LinearGradientBrush
        {
            StartPoint = new(0, 0), EndPoint = new(0, 1),
            GradientStops = { _washTop, _washEnd, _fillStart, _fillEnd }
        };
        _dash.Data = Pieces.Geometry(Outline);
        _dash.Stroke = Pieces.Paint(dark ? Pieces.Hex(0x5a4c99) : Pieces.Hex(0xc8bbff));
        _dash.StrokeThickness = 0.6;
        _dash.StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 1.8333333333333335, 1.5 };
        _dash.StrokeDashCap = Microsoft.UI.Xaml.Media.PenLineCap.Round;
        _dash.StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round;
        _solid.Data = Pieces.Geometry(Outline);
        _solid.Stroke = Theme.Get("SXLeafBrush");
        _solid.StrokeThickness = 0.75;
        _solid.StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round;
        root.Children.Add(_body);
        root.Children.Add(_dash);
        root.Children.Add(_solid);
        Children.Add(root);

        // The first ellipse sits 2.8 px lower, behind the leaf-coloured one, leaving a strip
        // showing beneath it.
        _seal.Children.Add(new Ellipse { Fill = Pieces.Paint(Pieces.Hex(0x5c8a1e)), RenderTransform = new TranslateTransform { Y = 2.8 } });
        _seal.Children.Add(new Ellipse { Fill = Theme.Get("SXLeafBrush") });
        var check = Pieces.Glyph("\uE73E", 18.2, new SolidColorBrush(Microsoft.UI.Colors.White));
        check.HorizontalAlignment = HorizontalAlignment.Center;
        check.VerticalAlignment = VerticalAlignment.Center;
        _seal.Children.Add(check);
        _seal.RenderTransform = _sealScale;
        // (134.4 - 39.2) / 2 = 47.6 centres the seal horizontally; its scale pivot is its own
        // centre.
        SetLeft(_seal, 47.6);
        SetTop(_seal, 5.6);
        Children.Add(_seal);

        const double emberSide = 78 * K;
        _ember = new EmberView(emberSide);
        // emberSide is 109.2 px, and left (134.4 - 109.2) / 2 = 12.6 centres it; squash scales about a
        // point just below the bottom of its box.
        _emberMove = new CompositeTransform { CenterX = emberSide / 2, CenterY = emberSide * 1.0384615384615385 };
        _ember.RenderTransform = _emberMove;
        SetLeft(_ember, (W - emberSide) / 2);
        SetTop(_ember, 46.2);
        Children.Add(_ember);

        _badge.Children.Add(new Ellipse { Fill = Theme.Get("SXPageBrush") });
        var core = new Grid { Margin = new Thickness(4.2) };
        // The same offset-disc build as the seal, inset 4.2 px inside a page-coloured ring.
        core.Children.Add(new Ellipse { Fill = Pieces.Paint(Pieces.Hex(0xd9363b)), RenderTransform = new TranslateTransform { Y = 4.2 } });
        core.Children.Add(new Ellipse { Fill = Theme.Get("SXCoralBrush") });
        var bolt = Pieces.Glyph("\uE7E8", 16.8, new SolidColorBrush(Microsoft.UI.Colors.White));
        bolt.HorizontalAlignment = HorizontalAlignment.Center;
        bolt.VerticalAlignment = VerticalAlignment.Center;
        core.Children.Add(bolt);
        _badge.Children.Add(core);
        _badge.RenderTransform = _badgeScale;
        // The 44.8 px badge spans to 131.6 x 145.6, inside the box's lower right, and scales about
        // its centre.
        SetLeft(_badge, 86.8);
        SetTop(_badge, 100.8);
        Children.Add(_badge);

        // Keeps the drawing out of the content and control views of UI Automation.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        // Paints a resting frame at once, so the shield is complete before any caller drives it.
        Show(new ShieldFrame(EmberMood.Neutral, EmberPose.Idle, 0, 1, 1, 0, 0, 0, -1, 0, 0, 1));
    }

    /// <summary>Paint one frame.</summary>
    public void Show(ShieldFrame f)
    {
        // A higher Fill lowers the boundary offset and raises the fill line: Fill 1 gives (21.8 -
        // 19.5 - 1.9) / 20.4 ≈ 0.02, and Fill 0.5 gives about 0.50.
        double fill = Math.Clamp((21.8 - 19.5 * f.Fill - 1.9) / 20.4, 0, 1);
        // Zero or below shows no fill band at all, instead of the 0.975 the formula would give.
        if (f.Fill <= 0) fill = 1;
        _washEnd.Offset = _fillStart.Offset = fill;
        // The dashed outline fades out exactly as the solid one fades in.
        _dash.Opacity = 1 - f.Solid;
        _solid.Opacity = f.Solid;
        _sealScale.ScaleX = _sealScale.ScaleY = f.Seal;
        // Opacity also drops to 0 at scale 0, so the seal is fully hidden; the badge below follows
        // the same rule.
        _seal.Opacity = f.Seal > 0 ? 1 : 0;
        _emberMove.ScaleX = f.SquashX;
        _emberMove.ScaleY = f.SquashY;
        // Shake and Hop arrive in shield units and become px through K; Hop is negated because
        // canvas y grows downward.
        _emberMove.TranslateX = f.Shake * K;
        _emberMove.TranslateY = -f.Hop * K;
        _ember.Opacity = f.KipAlpha;
        _badgeScale.ScaleX = _badgeScale.ScaleY = f.Badge;
        _badge.Opacity = f.Badge > 0 ? 1 : 0;
        // The ember always draws its grown stage here; only face and gesture come from the frame.
        _ember.Show(new EmberLook(f.Face, f.Gesture, EmberStage.Bonfire, 0));
    }
}
