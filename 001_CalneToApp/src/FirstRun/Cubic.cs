/*
 * Samples one cubic Bézier from a path string at 49 points with running lengths. Upto returns the
 * polyline from the start to a share of the total length.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.FirstRun;
using System;
using System.Linq;

namespace CalneTo.App.FirstRun;

/// A cubic path flattened to a polyline. Progress walks the polyline by arc length, so the
/// sketch draws at an even speed however the curve bends.
public sealed class Cubic
{
    private readonly Windows.Foundation.Point[] _points;
    private readonly double[] _lengths;

    public Cubic(string svg)
    {
        // Only M and C are expected: a move then a cubic.
        var v = svg.Replace("M", " ", StringComparison.Ordinal).Replace("C", " ", StringComparison.Ordinal).Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        const int steps = 48;
        _points = new Windows.Foundation.Point[steps + 1];
        _lengths = new double[steps + 1];
        for (int i = 0; i <= steps; i++)
        {
            double u = i / (double)steps, m = 1 - u;
            double x = m * m * m * v[0] + 3 * m * m * u * v[2] + 3 * m * u * u * v[4] + u * u * u * v[6];
            double y = m * m * m * v[1] + 3 * m * m * u * v[3] + 3 * m * u * u * v[5] + u * u * u * v[7];
            _points[i] = new(x, y);
            // _lengths[i] is the chord length summed from the start, so _lengths[0] is 0 and the
            // last entry is the whole length.
            if (i > 0) _lengths[i] = _lengths[i - 1] + Math.Sqrt((x - _points[i - 1].X) * (x - _points[i - 1].X) + (y - _points[i - 1].Y) * (y - _points[i - 1].Y));
        }
    }

    /// The drawn-so-far polyline at progress p.
    public PointCollection Upto(double p)
    {
        double len = _lengths[^1] * Math.Clamp(p, 0, 1);
        var pc = new PointCollection { _points[0] };
        for (int i = 1; i < _points.Length; i++)
        {
            if (_lengths[i] <= len) pc.Add(_points[i]);
            else { double f = (len - _lengths[i - 1]) / Math.Max(_lengths[i] - _lengths[i - 1], 1e-9); pc.Add(new(Time.Lerp(_points[i - 1].X, _points[i].X, f), Time.Lerp(_points[i - 1].Y, _points[i].Y, f))); break; }
        }
        return pc;
    }
}
