/*
 * Measures every child at unbounded size, groups the children greedily into lines by width, and
 * sizes the panel from the widest line and the summed line heights. Arrange regroups the children
 * against the final width and places them left to right, bottom-aligned within each line. Both
 * passes call Lines, which reads DesiredSize, so measure must run before arrange.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Windows.Foundation;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalneTo.App.SleepMode;

/// <summary>
/// Compact panel that wraps its children as "words" into lines.
/// </summary>
internal sealed class SentenceFlow : Panel
{
    /// <summary>
    /// Added only between adjacent words on a line, never before the first word.
    /// </summary>
    public double Space { get; set; }

    public double LineGap { get; set; }

    /// <summary>Splits the measured children into lines that fit within
    /// <paramref name="width"/> (a line always takes at least one word).</summary>
    private List<List<UIElement>> Lines(double width)
    {
        var lines = new List<List<UIElement>> { new List<UIElement>() };
        double used = 0;

        foreach (UIElement child in Children)
        {
            double w = child.DesiredSize.Width;
            // Breaks only when the line already holds a word, so an over-wide word sits alone.
            // Example: width 100, Space 10, words 50 then 45 gives 50+10+45=105, so 45 starts a
            // new line.
            if (lines[lines.Count - 1].Count > 0 && used + Space + w > width)
            {
                lines.Add(new List<UIElement>());
                used = 0;
            }

            used += (lines[lines.Count - 1].Count > 0 ? Space : 0) + w;
            lines[lines.Count - 1].Add(child);
        }

        return lines;
    }

    protected override Size MeasureOverride(Size available)
    {
        foreach (UIElement child in Children)
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var lines = Lines(available.Width);

        double width = 0, height = 0;
        foreach (var line in lines)
        {
            double lineWidth = line.Sum(c => c.DesiredSize.Width) + Space * Math.Max(line.Count - 1, 0);
            width = Math.Max(width, lineWidth);
            // A line is empty only when there are no children, and it then adds no height.
            height += line.Count == 0 ? 0 : line.Max(c => c.DesiredSize.Height);
        }
        height += LineGap * Math.Max(lines.Count - 1, 0);

        // An over-wide word makes the real content wider than this clamped width.
        return new Size(double.IsInfinity(available.Width) ? width : Math.Min(width, available.Width), height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        foreach (var line in Lines(final.Width))
        {
            if (line.Count == 0) continue;

            double lineHeight = line.Max(c => c.DesiredSize.Height);
            double x = 0;

            foreach (UIElement child in line)
            {
                Size s = child.DesiredSize;
                // Bottom-aligns each word: with lineHeight 30 and a child 20 high, the child's top
                // is at y+10.
                child.Arrange(new Rect(x, y + lineHeight - s.Height, s.Width, s.Height));
                x += s.Width + Space;
            }
            y += lineHeight + LineGap;
        }
        // Reports the whole final size, whatever the content used.
        return final;
    }
}
