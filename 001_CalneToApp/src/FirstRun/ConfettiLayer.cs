/*
 * Builds one coloured shape per ConfettiBit once. Each Draw then asks Confetti.Place where every
 * bit is at time t and moves its transform around the burst point. A null placement hides that
 * bit.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.Core.FirstRun;
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.App.FirstRun;

/// Celebration confetti: shards bursting from one point and settling; a negative time
/// hides them all.
public sealed class ConfettiLayer : Canvas
{
    private readonly (ConfettiBit bit, Shape shape, CompositeTransform move)[] _bits;
    private readonly double _fromX, _fromY;

    public ConfettiLayer(IReadOnlyList<ConfettiBit> bits, double fromX, double fromY)
    {
        _fromX = fromX; _fromY = fromY; IsHitTestVisible = false;
        _bits = [.. bits.Select(b =>
        {
            Shape s = b.Round ? new Ellipse { Width = b.W, Height = b.H } : new Rectangle { Width = b.W, Height = b.H, RadiusX = 1.5, RadiusY = 1.5 };
            s.Fill = Pieces.Paint(Pieces.Hex(Confetti.Tones[b.Tone]));
            var move = new CompositeTransform { CenterX = b.W / 2, CenterY = b.H / 2 };
            s.RenderTransform = move;
            s.Opacity = 0;
            Children.Add(s);
            return (b, s, move);
        })];
    }

    public void Draw(double t)
    {
        foreach (var (b, s, move) in _bits)
        {
            var place = t < 0 ? null : Confetti.Place(b, t, 1);
            if (place is null) { s.Opacity = 0; continue; }
            var (dx, dy, spin, squash, alpha) = place.Value;
            s.Opacity = alpha;
            move.ScaleX = squash;
            // Place's spin is in radians and Rotation takes degrees, so π/2 becomes 90.
            move.Rotation = spin * 180 / System.Math.PI;
            // Subtracting half the size centres each shape on the burst point plus its offset, and
            // the centred transform keeps spin and squash about that middle.
            move.TranslateX = _fromX + dx - b.W / 2;
            move.TranslateY = _fromY + dy - b.H / 2;
        }
    }
}
