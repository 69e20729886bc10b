/*
 * Builds the coins sheet as a self-contained modal: a dimming scrim with a centered, scrolling
 * card on top. Coins is the only entry point and reads the model top to bottom. It adds the
 * balance header, the optional savings card and week strip, the earning rows split by thin
 * dividers, and a footer, then wraps the stack in the private constructor. The same close delegate
 * serves both the scrim tap and Escape, so the caller decides what dismissal does. Each section
 * sets its own automation name, so a screen reader hears one summary per card or row.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Kip;
using CalneTo.Core.Languages;
using Windows.UI;

namespace CalneTo.App.Shop;

// The shop's modal sheet: the coins ledger, a card centered over a dimming scrim.
internal sealed class ShopSheet : Grid
{
    /// <summary>
    /// Kept so the Escape handler can call the same delegate the scrim uses.
    /// </summary>
    private readonly Action _close;
    private ShopSheet(FrameworkElement content, double width, double height, Action close, string name)
    {
        _close = close;

        // Alpha 0x66 is 102 of 255, about 40% black, so the page behind stays faintly visible.
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)) };
        // The card is added after the scrim and sits above it as a sibling, so taps on the card
        // never reach this handler; only taps on the bare scrim close.
        scrim.Tapped += (_, _) => close();
        Children.Add(scrim);

        var card = new Border
        {
            Width = width,
            MaxHeight = height,
            Background = ShopKit.B("SXPageBrush"),
            BorderBrush = ShopKit.B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 24),
            Child = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                IsTabStop = true,
            },
        };
        // The card's MaxHeight caps it at the given height less nothing; content taller than that
        // scrolls inside the ScrollViewer rather than growing the card.
        Children.Add(card);

        // Escape dismisses, as a modal must — and the card takes the keyboard, so
        // its scroll and its content are reachable rather than decorative.
        KeyDown += (_, e) =>
        {
            // Key events bubble from the focused element inside the card up to this grid, so
            // Escape is caught wherever focus sits; other keys pass through untouched.
            if (e.Key != Windows.System.VirtualKey.Escape) return;
            // Marked handled so the key stops here and no outer handler sees the same Escape.
            e.Handled = true;
            _close();
        };

        Loaded += (_, _) =>
        {
            // Focus can only move to elements already in the live tree, which is why this waits
            // for Loaded; the search is limited to the card so focus never lands on the scrim.
            if (FocusManager.FindFirstFocusableElement(card) is Control first)
                first.Focus(FocusState.Programmatic);
        };

        // Gives the whole modal one accessible name, the localized title passed in by the factory.
        AutomationProperties.SetName(this, name);
    }

    /// <summary>
    /// Builds the content stack in reading order and hands it to the constructor at 520 wide and at
    /// most 640 high.
    /// </summary>
    public static ShopSheet Coins(CoinsSheetModel model, Action close)
    {
        var stack = new StackPanel { Spacing = 16, Padding = new Thickness(16) };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        head.Children.Add(ShopKit.Coin(64));
        var headText = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // The balance is marked as heading level 1 and the rows label as level 2, so heading
        // navigation jumps first to the balance, then to the list.
        var balance = Kit.Fredoka(model.Balance, 34, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(balance, AutomationHeadingLevel.Level1);
        headText.Children.Add(balance);
        headText.Children.Add(Kit.Text(KipWords.Keep, "SXBody", "SXText2Brush"));
        head.Children.Add(headText);
        stack.Children.Add(head);

        // The property pattern adds the savings card only when Saving is non-null; likewise Week
        // below.
        if (model.Saving is { } saving) stack.Children.Add(Saving(saving));

        // Week is a three-part tuple of title, count and the list of days, unpacked by position.
        if (model.Week is { } week)
            stack.Children.Add(Week(week.Item1, week.Item2, week.Item3));

        // Uppercasing is culture-invariant so the overline reads the same under any UI culture.
        var rowsLabel = Kit.Text(KipWords.TodayOnly.ToUpperInvariant(), "SXOverline", "SXText2Brush");
        rowsLabel.Margin = new Thickness(0, 8, 0, 0);
        AutomationProperties.SetHeadingLevel(rowsLabel, AutomationHeadingLevel.Level2);
        stack.Children.Add(rowsLabel);
        var rows = new StackPanel();
        for (var i = 0; i < model.Rows.Count; i++)
        {
            // A divider goes before every row but the first: three rows give two dividers, one row
            // gives none, and an empty list leaves the label above an empty panel.
            if (i > 0)
                rows.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Height = 2,
                    RadiusX = 1,
                    RadiusY = 1,
                    Fill = ShopKit.B("SXLineSoftBrush"),
                });
            rows.Children.Add(Row(model.Rows[i]));
        }
        stack.Children.Add(rows);

        var foot = Kit.Text(KipWords.Foot, "SXBody", "SXText3Brush");
        foot.TextAlignment = TextAlignment.Center;
        foot.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(foot);

        // The 24-pixel top and bottom card margin keeps a strip of scrim visible even when the
        // window is shorter than 640.
        return new ShopSheet(stack, 520, 640, close, Lang.T("Your coins"));
    }

    // The savings goal as a card: the ember in its worn item beside the title,
    // the count, a progress bar and the pace line.
    private static Border Saving(SavingCard saving)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        // The fixed 72-pixel column matches the 72-pixel box that holds the ember, leaving the
        // star column for the text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A missing item id falls back to 0 before the cast, so an unknown item still renders with
        // the default wear rather than failing.
        var moodWear = (EmberWear)(EmberWardrobe.Wear.TryGetValue(saving.Item.Id, out var w) ? w : 0);
        // A size of 208/3, about 69.3, fits just inside the 72-pixel box below.
        var emberImage = new CalneTo.App.Shell.EmberView(208d / 3, EmberMood.Happy, EmberStage.Glow, EmberPose.Idle, moodWear, true, 1, false)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // A fixed box keeps the column steady whatever the ember view measures to, and top
        // alignment pins it beside the title line.
        var ember = new Grid { Width = 72, Height = 72, VerticalAlignment = VerticalAlignment.Top };
        ember.Children.Add(emberImage);
        grid.Children.Add(ember);

        var right = new StackPanel { Spacing = 8 };
        // The title and the count share one line.
        var titleRow = new Grid();
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(Kit.Fredoka(saving.Title, 19, "SXTextBrush"));
        var count = Kit.Nunito(saving.Count, 15, FontWeights.Black, "SXSunInkBrush", false);
        count.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(count, 1);
        titleRow.Children.Add(count);
        right.Children.Add(titleRow);
        right.Children.Add(Bar(saving.Progress, ShopKit.B("SXSunBrush"), 10));
        // The pace line appears only when Pace is non-null; no empty text block is left behind.
        if (saving.Pace is { } pace) right.Children.Add(Kit.Text(pace, "SXBody", "SXText2Brush"));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        // Surface, line and a heavier bottom edge frame the card.
        var card = new Border
        {
            Background = ShopKit.B("SXSurfaceBrush"),
            BorderBrush = ShopKit.B("SXLineBrush"),
            BorderThickness = new Thickness(2, 2, 2, 6),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(16, 16, 16, 12),
            Child = grid,
        };
        // OfType<string> drops a null Pace, so the name never ends in a stray comma.
        AutomationProperties.SetName(card, string.Join(", ",
            new[] { saving.Title, saving.Count, saving.Pace }.OfType<string>()));
        return card;
    }

    // A filled progress track, real at measure-time: the width lands on the
    // track's first layout, and never shrinks below the pill's own round end.
    private static Grid Bar(double value, Brush fill, double height)
    {
        // The sunk track fills the whole grid; the filled border is left-aligned over it and sized
        // only from SizeChanged.
        var bar = new Grid { Height = height };
        bar.Children.Add(new Border { Background = ShopKit.B("SXSunkBrush"), CornerRadius = new CornerRadius(height / 2) });
        var filled = new Border { Background = fill, CornerRadius = new CornerRadius(height / 2), HorizontalAlignment = HorizontalAlignment.Left };
        bar.Children.Add(filled);
        // Runs on every resize, so the fill follows the track. With a 300-wide track and height
        // 10: value 0.4 gives 120, value 0.01 gives 3 raised to 10, and value 0 or below gives 0
        // so nothing shows.
        bar.SizeChanged += (_, e) => filled.Width = value <= 0 ? 0 : Math.Max(e.NewSize.Width * value, height);
        return bar;
    }

    // The week's pledge: a title over one line of coins, then the seven days.
    // Soft wash, no border.
    private static Border Week(string title, string count, IReadOnlyList<PledgeDay> days)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Kit.Fredoka(title, 20, "SXTextBrush"));
        var countText = Kit.Nunito(count, 15, FontWeights.Black, "SXSunInkBrush", false);
        countText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(countText, 1);
        grid.Children.Add(countText);

        var track = new Grid();
        // One equal star column per entry, so the strip adapts to however many days the list
        // holds.
        for (var i = 0; i < days.Count; i++)
        {
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var day = days[i];
            // A kept day earns the coin itself, warm — the reward tells the truth.
            FrameworkElement mark = day.Mark switch
            {
                PledgeMark.Pledged => ShopKit.Coin(38),
                PledgeMark.Missed => MissedMark(),
                _ => new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 36, Height = 36, Fill = ShopKit.B("SXSunkBrush") },
            };
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            // The 40-high slot is a little taller than the 38 coin, so kept and unkept days keep
            // their letters on one baseline.
            var slot = new Grid { Height = 40 };
            slot.Children.Add(mark);
            // Today's letter is drawn heavier and in the main text brush; every other day uses
            // ExtraBold and the secondary brush.
            var letter = Kit.Nunito(day.Letter, 14,
                day.Today ? FontWeights.Black : FontWeights.ExtraBold,
                day.Today ? "SXTextBrush" : "SXText2Brush", false);
            letter.HorizontalAlignment = HorizontalAlignment.Center;
            var cell = new StackPanel { Spacing = 8 };
            cell.Children.Add(slot);
            cell.Children.Add(letter);
            Grid.SetColumn(cell, i);
            track.Children.Add(cell);
        }

        var week = new Border
        {
            Background = ShopKit.B("SXSunTintBrush"),
            CornerRadius = new CornerRadius(26),
            Padding = new Thickness(16),
        };
        // The header grid and the day track are stacked in that order.
        week.Child = new StackPanel { Spacing = 14, Children = { grid, track } };
        // Only the title and count are spoken; the per-day marks carry no names of their own.
        AutomationProperties.SetName(week, title + ", " + count);
        return week;
    }

    // The day not kept: a dotted ring around a small glyph.
    private static Grid MissedMark()
    {
        var g = new Grid { Width = 36, Height = 36 };
        // A dotted ring in a half-strength tone.
        g.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Stroke = Theme.Wash(g, "SXText3", 0.5), StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 1.5, 1.5 } });
        var glyph = ShopKit.Glyph("\uE711", 13, ShopKit.B("SXText3Brush"), true);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(glyph);
        return g;
    }

    // One way to earn coins: its mark, title and line, and the coins it pays.
    private static Grid Row(CoinRow row)
    {
        // Any id other than the three named ones takes the last set, so new kinds of row still
        // render with a mark and colors.
        var (icon, wash, ink) = row.Id switch
        {
            "pledge" => ("\uEB51", "SXLeafTintBrush", "SXLeafInkBrush"),
            "checkin" => ("\uE708", "SXBrandTintBrush", "SXBrandInkBrush"),
            "read" => ("\uE736", "SXSkyTintBrush", "SXSkyInkBrush"), // ReadingMode
            _ => ("\uE734", "SXSunTintBrush", "SXSunInkBrush"),
        };

        // Three columns: the mark, the text, what it pays.
        var grid = new Grid
        {
            ColumnSpacing = 14,
            Padding = new Thickness(0, 10, 0, 10),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var mark = new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(12),
            Background = ShopKit.B(wash),
            Child = ShopKit.Glyph(icon, 19, ShopKit.B(ink), true),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The mark stays in column 0 by default, since no column is set for it.
        grid.Children.Add(mark);

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Fredoka(row.Title, 20, "SXTextBrush"));
        text.Children.Add(Kit.Text(row.Line, "SXBody", "SXText2Brush"));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var pays = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        pays.Children.Add(ShopKit.Coin(24));
        // The payout text shares the coin's vertical centering so both sit on one line with the
        // check.
        var pill = Kit.Fredoka(row.Pays, 19, "SXSunInkBrush");
        pill.VerticalAlignment = VerticalAlignment.Center;
        pays.Children.Add(pill);

        // A finished row earns a check beside its pay.
        if (row.Done)
        {
            var done = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(16),
                Background = ShopKit.B("SXLeafBrush"),
                Child = ShopKit.Glyph("\uE73E", 15, ShopKit.Fixed(0xFFFFFF, 1), true),
            };
            pays.Children.Add(done);
        }

        // The Auto column sizes to this panel, so a longer payout or the check narrows the star
        // text column rather than clipping.
        Grid.SetColumn(pays, 2);
        grid.Children.Add(pays);

        // The spoken name joins title, line and pay with commas and adds the localized Done only
        // for finished rows.
        AutomationProperties.SetName(grid, $"{row.Title}, {row.Line}, {row.Pays}{(row.Done ? ", " + Lang.T("Done") : "")}");
        return grid;
    }
}
