/*
 * Measure hands the children a square whose side is the available width, and arrange reuses only
 * the final width for both sides, so the offered height never shapes the box.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalneTo.Core.Journey;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI;
using UIColor = global::Windows.UI.Color;
namespace CalneTo.App.Shop;

// Keeps its box square, sized by the available width; with no width
// to go by, the square is 116 on a side.
sealed class SquareBox : Grid
{
    protected override Size MeasureOverride(Size available)
    {
        double s = double.IsInfinity(available.Width) ? 116d : available.Width;
        base.MeasureOverride(new Size(s, s));
        return new Size(s, s);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Final height is ignored: offered 200 wide by 150 high, the children are arranged in
        // 200×200.
        base.ArrangeOverride(new Size(final.Width, final.Width));
        return new Size(final.Width, final.Width);
    }
}
