/*
 * Builds the schedule screens' shared controls as plain WinUI element trees, each returned ready
 * to insert. Brushes are looked up by resource key through SleepKit.B, and text comes from Kit's
 * text helpers. Elements whose drawing depends on their laid-out width (the day bar, the card grid
 * and the progress bar) draw again from their own SizeChanged handlers, so each shows nothing
 * meaningful until its first layout pass. Clickable pieces keep no state of their own: they run
 * the caller's action, and the caller builds them again with new arguments to show a new value or
 * pick. Each interactive piece sets its own automation name, and where it applies a "Selected"
 * item status.
 */
namespace CalneTo.App.Apps;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Shell;
using CalneTo.App.SleepMode;
using CalneTo.Core.Guard;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;

/// The bar is "your day": the day's own rest windows in a quiet tone
/// over the band's twenty-four hours. Taken spans are not drawn again:
/// while resting, the ring already shows them, and one block through the
/// whole bar reads as the account running out, which it does not do.
internal static class ScheduleKit
{
    /// <summary>
    /// CardMinimum and CardGap drive how many cards CardGrid puts in a row. CardGap is also reused
    /// as a corner radius, a padding and a font size elsewhere in this class, so changing it
    /// changes those too.
    /// </summary>
    public const double CardMinimum = 400;
    public const double CardGap = 16;
    public const double CardIcon = 56;
    public const double CardBar = 10;

    internal const double ChoiceLine = 1.5;
    internal const double ChoiceMinimum = 132;

    /// <summary>
    /// The theme is read on every call, not cached. A bar repainted by a resize picks up the
    /// current theme's brush, but one that is not repainted keeps the brush it was drawn with.
    /// </summary>
    public static Brush DayRest() =>
        Theme.Current != ElementTheme.Dark ? SleepKit.B("SXBrandLipBrush") : SleepKit.B("SXBrandBrush");

    /// <summary>
    /// For Rests, rests and now are in minutes of a 1440-minute day. For Used, used is a share where
    /// 1 means fully used. Any other kind shows only a soft track.
    /// </summary>
    public static FrameworkElement DayBar(
        ScheduleCard.BarKind kind, double used,
        IReadOnlyList<DayPiece> rests, int? now, double height = ScheduleKit.CardBar)
    {
        var bar = new Grid { Height = height };
        var track = new Border
        {
            Background = SleepKit.B("SXSunkBrush"),
            CornerRadius = new CornerRadius(height / 2),
        };
        bar.Children.Add(track);
        // Fills sit in a grid above the track, so every repaint can clear and rebuild them without
        // touching the track.
        var fills = new Grid();
        bar.Children.Add(fills);

        // Runs on every width change. It always discards the previous fills first, so nothing
        // piles up across resizes.
        void Draw(double width)
        {
            fills.Children.Clear();
            // Before layout, or when collapsed, the width is zero, and drawing would only produce
            // zero-width borders.
            if (width <= 0) return;
            switch (kind)
            {
                case ScheduleCard.BarKind.Rests:
                    // Each rest becomes a left-aligned border offset by its start. For example, at
                    // width 720 a rest from minute 1320 lasting 120 minutes sits at 660 and is 60
                    // wide. The two-pixel floor keeps a very short rest visible.
                    foreach (var piece in rests)
                        fills.Children.Add(new Border
                        {
                            Width = System.Math.Max(2, width * piece.Length / 1440.0),
                            Margin = new Thickness(width * piece.From / 1440.0, 0, 0, 0),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            CornerRadius = new CornerRadius(height / 2),
                            Background = DayRest(),
                        });
                    // What is true now, and nothing else: a line the day
                    // travels past. No marker for yesterday, none for what
                    // tomorrow will bring.
                    if (now is int t)
                        fills.Children.Add(new Border
                        {
                            Width = 2,
                            Margin = new Thickness(System.Math.Min(width - 2, width * t / 1440.0), -3, 0, -3),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Background = SleepKit.B("SXTextBrush"),
                        });
                    break;
                case ScheduleCard.BarKind.Used:
                    // With nothing used, only the track shows. No stub is drawn for zero or a
                    // negative share.
                    if (used <= 0) return;
                    // The width never drops below the bar's height, so a small share still shows
                    // as a full round cap. At 0.25 of a 400-wide bar the fill is 100 wide; at 0.01
                    // it is 4, raised to 10 for the default height.
                    fills.Children.Add(new Border
                    {
                        Width = System.Math.Max(height, width * used),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        CornerRadius = new CornerRadius(height / 2),
                        Background = used >= 1 ? SleepKit.B("SXSunBrush") : DayRest(),
                    });
                    break;
                default:
                    // This changes the track itself and not a fill, so clearing the fills on the
                    // next resize does not undo it.
                    track.Background = SleepKit.B("SXLineSoftBrush");
                    break;
            }
        }
        // Drawing happens only here. A bar that is never laid out shows only its track.
        bar.SizeChanged += (_, e) => Draw(e.NewSize.Width);
        // The same numbers in words on the card line.
        AutomationProperties.SetAccessibilityView(bar, AccessibilityView.Raw);
        return bar;
    }

