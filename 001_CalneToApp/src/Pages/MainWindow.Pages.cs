/*
 * Lays out page content: EvenChips measures every child with unlimited space and uses the widest
 * one as a shared cell width. It then picks one row, two per row, or one column, and arranges the
 * chips on that grid. SignInPage wraps the sign-in options in a centred card and runs a callback
 * when sign-in succeeds. ComingPage shows a place's title, glyph and a one-line description.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.FirstRun;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.Languages;
using Windows.Foundation;
using System;
using System.Linq;

namespace CalneTo.App.Pages;

internal sealed class EvenChips : Panel
{
    private readonly double spacing;
    /// <summary>
    /// Set by MeasureOverride and read by ArrangeOverride, so an arrange pass uses the grid chosen
    /// by the last measure.
    /// </summary>
    private double _cell;
    private int _across;
    public EvenChips(double spacing) { this.spacing = spacing; _across = 1; }
    protected override Size MeasureOverride(Size available)
    {
        // With three 80-wide chips and spacing 8, all three fit on one row only when the width is
        // at least 3*80+2*8 = 256.
        bool Fits(int across) => double.IsInfinity(available.Width)
            || across * _cell + (across - 1) * spacing <= available.Width;
        _cell = 0;
        foreach (UIElement child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _cell = Math.Max(_cell, child.DesiredSize.Width);
        }
        int count = Children.Count;
        // Remainder columns would stretch to fill an even split and look uneven, so
        // only an even count may take the two-up arrangement.
        _across = count == 0 ? 1 : Fits(count) ? count : (count % 2 == 0 && Fits(2) ? 2 : 1);
        // In one column the shared width is capped at the available width, so a wide chip is
        // arranged narrower than it measured.
        if (_across == 1 && !double.IsInfinity(available.Width)) _cell = Math.Min(_cell, available.Width);
        double height = Children.Count == 0 ? 0 : Children.Max(c => c.DesiredSize.Height);
        // Ceiling division: four chips at two across give two rows.
        int rows = (count + _across - 1) / Math.Max(1, _across);
        return new Size(_across * _cell + (_across - 1) * spacing,
                        rows * height + Math.Max(0, rows - 1) * spacing);
    }
    protected override Size ArrangeOverride(Size final)
    {
        double height = Children.Count == 0 ? 0 : Children.Max(c => c.DesiredSize.Height);
        for (int i = 0; i < Children.Count; i++)
        {
            // Row-major order: at two across, child 3 lands in column 1, row 1.
            int column = i % _across, row = i / _across;
            Children[i].Arrange(new Rect(column * (_cell + spacing), row * (height + spacing),
                                         _cell, height));
        }
        // Reports the offered size rather than the grid's own extent.
        return final;
    }
}

/// <summary>Sign in (or create) inside the window.</summary>
public sealed class SignInPage : UserControl
{
    public SignInPage(Account account, Action done)
    {
        var options = new SignInOptions(account) { Margin = new Thickness(0, 6, 0, 0) };
        // The callback runs every time the options raise Succeeded.
        options.Succeeded += done;
        var intro = Kit.Text(FirstRunWords.BackLine, "SXBody", "SXText2Brush");
        intro.TextAlignment = TextAlignment.Center;
        intro.HorizontalAlignment = HorizontalAlignment.Center;
        var body = new StackPanel { Spacing = 16, Padding = new Thickness(8, 12, 8, 12),
                                    HorizontalAlignment = HorizontalAlignment.Center };
        body.Children.Add(intro); body.Children.Add(options);
        Content = Kit.Page(Lang.T("Sign in to CalneTo"), Kit.Card(body));
    }
}

/// <summary>The honest version of a tile that is not yet here. It says what the place will be
/// rather than offering a view that was never built.</summary>
public sealed class ComingPage : UserControl
{
    public ComingPage(Shell.Place place)
    {
        string intent = place switch
        {
            Shell.Place.Journey => Lang.T("Your path, day by day: the milestones you’ve passed and the ones ahead."),
            Shell.Place.Community => Lang.T("The rooms and threads you share with others on the same road."),
            Shell.Place.Challenges => Lang.T("Challenges to join, and how far you’ve come in each."),
            Shell.Place.SlipTracker => Lang.T("Your own record of slips and what led to them, private to you."),
            Shell.Place.Partner => Lang.T("The person who holds your key, and what they’re told."),
            _ => "",
        };
        Content = Kit.Page(Shell.Places.Title(place), Kit.Card(
            Kit.Row(16, Kit.Badge(Shell.Places.Glyph(place), "SXBrandTintBrush", "SXBrandInkBrush", 56),
                Kit.Stack(4, Kit.Text(Lang.T("Coming to Windows"), "SXTitle"), Kit.Text(intent, "SXBody")))));
    }
}
