/*
 * Builds the protection screens' shared WinUI elements in code, taking every colour from named
 * theme brushes. ListRow lays out a three-column grid, and GlyphTile and ChevronGlyph are sized to
 * fill its lead and trail slots. CardButton wraps such content in a tappable surface. WhereRows
 * turns a list of WhereRow records into divided rows, choosing for each row a ready glyph, a Link
 * button or a caption. Each call builds fresh elements and keeps no state between calls, but the
 * SXPlainButton style must already be in the application resources before any button is built.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.App.SleepMode;
using CalneTo.Core.Protect;
using System;
using System.Collections.Generic;

namespace CalneTo.App.Protect;

/// <summary>Shared internals for the protection screens — the list rows, the Nunito
/// title/caption stacks, the glyph tiles, dividers, card buttons, links and the per-browser
/// link rows. Everything follows the shell-theme light/dark palette.</summary>
internal static class BrowsingKit
{
    // ── Shared glyphs (rows, tiles, banners) ──
    public const string Chevron = "\uE76C";
    public const string Globe = "\uE774";
    public const string Play = "\uE768";
    public const string Unlock = "\uE785";
    public const string Search = "\uE721";
    public const string Refresh = "\uE72C";

    /// <summary>A list row: an optional leading element, a Nunito title with a caption
    /// secondary line, and an optional trailing control.</summary>
    public static Grid ListRow(FrameworkElement? lead, string title, string line, FrameworkElement? trail = null)
    {
        var row = new Grid
        {
            ColumnSpacing = 16,
            MinHeight = 56,
        };
        // The auto, star, auto columns keep lead and trail at their natural widths while the text
        // takes all the remaining width. The columns are added even when lead or trail is null, so
        // the text always sits in column 1.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (lead != null)
        {
            // This alters the caller's element in place. Without a Grid.SetColumn call, the lead
            // stays in the default column 0.
            lead.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(lead);
        }
        var text = Kit.Stack(2,
            Kit.Nunito(title, 16, FontWeights.Black, "SXTextBrush"),
            Kit.Text(line, "SXCaption", "SXText2Brush"));
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        if (trail != null)
        {
            trail.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trail, 2);
            row.Children.Add(trail);
        }
        return row;
    }

    /// <summary>The leading tile of a Protect list row — a soft rounded square holding a thin
    /// glyph.</summary>
    public static FrameworkElement GlyphTile(string glyph) => new Border
    {
        Width = 32,
        Height = 32,
        CornerRadius = new CornerRadius(9),
        Background = SleepKit.B("SXSunkBrush"),
        Child = SleepKit.Glyph(glyph, 14, SleepKit.B("SXText2Brush")),
    };

    /// <summary>The trailing chevron a navigating list row carries.</summary>
    public static FrameworkElement ChevronGlyph() => SleepKit.Glyph(Chevron, 12, SleepKit.B("SXText3Brush"));

    /// <summary>A 1px hairline rule in the soft line brush.</summary>
    public static FrameworkElement Divider() => new Microsoft.UI.Xaml.Shapes.Rectangle
    {
        Height = 1,
        Fill = SleepKit.B("SXLineSoftBrush"),
    };

    /// <summary>A tappable list row: the shared plain button with an 18 px corner carrying
    /// [content], with the shell's 0.06 brand hover wash.</summary>
    public static Button CardButton(FrameworkElement content, Action action, string name)
    {
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = content,
            Padding = new Thickness(12, 10, 12, 10),
            Background = SleepKit.B("SXSurfaceBrush"),
            BorderBrush = SleepKit.B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(button, name);
        // Hovering swaps Background to a 0.06 brand wash. Leaving always restores SXSurfaceBrush,
        // so a Background the caller sets after construction is replaced after the first hover.
        button.PointerEntered += (_, _) => button.Background = Shell.Theme.Wash(button, "SXBrand", 0.06);
        button.PointerExited += (_, _) => button.Background = SleepKit.B("SXSurfaceBrush");
        // The handler ignores sender and event args and runs action once per Click.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>The per-browser link rows — one row per discovered browser: its name, then
    /// either a ready mark, a brand Enable link, or its status words in a quiet caption; with no
    /// browsers, a single no-browsers caption. [openBrowsers] wires the Enable links; null
    /// renders them quiet.</summary>
    public static FrameworkElement WhereRows(IReadOnlyList<WhereRow> rows, Action? openBrowsers)
    {
        var column = new StackPanel();
        // With no rows, the method returns early with a single caption and 12 px of vertical
        // margin, and draws no dividers.
        if (rows.Count == 0)
        {
            var empty = Kit.Text(BrowsingWords.NoBrowsers, "SXCaption", "SXText3Brush");
            empty.Margin = new Thickness(0, 12, 0, 12);
            column.Children.Add(empty);
            return column;
        }
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // A divider goes before every row except the first, so n rows give n − 1 rules. For
            // example, three browsers yield row, rule, row, rule, row.
            if (i > 0) column.Children.Add(Divider());
            var grid = new Grid { MinHeight = 44 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = Kit.Nunito(row.Name, 15, FontWeights.Black, "SXTextBrush");
            name.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(name);
            // The order of the arms decides the result. A NeedsCalneTo row with openBrowsers null skips
            // the second arm and falls through to the default, showing its Words as a quiet
            // caption, just like any other state that is not Connected.
            FrameworkElement status = row.State switch
            {
                BrowserLinkState.Connected => SleepKit.Glyph("\uE73E", 14, SleepKit.B("SXLeafInkBrush")),
                BrowserLinkState.NeedsCalneTo when openBrowsers != null => Link(row.Words, openBrowsers),
                _ => Kit.Text(row.Words, "SXCaption", "SXText3Brush"),
            };
            status.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(status, 1);
            grid.Children.Add(status);
            // Screen readers hear the name and words joined by a comma, so a row named A with
            // words B reads "A, B". This holds even for a Connected row, whose words are not shown on
            // screen.
            AutomationProperties.SetName(grid, row.Name + ", " + row.Words);
            column.Children.Add(grid);
        }
        return column;
    }

    /// <summary>An inline brand link — the shell's plain button carrying brand-ink Nunito
    /// text.</summary>
    public static Button Link(string text, Action action)
    {
        // The small padding keeps the link inline with nearby text. Unlike CardButton, it sets no
        // background and wires no hover handlers.
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = Kit.Nunito(text, 14, FontWeights.Black, "SXBrandInkBrush"),
            Padding = new Thickness(4, 2, 4, 2),
        };
        // The accessible name is the same string as the visible text, so a reader announces
        // exactly what is shown.
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => action();
        return button;
    }
}