    /// A card on the tariff's page: the icon, the noun over a description,
    /// an optional mark, and the two facts that precede any tap. The name
    /// leads and the description supports it; the mark stands opposite it.
    public static Button Card(
        string name, string line, FrameworkElement icon, string? mark, bool markIsNote,
        bool fades, FrameworkElement bar, string footLeading, string footTrailing,
        Action action, string? tag = null)
    {
        // The three columns hold the icon (auto), the title (star, taking the rest) and the
        // optional mark (auto), so a long name is trimmed instead of pushing the mark away.
        var head = new Grid { ColumnSpacing = 14 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon passed in is changed directly, so the caller should not reuse one icon element
        // for another card.
        icon.Opacity = fades ? 0.55 : 1;
        head.Children.Add(icon);
        var title = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var heading = Kit.Nunito(name, 17, FontWeights.Black, "SXTextBrush");
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        heading.TextWrapping = TextWrapping.NoWrap; // One line.
        if (tag is null)
            title.Children.Add(heading);
        else
        {
            // The noun and its standing share that one line; the standing is
            // a note on the name's own line, never a second row beneath it.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(heading);
            var standing = new Border
            {
                Background = SleepKit.B("SXBrandTintBrush"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 1, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Kit.Nunito(tag, 11, FontWeights.Black, "SXBrandInkBrush"),
            };
            row.Children.Add(standing);
            title.Children.Add(row);
        }
        // The description may wrap to two lines and then ends with an ellipsis, which keeps cards
        // in one grid row at similar heights.
        var detail = Kit.Nunito(line, 15, FontWeights.Bold, "SXText2Brush", true);
        detail.MaxLines = 2;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Children.Add(detail);
        Grid.SetColumn(title, 1);
        head.Children.Add(title);
        if (mark is not null)
        {
            // markIsNote picks between a plain caption and a night-toned pill, so the mark reads
            // either as a quiet note or as a badge.
            FrameworkElement badge = markIsNote
                ? Kit.Text(mark, "SXCaption", "SXText3Brush")
                : SleepKit.Pill(mark, SleepKit.Hue.Night, "\uE708");
            badge.VerticalAlignment = VerticalAlignment.Top; // Beside the name, not centred between the two lines.
            Grid.SetColumn(badge, 2);
            head.Children.Add(badge);
        }

        // The leading fact takes the star column and wraps by whole words, while the trailing fact
        // keeps its natural width and stays on one line at the right edge.
        var foot = new Grid();
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var leading = Kit.Text(footLeading, "SXCaption", "SXText2Brush");
        leading.TextWrapping = TextWrapping.WrapWholeWords;
        foot.Children.Add(leading);
        var trailing = Kit.Text(footTrailing, "SXCaption", "SXText2Brush");
        Grid.SetColumn(trailing, 1);
        foot.Children.Add(trailing);

        var stack = new StackPanel { Spacing = 14 };
        stack.Children.Add(head);
        stack.Children.Add(bar);
        stack.Children.Add(foot);

        // The bottom padding reuses CardGap (16), slightly less than the top's 18.
        var face = new Border
        {
            Background = SleepKit.B("SXSurfaceBrush"),
            BorderBrush = SleepKit.B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(20, 18, 20, ScheduleKit.CardGap),
            Child = stack,
        };
        // The button's corner radius matches the face's 20, so the focus and press visuals follow
        // the rounded face.
        var surface = new Button
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = face,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Read the card whole: the noun, its attribute, the facts, the
        // standing note, and the load, as the one sentence a sighted reader
        // takes at a glance. Without this the UI Automation button
        // enumerates only its first text children, which for every card is
        // the noun alone: the description, the facts and the number behind
        // the ring never reach a screen reader.
        var spoken = string.Join(". ", new[] { name, tag, line, mark, footLeading, footTrailing }
            .Where(s => !string.IsNullOrEmpty(s)));
        AutomationProperties.SetName(surface, spoken);
        // A card is a choice, and the face says so without reading the text:
        // the edge the controls are drawn in goes with the pointer.
        surface.PointerEntered += (_, _) => face.BorderBrush = SleepKit.B("SXBrandBrush");
        surface.PointerExited += (_, _) => face.BorderBrush = SleepKit.B("SXLineBrush");
        surface.Click += (_, _) => action();
        return surface;
    }

    /// As many cards a row as fit the laid width, one at the least: each
    /// card's minimum width plus the gap.
    public static FrameworkElement CardGrid(IReadOnlyList<FrameworkElement> cards)
    {
        // laid holds the column count last used. Starting at -1 means the first Lay always builds
        // the grid.
        var grid = new Grid { ColumnSpacing = ScheduleKit.CardGap, RowSpacing = ScheduleKit.CardGap };
        var laid = -1;
        void Lay(double width)
        {
            // Adding one gap to the width lets n cards and the n-1 gaps between them fit exactly.
            // For example, at 1040, (1040+16)/(400+16) ≈ 2.54 gives 2 columns, and at 300 the
            // result of 0.76 is raised to 1.
            var columns = (int)System.Math.Max(1, (width + ScheduleKit.CardGap) / (ScheduleKit.CardMinimum + ScheduleKit.CardGap));
            // Resizes that keep the same column count return here, so cards are re-parented only
            // when the number of columns actually changes.
            if (columns == laid) return;
            laid = columns;
            // Children are removed before they are added again, so each card never has two parents
            // during the relayout.
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var column = 0; column < columns; column++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // This rounds the row count up. For example, 3 cards in 2 columns give (3+1)/2 = 2
            // rows, with the third card at column 0 of row 1.
            for (var row = 0; row < (cards.Count + columns - 1) / columns; row++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var index = 0; index < cards.Count; index++)
            {
                Grid.SetColumn(cards[index], index % columns);
                Grid.SetRow(cards[index], index / columns);
                grid.Children.Add(cards[index]);
            }
        }
        grid.SizeChanged += (_, e) => Lay(e.NewSize.Width);
        Lay(1040); // Before the first measure how wide there is; about a window's content width.
        return grid;
    }

    /// The icon with the crown the target carries, pinned to its corner rather
    /// than bolted onto either card beside it.
    public static FrameworkElement Crowned(FrameworkElement icon) => new Grid
    {
        Children =
        {
            icon,
            new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = SleepKit.B("SXSunBrush"),
                BorderBrush = SleepKit.B("SXSurfaceBrush"),
                BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -7, -7),
                Child = Kit.Nunito("♛", 11, FontWeights.Black, "SXSunInkBrush"),
            },
        },
    };
    // What every surface of the tariff's choosers stands on, so one pick
    // reads the same in the wizard and on the editor's card.
    static Border Face(UIElement content, bool picked, double radius, Thickness padding) => new()
    {
        Background = SleepKit.B(picked ? "SXBrandWashBrush" : "SXSurfaceBrush"),
        BorderBrush = SleepKit.B(picked ? "SXBrandBrush" : "SXLineBrush"),
        BorderThickness = new Thickness(ScheduleKit.ChoiceLine),
        CornerRadius = new CornerRadius(radius),
        Padding = padding,
        Child = content,
    };

