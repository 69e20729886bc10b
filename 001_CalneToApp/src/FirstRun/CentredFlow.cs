/*
 * Packs children greedily into rows using their unconstrained sizes, then centres each row
 * horizontally and each child vertically within its row. MeasureOverride and ArrangeOverride each
 * rebuild the rows through Rows against their own width, so every child is measured again on each
 * pass.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace CalneTo.App.FirstRun;

/// <summary>
/// Lays its children out in rows no wider than the space it is given, each row centred, so a run of
/// pills keeps a bounded width even when measured unconstrained.
/// </summary>
public sealed class CentredFlow : Panel
{
    public double Spacing { get; set; } = 8;

    protected override Size MeasureOverride(Size available)
    {
        double height = 0, width = 0;
        foreach (var row in Rows(available.Width))
        {
            width = Math.Max(width, row.width);
            height += row.height + (height > 0 ? Spacing : 0);
        }
        // Reported width is the widest row, capped at the space offered; with infinite width every
        // child shares one row.
        return new Size(double.IsInfinity(available.Width) ? width : Math.Min(width, available.Width), height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        foreach (var row in Rows(final.Width))
        {
            // Row width includes the gaps: pills of 100 and 80 with spacing 8 make 188, so in 300
            // px the row starts at 56. A row wider than the panel gets a negative start and
            // overflows both sides equally.
            double x = (final.Width - row.width) / 2;
            foreach (var child in row.children)
            {
                var size = child.DesiredSize;
                child.Arrange(new Rect(x, y + (row.height - size.Height) / 2, size.Width, size.Height));
                x += size.Width + Spacing;
            }
            y += row.height + Spacing;
        }
        return final;
    }

    private List<(List<UIElement> children, double width, double height)> Rows(double width)
    {
        var rows = new List<(List<UIElement>, double, double)>();
        foreach (UIElement child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = child.DesiredSize;
            // A child joins the last row only if it fits within half a pixel; the first child, or
            // one wider than the whole width, starts a new row.
            if (rows.Count > 0 && rows[^1].Item2 + Spacing + size.Width <= width + 0.5)
            {
                var row = rows[^1];
                row.Item1.Add(child);
                rows[^1] = (row.Item1, row.Item2 + Spacing + size.Width, Math.Max(row.Item3, size.Height));
            }
            else rows.Add(([child], size.Width, size.Height));
        }
        return rows;
    }
}
