/*
 * Builds the pieces of a two-column dialog sheet, and every call creates new elements with no
 * state shared between calls. Build puts a caller-made stage in a fixed-width left column and a
 * stacked heading, optional text and extra content in the right column. Below them sits a
 * right-aligned button footer, and the whole stack goes to JourneySheet with the close action,
 * width and title. EmberGlow, ChangeLine and TickRow make elements that callers pass into Build as
 * the stage or content.
 */
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.Core.Languages;
using System;
using Windows.Foundation;

namespace CalneTo.App.Today;

/// <summary>
/// The two-column sheet the other plans use, factored out so every caller
/// rides the same shared system rather than a second copy of it.
/// </summary>
internal static class SideDialog
{
    /// <summary>
    /// The buttons land in the footer left to right in the order given. With no buttons, the footer
    /// border is still drawn but stays empty.
    /// </summary>
    public static FrameworkElement Build(string title, string? line, UIElement stage, UIElement content, Action close, double width = 760, double stageWidth = 230, params Button[] buttons)
    {
        var shell = new Grid { ColumnSpacing = 34, Padding = new Thickness(42, 40, 42, 34) };
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(stageWidth) });
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        shell.Children.Add(stage);

        var headline = Kit.Fredoka(title, 31, "SXTextBrush");
        headline.TextWrapping = TextWrapping.Wrap;
        headline.TextTrimming = TextTrimming.None;
        // A level-one heading lets screen-reader users jump straight to the sheet's title.
        AutomationProperties.SetHeadingLevel(headline, AutomationHeadingLevel.Level1);
        var copy = new StackPanel
        {
            Margin = new Thickness(0, 6, 0, 0),
            Children = { headline },
        };
        if (line is not null)
        {
            var body = Kit.Nunito(line, 17.5, FontWeights.Bold, "SXText2Brush", wrap: true);
            body.LineHeight = 24.5;
            body.Margin = new Thickness(0, 8, 0, 0);
            copy.Children.Add(body);
        }
        // Only content that is a FrameworkElement joins the column, and its own top margin is
        // overwritten with 24 to separate it from the text above. Any other UIElement is not
        // added.
        if (content is FrameworkElement extra)
        {
            extra.Margin = new Thickness(0, 24, 0, 0);
            copy.Children.Add(extra);
        }
        Grid.SetColumn(copy, 1);
        shell.Children.Add(copy);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var b in buttons) row.Children.Add(b);
        var sheet = new StackPanel
        {
            Children =
            {
                shell,
                new Border
                {
                    Background = Theme.Get("SXSunkBrush"),
                    BorderBrush = Theme.Get("SXLineSoftBrush"),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(28, 20, 28, 20),
                    Child = row,
                },
            },
        };
        // Cycle makes Tab wrap from the last focusable element back to the first, keeping keyboard
        // focus inside the sheet.
        return new JourneySheet(sheet, close, width, background: Theme.Get("SXSurfaceBrush"), name: title)
        {
            TabFocusNavigation = KeyboardNavigationMode.Cycle,
        };
    }

    /// The hero ember's glow, on the sheet's own page colour and clipped
    /// at the bottom of the stage.
    public static Grid EmberGlow(double height, EmberView ember)
    {
        var stage = new Grid { Height = height, VerticalAlignment = VerticalAlignment.Top };
        // The negative margins let the 300-wide ellipse spread 100 past each side of the stage and
        // sink 50 below its bottom edge, so only the glow's upper part shows.
        stage.Children.Add(new Ellipse
        {
            Width = 300, Height = 120,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(-100, 0, -100, -50),
            Fill = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop { Color = Windows.UI.Color.FromArgb(46, 160, 140, 243), Offset = 0 },
                    new GradientStop { Color = Windows.UI.Color.FromArgb(0, 160, 140, 243), Offset = 1 },
                },
            },
        });
        ember.VerticalAlignment = VerticalAlignment.Bottom;
        ember.HorizontalAlignment = HorizontalAlignment.Center;
        // The ember is decoration here: keep it out of the announced UIA tree.
        AutomationProperties.SetAccessibilityView(ember, AccessibilityView.Raw);
        stage.Children.Add(ember);
        // The clip is rebuilt on every resize. It reaches 100 beyond each side but stops at the
        // given height, so the glow can spill sideways and is cut at the bottom. For example, a
        // 230-wide stage of height 200 gets a clip at x -100, 430 wide and 200 tall.
        stage.SizeChanged += (_, e) => stage.Clip = new RectangleGeometry
        {
            Rect = new Rect(-100, 0, e.NewSize.Width + 200, height),
        };
        return stage;
    }

    /// "From  →  to", the switcher's vocabulary. Reads as one name.
    public static FrameworkElement ChangeLine(string? from, string to)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        // When from is null, only the target is shown and it alone becomes the row's name.
        if (from is not null)
        {
            row.Children.Add(Kit.Nunito(from, 16, FontWeights.Black, "SXText3Brush"));
            var arrow = ShopKit.Glyph("\uE72A", 13, Theme.Get("SXText3Brush"), true);
            arrow.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(arrow);
        }
        row.Children.Add(Kit.Nunito(to, 16, FontWeights.Black, "SXBrandInkBrush"));
        // The arrow glyph has no spoken text, so the name spells out the change. For from "A" and
        // to "B" it reads through the "{0} to {1}" pattern.
        AutomationProperties.SetName(row, from is null ? to : Lang.F("{0} to {1}", from, to));
        return row;
    }

    /// A leaf-ticked promise line, the purchase dialog's pattern.
    public static FrameworkElement TickRow(string text)
    {
        var row = new Grid { ColumnSpacing = 11 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var tick = ShopKit.Glyph("\uE930", 21, Theme.Get("SXLeafInkBrush"), false);
        // Top alignment plus a 1-pixel nudge keeps the tick level with the first line when the
        // text wraps onto several lines.
        tick.VerticalAlignment = VerticalAlignment.Top;
        tick.Margin = new Thickness(0, 1, 0, 0);
        row.Children.Add(tick);
        // The star column takes the remaining width, which lets the wrapping text use whatever
        // space the tick leaves.
        var line = Kit.Nunito(text, 17, FontWeights.ExtraBold, "SXTextBrush", wrap: true);
        Grid.SetColumn(line, 1);
        row.Children.Add(line);
        // One reading owner: the glyph and the line are announced as one name.
        AutomationProperties.SetName(row, text);
        return row;
    }
}