    /// <summary>
    /// Changes the given element's alignment in place and returns that same element.
    /// </summary>
    static FrameworkElement Centered(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    /// Allowance, schedule or quota as a pick: an icon, the noun, a second
    /// line that tells them apart, with "Selected" saying so out loud. A
    /// choice that cannot be made is still shown, dimmed.
    public static FrameworkElement ChoiceCards(string label, RuleKind picked, bool enabled, Action<RuleKind> pick,
        IReadOnlyList<RuleKind>? kinds = null)
    {
        // The button list is filled first and added to the grid in one pass after the loop.
        var grid = new ChoiceGrid(8);
        var buttons = new List<Button>();
        // The glyph is chosen by the kind's position in ScheduleWords.Ways, not by its position
        // among the cards shown, so filtering with kinds keeps each kind on its own glyph.
        var glyphs = new[] { "\uE733", "\uE916", "\uE930", "\uE823" };
        for (var index = 0; index < ScheduleWords.Ways.Count; index++)
        {
            var (kind, noun, line) = ScheduleWords.Ways[index];
            // A null kinds shows every way. Otherwise only the listed kinds appear, in the order
            // of Ways.
            if (kinds is not null && !kinds.Contains(kind)) continue;
            var chosen = kind == picked;
            var stack = new StackPanel { Spacing = 4 };
            var cardGlyph = SleepKit.Glyph(glyphs[index], 16, SleepKit.B(chosen ? "SXBrandInkBrush" : "SXText2Brush"), true);
            cardGlyph.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(cardGlyph);
            stack.Children.Add(Kit.Nunito(noun, 14, FontWeights.Black, chosen ? "SXBrandInkBrush" : "SXTextBrush"));
            stack.Children.Add(Kit.Nunito(line, 12, FontWeights.Bold, "SXText3Brush", true));
            // When enabled is false every card is disabled and dimmed to half opacity, but all of
            // them still appear.
            var button = new Button
            {
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
                Content = ScheduleKit.Face(stack, chosen, 14, new Thickness(12, ScheduleKit.CardBar, 12, ScheduleKit.CardBar)),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(14),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch, // One height across the strip:
                VerticalContentAlignment = VerticalAlignment.Stretch, // a wrapped noun grew only this row's cells.
                IsEnabled = enabled,
                Opacity = enabled ? 1 : 0.5,
            };
            AutomationProperties.SetName(button, noun + ". " + line);
            // The chosen card carries the localised "Selected" status and the others carry an
            // empty one, so a screen reader can tell which card is picked without reading colour.
            AutomationProperties.SetItemStatus(button, chosen ? Lang.T("Selected") : "");
            var chosenKind = kind;
            button.Click += (_, _) => pick(chosenKind);
            buttons.Add(button);
        }
        foreach (var button in buttons) grid.Children.Add(button);
        // The label names the group as a whole, so a screen reader announces the group before the
        // cards inside it.
        AutomationProperties.SetName(grid, label);
        return grid;
    }
    /// All cards in one row, unless there are more than two and they do
    /// not fit the width side by side: then two a row.
    internal static int ChoiceColumns(int count, double width) =>
        count > 2 && !(count * ScheduleKit.ChoiceMinimum + (count - 1) * 8 <= width) ? 2 : System.Math.Max(1, count);

    /// A number between a less and a more button: the editor's, as much
    /// as the wizard's, so a stepper is the same thing in both. Each
    /// button announces the change it makes, and the number is the live
    /// region.
    public static FrameworkElement Stepper(string value, string unit, bool canLess, bool canMore, Action less, Action more)
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = ScheduleKit.CardGap,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                ScheduleKit.RoundButton("−", ScheduleWords.FiveLess, canLess, less),
            },
        };
        var figure = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var number = Kit.Fredoka(value, 34, "SXTextBrush");
        figure.Children.Add(number);
        // CardGap (16) is used here as the unit's font size.
        var unitText = Kit.Nunito(unit, ScheduleKit.CardGap, FontWeights.Bold, "SXText2Brush");
        // The unit is bottom-aligned and lifted by 7, so its baseline sits near the larger
        // number's baseline.
        unitText.VerticalAlignment = VerticalAlignment.Bottom;
        unitText.Margin = new Thickness(0, 0, 0, 7);
        figure.Children.Add(unitText);
        AutomationProperties.SetName(figure, value + " " + unit);
        // A polite live setting lets a screen reader speak the figure's name when it changes,
        // without cutting into current speech.
        AutomationProperties.SetLiveSetting(figure, AutomationLiveSetting.Polite);
        stack.Children.Add(figure);
        stack.Children.Add(ScheduleKit.RoundButton("+", ScheduleWords.FiveMore, canMore, more));
        return stack;
    }

    /// <summary>
    /// A fixed 44-by-44 size with a radius of 22 makes a circle. The same label is used as the
    /// automation name and the tooltip, so a pointer user and a screen reader get the same words.
    /// </summary>
    static Button RoundButton(string text, string label, bool enabled, Action action)
    {
        var button = new Button
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Width = 44,
            Height = 44,
            // Fixed, not measured.
            CornerRadius = new CornerRadius(22),
            Background = SleepKit.B("SXBrandTintBrush"),
            Content = ScheduleKit.Centered(Kit.Nunito(text, 22, FontWeights.Black, "SXBrandInkBrush")),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            IsEnabled = enabled,
            Opacity = enabled ? 1 : 0.4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    /// One option of several, chosen or not: a pill, drawn from the
    /// sheet's surface against its line, the brand's wash and ink when it
    /// is the one picked.
    public static Button Chip(string text, bool picked, Action action)
    {
        // The face has radius 18 to match the button's corner, so its pill outline and the
        // button's focus shape line up.
        var button = new Button
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = ScheduleKit.Face(
                ScheduleKit.Centered(Kit.Nunito(text, 14, FontWeights.Black, picked ? "SXBrandInkBrush" : "SXTextBrush")),
                picked, 18, new Thickness(12, 8, 12, 8)),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(18),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(button, text);
        // This mirrors the choice cards: "Selected" when picked, otherwise an empty status.
        AutomationProperties.SetItemStatus(button, picked ? Lang.T("Selected") : "");
        button.Click += (_, _) => action();
        return button;
    }

    /// An icon struck through, beside a title and a line of text, on a
    /// sunk ground.
    public static FrameworkElement Crossed(FrameworkElement icon, string title, string line)
    {
        // The 96-pixel square gives the strike a fixed frame. It runs from (10,86) to (86,10),
        // bottom-left to top-right, with round caps that stay inside the square.
        var mark = new Grid { Width = 96, Height = 96 };
        // The passed icon's opacity is set directly, as in Card.
        icon.Opacity = 0.6;
        mark.Children.Add(icon);
        mark.Children.Add(new Line
        {
            X1 = 10, Y1 = 86, X2 = 86, Y2 = 10,
            Stroke = SleepKit.B("SXCoralBrush"), StrokeThickness = 6,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        });
        var row = new Grid { ColumnSpacing = 24 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(mark);
        var text = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Text(title, "SXTitle", "SXTextBrush"));
        text.Children.Add(Kit.Text(line, "SXBody", "SXText2Brush"));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return new Border
        {
            Background = SleepKit.B("SXSunkBrush"),
            CornerRadius = new CornerRadius(ScheduleKit.CardGap),
            Padding = new Thickness(24, 16, 24, 16),
            Child = row,
        };
    }

    /// Content set into a sunk, rounded ground.
    public static Border Well(UIElement content) => new()
    {
        Background = SleepKit.B("SXSunkBrush"),
        CornerRadius = new CornerRadius(ScheduleKit.CardGap),
        Padding = new Thickness(ScheduleKit.CardGap, 14, ScheduleKit.CardGap, 14),
        Child = content,
    };

    /// A thin bar filled to the share used, in the warning tone once over.
    public static FrameworkElement Progress(double value, bool over)
    {
        var bar = new Grid { Height = 8 };
        bar.Children.Add(new Border
        {
            Background = SleepKit.B("SXLineBrush"),
            CornerRadius = new CornerRadius(4),
        });
        var fill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(4),
            Background = over ? SleepKit.B("SXSunBrush") : DayRest(),
        };
        bar.Children.Add(fill);
        // For example, at width 200 a value of 0.25 fills 50. A value of 0.01 would give 2 and is
        // raised to 8, a full round dot at this height, while 0 or less leaves no fill.
        bar.SizeChanged += (_, e) =>
            fill.Width = System.Math.Max(value > 0 ? 8 : 0, e.NewSize.Width * System.Math.Clamp(value, 0.0, 1.0));
        return bar;
    }
}
