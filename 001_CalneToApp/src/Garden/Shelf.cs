/*
 * Lays out a shelf of streak tiles. ShelfPanel sizes and places its children in equal-width
 * columns. ShelfColumnView draws one clickable pot with its day count, dates and optional badge,
 * with a Plank bench under the plant. ShelfPanel.Select sets Picked on every tile, and each tile
 * repaints through its single Paint method whenever hover or selection changes, so its wash, text
 * color, lift and status stay consistent.
 */
using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using CalneTo.App.Shell;
using CalneTo.Core.Garden;

namespace CalneTo.App.Garden;

/// <summary>Wraps the shelf into columns no narrower than the given minimum, with a gap between rows.</summary>
internal sealed class ShelfPanel : Panel
{
    /// <summary>
    /// Smallest column width allowed when room permits, and the vertical space between rows.
    /// </summary>
    private readonly double _min;
    private readonly double _rowGap;

    public ShelfPanel(double min, double rowGap)
    {
        _min = min;
        _rowGap = rowGap;
    }

    public void Select(string key)
    {
        // Every tile is assigned, so the previous pick is cleared; if no key matches, none stays
        // picked, and duplicate keys would all be picked.
        foreach (var column in Children.OfType<ShelfColumnView>()) column.Picked = column.Key == key;
    }

    private (int Cols, double Width) Fit(double width)
    {
        // With unbounded or non-positive width, it assumes room for four minimum columns. Example:
        // width 500 and _min 120 give floor(4.16) = 4 columns of 125; width 100 still gives one
        // column, of width 100.
        if (double.IsInfinity(width) || width <= 0) width = _min * 4;
        var cols = Math.Max(1, (int)Math.Floor(width / _min));
        return (cols, width / cols);
    }

    protected override Size MeasureOverride(Size available)
    {
        var (cols, width) = Fit(available.Width);
        var height = 0.0;
        var rowHeight = 0.0;
        for (var i = 0; i < Children.Count; i++)
        {
            // Unbounded height lets each tile report its natural height; ArrangeOverride later
            // reuses these DesiredSize values.
            Children[i].Measure(new Size(width, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            // A row closes at its last column or at the last child. The gap is added only once
            // height is non-zero, so rows of 140 and 120 with gap 16 total 276.
            if (i % cols == cols - 1 || i == Children.Count - 1)
            {
                height += rowHeight + (height > 0 ? _rowGap : 0);
                rowHeight = 0;
            }
        }
        // With unbounded width this reports four minimum columns, since Fit chose that width.
        return new Size(double.IsInfinity(available.Width) ? width * cols : available.Width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var (cols, width) = Fit(final.Width);
        var top = 0.0;
        var rowHeight = 0.0;
        for (var i = 0; i < Children.Count; i++)
        {
            var col = i % cols;
            // Tiles fill left to right, then top to bottom, each at its measured height rather
            // than the row's height.
            Children[i].Arrange(new Rect(col * width, top, width, Children[i].DesiredSize.Height));
            rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            // Top advances only after a full row; a trailing partial row needs no advance.
            if (col == cols - 1)
            {
                top += rowHeight + _rowGap;
                rowHeight = 0;
            }
        }
        return final;
    }
}

/// <summary>One pot on a tile of the shelf: who grew here, how long, the stage it reached.</summary>
internal sealed class ShelfColumnView : Button
{
    public string Key { get; }
    private readonly Border _wash;
    private readonly TextBlock _days;
    private readonly FrameworkElement _plant;
    private bool _picked;
    private bool _hovering;

    /// <param name="pick">What a tap does.</param>
    public ShelfColumnView(string key, PlantStage stage, bool gold, string days, string dates,
        PotMark? mark, double room, string description, Action pick)
    {
        Key = key;
        Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"];
        HorizontalAlignment = HorizontalAlignment.Stretch;
        var body = new StackPanel();
        // Six pixels above the given room leave space for the hover lift.
        var stand = new Grid { Height = room + 6 };
        // Highlight layer behind the plant, colored only by Paint.
        _wash = new Border { CornerRadius = new CornerRadius(18), Margin = new Thickness(6, 0, 6, 0) };
        stand.Children.Add(_wash);
        _plant = PlantArt.Framed(stage, 88, true, gold);
        _plant.HorizontalAlignment = HorizontalAlignment.Center;
        _plant.VerticalAlignment = VerticalAlignment.Bottom;
        // Paint casts this transform to move the plant, so it must stay a TranslateTransform.
        _plant.RenderTransform = new TranslateTransform();
        stand.Children.Add(_plant);
        body.Children.Add(stand);
        body.Children.Add(new Plank());
        var caption = new StackPanel { Spacing = 1, Padding = new Thickness(4, 8, 4, 0) };
        _days = GardenKit.Fredoka(days, 16, GardenKit.B("SXTextBrush"));
        _days.HorizontalAlignment = HorizontalAlignment.Center;
        caption.Children.Add(_days);
        var when = GardenKit.Nunito(dates, 11, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"));
        when.HorizontalAlignment = HorizontalAlignment.Center;
        caption.Children.Add(when);
        // Fixed height keeps captions equal whether or not a badge is shown, so tiles line up.
        var awards = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Height = 15, HorizontalAlignment = HorizontalAlignment.Center };
        // A null mark adds nothing and leaves the row empty.
        switch (mark)
        {
            case PotMark.Best:
                awards.Children.Add(GardenKit.Crown(9, GardenKit.B("SXSunInkBrush")));
                awards.Children.Add(GardenKit.Nunito(GardenWords.Best, 11, FontWeights.ExtraBold, GardenKit.B("SXSunInkBrush")));
                break;
            case PotMark.New:
                awards.Children.Add(GardenKit.Nunito(GardenWords.New, 11, FontWeights.ExtraBold, GardenKit.B("SXLeafInkBrush")));
                break;
        }
        caption.Children.Add(awards);
        body.Children.Add(caption);
        Content = body;
        AutomationProperties.SetName(this, description);
        ToolTipService.SetToolTip(this, description);
        PointerEntered += (_, _) => { _hovering = true; Paint(); };
        PointerExited += (_, _) => { _hovering = false; Paint(); };
        Click += (_, _) => pick();
        // Runs last, after every field Paint reads is assigned.
        Paint();
    }

    public bool Picked
    {
        get => _picked;
        // Repaints on every set, even when the value is unchanged.
        set { _picked = value; Paint(); }
    }

    private void Paint()
    {
        // Picked takes precedence over hover.
        _wash.Background = _picked ? GardenKit.B("SXBrandWashBrush") : _hovering ? GardenKit.RoleAt("SXSunk", 0.7) : Theme.Clear;
        _days.Foreground = GardenKit.B(_picked ? "SXBrandInkBrush" : "SXTextBrush");
        ((TranslateTransform)_plant.RenderTransform).Y = _hovering ? -4 : 0; // lifts a little to say click me
        // The status is cleared to empty when not picked.
        AutomationProperties.SetItemStatus(this, _picked ? CalneTo.Core.Languages.Lang.T("Selected") : "");
    }
}

/// <summary>The bench under the plant: a strip with a soft shadow below it.</summary>
internal sealed class Plank : Grid
{
    public Plank()
    {
        Height = 9;
        Background = GardenKit.B("SXLineBrush");
        // Shifted three pixels down so the shadow hangs below the bench.
        Children.Add(new Rectangle { Height = 3, Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0x38, 0, 0, 0)), VerticalAlignment = VerticalAlignment.Bottom, RenderTransform = new TranslateTransform { Y = 3 } });
        // The bench takes no pointer input and stays out of the screen-reader tree.
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
    }
}
