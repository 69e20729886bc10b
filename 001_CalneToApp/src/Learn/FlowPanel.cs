/*
 * Two custom layout panels for lesson content. FlowPanel places children at their natural size,
 * left to right, and starts a new line when the next child would pass the available width.
 * ChainPanel lays steps and links in one unwrapped row and sizes every link to one shared width;
 * measure computes that width into a field that arrange then reads, so arrange relies on a prior
 * measure of the same children.
 */
using WinRT;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace CalneTo.App.Learn;

// A row that wraps its children the way a line of prose wraps its words.
internal sealed class FlowPanel(double spacing, double lineSpacing) : Panel
{
    protected override Size MeasureOverride(Size available)
    {
        var x = 0d; var y = 0d; var lineH = 0d; var used = 0d;
        foreach (var child in Children)
        {
            // Children always get unlimited room, so none is squeezed, and a child wider than the
            // panel sits alone on its own line and runs past the edge.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var w = child.DesiredSize.Width;
            // A line wraps only after it already holds an item. With width 100, spacing 8 and
            // widths 40, 40, 30, x runs 48 then 96, and 96 + 30 > 100 moves the third child to a
            // new line.
            if (x > 0 && x + w > available.Width) { y += lineH + lineSpacing; x = 0; lineH = 0; }
            x += w + spacing;
            lineH = Math.Max(lineH, child.DesiredSize.Height);
            // Trailing spacing is left out, so the example above reports a width of 88, not 96.
            used = Math.Max(used, x - spacing);
        }
        return new Size(double.IsInfinity(available.Width) ? used : Math.Min(used, available.Width), y + lineH);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var x = 0d; var y = 0d; var lineH = 0d;
        foreach (var child in Children)
        {
            var s = child.DesiredSize;
            // This repeats measure's wrap test against the final width, so both passes must keep
            // the same rule for the lines to match.
            if (x > 0 && x + s.Width > final.Width) { y += lineH + lineSpacing; x = 0; lineH = 0; }
            child.Arrange(new Rect(x, y, s.Width, s.Height));
            x += s.Width + spacing;
            lineH = Math.Max(lineH, s.Height);
        }
        return final;
    }
}

// A single row of steps (even children) joined by links (odd children). The steps keep
// their own size; the links share what width is left, within their own MinWidth and
// MaxWidth. Unlike FlowPanel, this row never wraps.
internal sealed class ChainPanel : Panel
{
    /// <summary>
    /// Width of each link without its margins, set in measure and read in arrange.
    /// </summary>
    private double _link;

    protected override Size MeasureOverride(Size available)
    {
        // All links share one width, bounded by the largest MinWidth and the smallest MaxWidth
        // among them.
        var steps = 0d; var h = 0d; var lo = 0d; var hi = double.PositiveInfinity; var margins = 0d; var links = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            var child = (FrameworkElement)Children[i];
            if (i % 2 == 1) // a link
            {
                links++;
                lo = Math.Max(lo, child.MinWidth);
                hi = Math.Min(hi, child.MaxWidth);
                margins += child.Margin.Left + child.Margin.Right;
            }
            else // a step keeps its own size, whichever height that is
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                steps += child.DesiredSize.Width; h = Math.Max(h, child.DesiredSize.Height);
            }
        }
        // With no finite MaxWidth, every link takes that largest MinWidth.
        if (double.IsInfinity(hi)) hi = lo;
        // Example: 400 available, steps 250 wide, link margins 10 and three links give 140 / 3,
        // about 46.7, before clamping. Unlimited width gives hi. Math.Clamp throws when lo exceeds
        // hi.
        _link = links == 0 ? 0 : double.IsInfinity(available.Width) ? hi
            : Math.Clamp((available.Width - steps - margins) / links, lo, hi);
        for (var i = 1; i < Children.Count; i += 2)
        {
            var link = (FrameworkElement)Children[i];
            link.Measure(new Size(_link + link.Margin.Left + link.Margin.Right, h));
            h = Math.Max(h, link.DesiredSize.Height);
        }
        return new Size(steps + links * _link + margins, h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var x = 0d;
        for (var i = 0; i < Children.Count; i++)
        {
            var child = (FrameworkElement)Children[i];
            var w = i % 2 == 1 ? _link + child.Margin.Left + child.Margin.Right : child.DesiredSize.Width;
            var h = child.DesiredSize.Height;
            // Each child is centered vertically in the final height.
            child.Arrange(new Rect(x, (final.Height - h) / 2, w, h));
            x += w;
        }
        return final;
    }
}
