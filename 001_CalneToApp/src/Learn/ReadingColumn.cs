/*
 * Panel that gives every child the same slot, centred and at most max wide inside the gutter,
 * filling narrower space.
 */
using System;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CalneTo.App.Learn;

// Okuma sütunu: dar pencerede pencereyi doldurur, geniş olunca max'ı geçmez ve ortalanır.
internal sealed class ReadingColumn(double max, Thickness gutter) : Panel
{
	protected override Size MeasureOverride(Size available)
	{
		var frame = gutter.Left + gutter.Right;
		// Unbounded width measures at max; otherwise the width left after the side gutters,
		// clamped to 0..max.
		var width = Math.Clamp((double.IsInfinity(available.Width) ? max + frame : available.Width) - frame, 0, max);
		var height = double.IsInfinity(available.Height) ? double.PositiveInfinity : Math.Max(available.Height - gutter.Top - gutter.Bottom, 0);
		double tall = 0;
		foreach (var child in Children)
		{
			child.Measure(new Size(width, height));
			tall = Math.Max(tall, child.DesiredSize.Height);
		}
		// Height is the tallest child plus the top and bottom gutters.
		return new Size(double.IsInfinity(available.Width) ? width + frame : available.Width, tall + gutter.Top + gutter.Bottom);
	}

	protected override Size ArrangeOverride(Size final)
	{
		var frame = gutter.Left + gutter.Right;
		var width = Math.Clamp(final.Width - frame, 0, max);
		// Spare width splits evenly: at 1200 wide with 28 gutters and max 1000, width is 1000 and
		// left is 28 + (1200 - 56 - 1000) / 2 = 100.
		var left = gutter.Left + (final.Width - frame - width) / 2;
		var slot = new Rect(left, gutter.Top, width, Math.Max(final.Height - gutter.Top - gutter.Bottom, 0));
		foreach (var child in Children) child.Arrange(slot);
		return final;
	}
}
