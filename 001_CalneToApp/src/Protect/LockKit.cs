/*
 * Builds the controls the Lock panel places on its page and returns them as plain elements. Every
 * builder is static, keeps no state between calls, and draws its colours from named theme brushes
 * looked up through SleepKit.B. The interactive builders (DayPicker, TimeRow, WaySwitch, Link)
 * never change a lock themselves: they report a chosen moment or way through the callback they are
 * given, and then only when it differs from the value they were built with. Chosen moments are
 * always passed through LockModel.Clamp first, so the callback only receives times inside the
 * plan's reach.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Shell;
using CalneTo.App.SleepMode;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;

namespace CalneTo.App.Protect;

/// <summary>The Lock panel's own type. One face, tinted by role for the rows above and below it.</summary>
internal static class LockKit
{
    /// <summary>A moment reads the way a person writes one: the day, then the hour and zone.</summary>
    public static string Day(DateTimeOffset date) =>
        date.ToLocalTime().ToString("ddd, MMM d, yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Joins the local day from Day with the hour text from SleepWords.Time, separated by a comma
    /// and a space.
    /// </summary>
    public static string Full(DateTimeOffset date) => Day(date) + ", " + SleepWords.Time(date);

    /// <summary>The day-pick calendar within the plan's reach, over the lengths the plan offers.</summary>
    public static FrameworkElement DayPicker(LockPlan plan, DateTimeOffset? picked, Action<DateTimeOffset> pick)
    {
        StackPanel box = new() { Spacing = 12 };
        // With no custom range in the plan, the caller gets an empty panel: no calendar and no
        // length chips either, since the chips are built further down this same method.
        if (plan.CustomRange is not { } reach) return box;
        CalendarView calendar = new()
        {
            SelectionMode = CalendarViewSelectionMode.Single,
            MinDate = reach.From,
            MaxDate = reach.To,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(0),
            Background = Theme.Clear,
            TodayBackground = SleepKit.B("SXBrandBrush"),
            TodayForeground = SleepKit.B("SXOnBrandBrush"),
            SelectedBorderBrush = SleepKit.B("SXBrandBrush"),
            SelectedForeground = SleepKit.B("SXBrandInkBrush"),
            SelectedHoverBorderBrush = SleepKit.B("SXBrandInkBrush"),
            SelectedPressedBorderBrush = SleepKit.B("SXBrandInkBrush")
        };
        // The calendar's accessible name comes from LockWords, because the control has no visible
        // label of its own.
        AutomationProperties.SetName(calendar, LockWords.PickTheDay);
        if (picked is { } already)
        {
            // Marks the existing choice and scrolls the calendar to its month, so the picker opens
            // on the current lock day rather than on today.
            calendar.SelectedDates.Add(already);
            calendar.SetDisplayDate(already);
        }
        calendar.SelectedDatesChanged += (_, e) =>
        {
            // A deselection raises the event with nothing added. It is ignored, so clearing the
            // calendar never clears the lock.
            if (e.AddedDates.Count == 0) return;
            // Keep the hour the lock already has; only the day changes.
            TimeSpan hour = (picked ?? plan.End(LockChoice.Of(LockLength.Month))).ToLocalTime().TimeOfDay;
            DateTime local = e.AddedDates[0].ToLocalTime().Date + hour;
            DateTimeOffset at = LockModel.Clamp(plan,
                new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)));
            // The clamped value can equal the current pick, for example when a day is chosen that
            // Clamp pulls back to the range edge. Skipping the callback then avoids a redundant
            // update.
            if (at != picked) pick(at);
        };
        box.Children.Add(calendar);

        // Preset lengths appear as a row of chips under the calendar, but only when the plan
        // offers at least one.
        IReadOnlyList<LockLength> lengths = LockModel.Lengths(plan);
        if (lengths.Count > 0)
        {
            Grid row = new() { ColumnSpacing = 6 };
            foreach (LockLength length in lengths)
            {
                // One equal star column per chip, so the row splits its width evenly. With three
                // lengths, each chip gets a third of the width.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                DateTimeOffset end = plan.End(LockChoice.Of(length));
                // A chip shows as chosen only when the current pick equals that length's end
                // exactly. A custom day from the calendar lights no chip.
                bool on = picked is { } hit && hit == end;
                Button chip = new()
                {
                    Style = (Style)Application.Current.Resources["SXPlainButton"],
                    Content = Kit.Nunito(LockWords.Length(length), 12, FontWeights.ExtraBold,
                        on ? "SXBrandInkBrush" : "SXText2Brush"),
                    Padding = new Thickness(2, 6, 2, 7),
                    MinWidth = 0,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    CornerRadius = new CornerRadius(14),
                    Background = SleepKit.B(on ? "SXBrandWashBrush" : "SXSunkBrush"),
                    BorderBrush = SleepKit.B(on ? "SXBrandBrush" : "SXLineSoftBrush"),
                    BorderThickness = new Thickness(1)
                };
                AutomationProperties.SetName(chip, LockWords.Length(length) + ", "
                                                   + LockWords.OpensOn(Day(end)));
                if (on) AutomationProperties.SetItemStatus(chip, Lang.T("Selected"));
                // Each handler captures its own end, so the chip reports the moment computed when
                // the row was built.
                chip.Click += (_, _) => pick(end);
                // The column index is the child count before the add, so chips fill columns 0, 1,
                // 2 and onward in list order.
                Grid.SetColumn(chip, row.Children.Count);
                row.Children.Add(chip);
            }
            box.Children.Add(row);
        }
        return box;
    }

    /// <summary>The opening hour on the picked day, with how many days away that is.</summary>
    public static FrameworkElement TimeRow(LockPlan plan, DateTimeOffset picked, DateTimeOffset now,
        Action<DateTimeOffset> pick, bool withDays = true)
    {
        // Two columns and a wrap rather than one row whose text outruns the panel and clips.
        Grid grid = new() { ColumnSpacing = 8 };
        // Column 0 holds the label, column 1 the time picker, and the star column 2 takes whatever
        // width is left for the days note.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TextBlock opensAt = Kit.Text(LockWords.OpensAt, "SXBody", "SXText2Brush");
        opensAt.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(opensAt);
        TimePicker time = new()
        {
            Time = picked.ToLocalTime().TimeOfDay,
            MinuteIncrement = 1,
            ClockIdentifier = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t', StringComparison.Ordinal)
                ? "12HourClock" : "24HourClock",
            MinWidth = 0
        };
        AutomationProperties.SetName(time, Lang.T("Opens at"));
        time.SelectedTimeChanged += (_, e) =>
        {
            // A cleared picker sends a null time. That leaves the lock unchanged.
            if (e.NewTime is not { } local) return;
            // Only the hour changes: the new time of day is added to the picked local date.
            DateTime at = picked.ToLocalTime().Date + local;
            DateTimeOffset start = LockModel.Clamp(plan,
                new DateTimeOffset(at, TimeZoneInfo.Local.GetUtcOffset(at)));
            if (start != picked) pick(start);
        };
        Grid.SetColumn(time, 1);
        grid.Children.Add(time);

        // The footnote into the row's own free column while it fits, and under the two when it cannot -
        // sized on arrange so a longer word moves it down rather than past the edge.
        if (withDays)
        {
            // The note counts the days from now to the picked moment, as computed by
            // LockModel.DaysAhead.
            TextBlock days = Kit.Text("· " + LockWords.InDays(LockModel.DaysAhead(picked, now)),
                "SXBody", "SXText2Brush");
            // Kept on one line so its measured width is its full width, which the size check below
            // depends on.
            days.TextWrapping = TextWrapping.NoWrap;
            days.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(days, 2);
            grid.Children.Add(days);
            grid.SizeChanged += (_, e) =>
            {
                // Measuring at infinite size gives the note's unwrapped width, whatever space it
                // currently has.
                days.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                // The 16 covers the two 8-pixel column gaps. Example: label 70, picker 240, note
                // 90 and gaps 16 need 416, so in a 400-wide row the note drops to row 1.
                bool side = opensAt.ActualWidth + time.ActualWidth + days.DesiredSize.Width + 16 <= e.NewSize.Width;
                // When it does not fit, the note moves under the picker, into column 1 of the
                // second row, with a small top gap.
                Grid.SetColumn(days, side ? 2 : 1);
                Grid.SetRow(days, side ? 0 : 1);
                days.Margin = side ? new Thickness(0) : new Thickness(0, 4, 0, 0);
            };
            // Two auto rows. The second stays empty, with no height, while the note sits beside
            // the picker.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The span lets the note, once moved under the picker, use the free column beside it
            // as well.
            Grid.SetColumnSpan(days, 2);
        }
        return grid;
    }

    /// <summary>One of a procedure's steps: its number, then its title, in the page's own type.</summary>
    public static FrameworkElement StepHead(int number, string title, bool current)
    {
        // A radius of half the 24-pixel size makes the square a circle. The current step is filled
        // with the brand colour, and the others stay muted.
        Border circle = new()
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Background = SleepKit.B(current ? "SXBrandBrush" : "SXSunkBrush"),
            Child = new TextBlock
            {
                Text = number.ToString(CultureInfo.CurrentCulture),
                FontWeight = FontWeights.Black,
                FontSize = 13,
                Foreground = SleepKit.B(current ? "SXOnBrandBrush" : "SXText3Brush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        TextBlock label = Kit.Text(title, "SXSubtitle", current ? "SXTextBrush" : "SXText3Brush");
        label.VerticalAlignment = VerticalAlignment.Center;
        // The number and title sit on one line, vertically centred against each other.
        StackPanel head = new() { Orientation = Orientation.Horizontal, Spacing = 8, Children = { circle, label } };
        // The spoken form reads as "3. Title", so the number is announced with the heading.
        AutomationProperties.SetName(head, $"{number}. {title}");
        // Heading level 2 lets screen-reader users jump from step to step by heading.
        AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level2);
        return head;
    }

    /// <summary>
    /// This is a computed property, so each read builds a new array from the current LockWords
    /// values. Order matters: both hold layouts place entries by their index.
    /// </summary>
    private static (string Glyph, string Role, string Name)[] s_holds =>
    [
        ("\uEA18", "SXLeafInkBrush", LockWords.HeldShort),
        ("\uE823", "SXSunInkBrush", LockWords.WaitShort),
        ("\uE72E", "SXBrandInkBrush", LockWords.RemoveShort)
    ];

    /// <summary>The three holds as a column of lines, each with its tinted glyph.</summary>
    public static FrameworkElement HoldLines()
    {
        StackPanel lines = new() { Spacing = 8 };
        foreach ((string glyph, string role, string name) in s_holds)
        {
            Grid row = new() { ColumnSpacing = 8 };
            // An auto column for the icon and a star column for the text, so long text wraps
            // beside the icon instead of pushing it.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FontIcon icon = SleepKit.Glyph(glyph, 13, SleepKit.B(role));
            icon.VerticalAlignment = VerticalAlignment.Top;
            // Nudged down onto the first line of text.
            icon.Margin = new Thickness(0, 4, 0, 0);
            row.Children.Add(icon);
            TextBlock text = Kit.Text(name, "SXBody", "SXText2Brush");
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            lines.Children.Add(row);
        }
        // The column is named as a whole, so assistive tools announce the group before its lines.
        AutomationProperties.SetName(lines, LockWords.HoldsLabel);
        return lines;
    }

    /// <summary>The three holds on a sunken plate: side by side when wide, stacked otherwise.</summary>
    public static FrameworkElement HoldStrip(bool wide)
    {
        Grid strip = new() { ColumnSpacing = 24, RowSpacing = 8 };
        for (int index = 0; index < s_holds.Length; index++)
        {
            // Each entry adds its own column (wide) or row (narrow), so the grid always has
            // exactly one track per hold.
            if (wide) strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            else strip.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            (string glyph, string role, string name) = s_holds[index];
            Grid cell = new() { ColumnSpacing = 10 };
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FontIcon icon = SleepKit.Glyph(glyph, 14, SleepKit.B(role));
            icon.VerticalAlignment = VerticalAlignment.Center;
            cell.Children.Add(icon);
            // The text wraps so a long hold name fits inside its share of the strip instead of
            // running into the next cell.
            TextBlock text = Kit.Nunito(name, 13, FontWeights.ExtraBold, "SXText2Brush", wrap: true);
            text.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(text, 1);
            cell.Children.Add(text);
            // The cell goes into the track just added for it: column by index when wide, row by
            // index when stacked.
            if (wide) Grid.SetColumn(cell, index);
            else Grid.SetRow(cell, index);
            strip.Children.Add(cell);
        }
        Border box = new()
        {
            Background = SleepKit.B("SXSunkBrush"),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 14, 20, 14),
            Child = strip
        };
        AutomationProperties.SetName(box, LockWords.HoldsLabel);
        return box;
    }

    /// <summary>The padlock disc.</summary>
    public static FrameworkElement Padlock()
    {
        // A radius of half of 84 makes the disc round. The ring behind it is 116 across, which
        // leaves a 16-pixel band of wash colour around the disc.
        Border disc = new()
        {
            Width = 84,
            Height = 84,
            CornerRadius = new CornerRadius(42),
            Background = SleepKit.B("SXBrandBrush"),
            Child = SleepKit.Glyph("\uE72E", 36, SleepKit.B("SXOnBrandBrush"))
        };
        // A soft ring behind the disc: no stroke, only colour.
        Border ring = new()
        {
            Width = 116,
            Height = 116,
            CornerRadius = new CornerRadius(58),
            Background = SleepKit.B("SXBrandWashBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = disc
        };
        // Raw view hides the badge from the control and content views of the automation tree, so
        // screen readers skip it.
        AutomationProperties.SetAccessibilityView(ring, AccessibilityView.Raw);
        return ring;
    }

    /// <summary>A wall-calendar day leaf: a coloured month band over the day and its weekday on a white page.</summary>
    public static FrameworkElement CalendarLeaf(DateTimeOffset day)
    {
        // Converted to local time first, so the leaf shows the local calendar date. A late-evening
        // UTC moment can fall on the next local day.
        DateTimeOffset local = day.ToLocalTime();
        CultureInfo culture = CultureInfo.CurrentCulture;
        // A full coloured band at the top, and the day set under it in dark ink on the white page.
        Border band = new()
        {
            Height = 40,
            Background = SleepKit.B("SXBrandBrush"),
            CornerRadius = new CornerRadius(18, 18, 0, 0),
            Child = new TextBlock
            {
                Text = local.ToString("MMM", culture).ToUpper(culture),
                FontWeight = FontWeights.Black,
                FontSize = 15,
                CharacterSpacing = 120,
                Foreground = SleepKit.B("SXOnBrandBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // The day number comes from the local date in the current culture.
        TextBlock day0 = Kit.Fredoka(local.Day.ToString(culture), 64, "SXTextBrush");
        day0.HorizontalAlignment = HorizontalAlignment.Center;
        // The negative bottom margin pulls the weekday up, tight under the large number.
        day0.Margin = new Thickness(0, 2, 0, -6);
        TextBlock weekday = Kit.Nunito(local.ToString("dddd", culture).ToUpper(culture), 12, FontWeights.Black,
            "SXText2Brush");
        weekday.HorizontalAlignment = HorizontalAlignment.Center;
        weekday.CharacterSpacing = 100;
        StackPanel face = new();
        face.Children.Add(band);
        face.Children.Add(day0);
        face.Children.Add(weekday);
        Border page = new()
        {
            Width = 136,
            Height = 150,
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = SleepKit.B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            Child = face,
            // Hung off-level, a wall leaf among the others
            RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            RenderTransform = new RotateTransform { Angle = -4 }
        };
        // The page is always white, whatever the theme, so the day and weekday get fixed opaque
        // colours here. These replace the role brushes passed when the text blocks were made.
        day0.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 26, 36));
        weekday.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 90, 86, 104));
        // Two clips holding the page up at the top, tilted with it.
        StackPanel pins = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 52,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -8, 0, 0),
            RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            RenderTransform = new RotateTransform { Angle = -4 }
        };
        // Two pins, 52 pixels apart, centred over the page.
        for (int pin = 0; pin < 2; pin++)
            pins.Children.Add(new Border
            {
                Width = 10,
                Height = 22,
                CornerRadius = new CornerRadius(5),
                Background = SleepKit.B("SXTextBrush")
            });
        // The leaf is larger than the 136 by 150 page, and its top padding leaves room for the
        // tilted corners and the raised pins.
        Grid leaf = new()
        {
            Width = 150,
            Height = 170,
            Padding = new Thickness(0, 10, 0, 0),
            Children = { page }
        };
        // Added after the page, so the pins draw over the page's top edge.
        leaf.Children.Add(pins);
        // The leaf is decoration, so it is kept out of what screen readers announce.
        AutomationProperties.SetAccessibilityView(leaf, AccessibilityView.Raw);
        return leaf;
    }

    /// <summary>A word on a tinted plate, set in a monospaced face.</summary>
    /// <param name="quiet">The word is already read for the screen, so the row does not say it again.</param>
    public static FrameworkElement KeyFace(string text, bool quiet = false, double size = 34)
    {
        // When quiet, the word is dimmed and cannot be selected. Otherwise it is shown in the
        // brand ink and can be selected for copying.
        TextBlock word = new()
        {
            Text = text,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = size,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 100,
            Foreground = SleepKit.B(quiet ? "SXText3Brush" : "SXBrandInkBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            IsTextSelectionEnabled = !quiet
        };
        Border border = new()
        {
            Background = SleepKit.B("SXBrandWashBrush"),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(12, 22, 12, 22),
            Child = word
        };
        // A quiet plate is dropped from the accessible views entirely, so the word is not
        // announced twice.
        if (quiet) AutomationProperties.SetAccessibilityView(border, AccessibilityView.Raw);
        // Spaced letters, so a screen reader spells the word out one letter at a time.
        else AutomationProperties.SetName(word, string.Join(' ', text.ToCharArray()));
        return border;
    }

    /// <summary>Tints a field's border: plain when unchecked, green when valid, coral when not.</summary>
    public static void Mark(Control field, bool? ok)
    {
        // Unchecked uses the plain line brush at 1 pixel. A checked field gets leaf or coral at 2
        // pixels, so a result stands out more than an empty field.
        Brush rule = ok == null ? SleepKit.B("SXLineBrush")
            : ok == true ? SleepKit.B("SXLeafBrush") : SleepKit.B("SXCoralBrush");
        field.BorderBrush = rule;
        field.BorderThickness = new Thickness(ok == null ? 1 : 2);
        // The focused and pointer-over border resources are overridden too. Without this, the
        // template would swap the validation colour for its own colour when the field is focused
        // or hovered.
        foreach (string state in new[] { "TextControlBorderBrushFocused", "TextControlBorderBrushPointerOver" })
        {
            // Cleared, not set to null: the resource slot falls back to the theme's own, which is what fires on
            // focus and hover.
            if (ok == null) field.Resources.Remove(state);
            else field.Resources[state] = rule;
        }
    }

    /// <summary>The way the lock opens: a segmented control as wide as its ways, the chosen one raised.</summary>
    public static FrameworkElement WaySwitch(IReadOnlyList<LockWay> ways, LockWay selected,
        Action<LockWay> pick)
    {
        // The width grows with the list at 120 per way, so three ways give 360. The star columns
        // split that evenly.
        Grid switcher = new()
        {
            Background = SleepKit.B("SXSunkBrush"),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(3),
            Height = 40,
            Width = 120 * ways.Count,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        AutomationProperties.SetName(switcher, KeyLockWords.SwitchLabel);
        for (int index = 0; index < ways.Count; index++)
        {
            LockWay way = ways[index];
            bool on = way == selected;
            switcher.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Any way other than Key or Card is labelled and iconed as the date way.
            string word = way switch
            {
                LockWay.Key => KeyLockWords.Key,
                LockWay.Card => CardWords.Card,
                _ => KeyLockWords.Date
            };
            StackPanel content = new()
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(SleepKit.Glyph(way switch
            {
                LockWay.Key => "\uE8D7", LockWay.Card => "\uED14", _ => "\uE787"
            }, 13, SleepKit.B(on ? "SXBrandInkBrush" : "SXText3Brush")));
            content.Children.Add(Kit.Nunito(word, 14, on ? FontWeights.Black : FontWeights.ExtraBold,
                on ? "SXTextBrush" : "SXText2Brush"));
            // Only the chosen pill gets a surface fill and a hairline border. The rest sit flat on
            // the sunken track, which makes the chosen one look raised.
            Border pill = new()
            {
                CornerRadius = new CornerRadius(11),
                Background = on ? SleepKit.B("SXSurfaceBrush") : Theme.Clear,
                BorderBrush = on ? SleepKit.B("SXLineBrush") : null,
                BorderThickness = new Thickness(on ? 1 : 0),
                Child = content
            };
            // The button and its content stretch to fill the whole column, so the entire segment
            // responds to clicks, not just the label.
            Button button = new()
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"],
                Content = pill,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Padding = new Thickness(0)
            };
            AutomationProperties.SetName(button, word);
            // The chosen segment is announced as selected, alongside its name.
            if (on) AutomationProperties.SetItemStatus(button, Lang.T("Selected"));
            // Clicking the segment that is already chosen does nothing, so the callback only hears
            // real changes.
            button.Click += (_, _) => { if (!on) pick(way); };
            Grid.SetColumn(button, index);
            switcher.Children.Add(button);
        }
        return switcher;
    }

    /// <summary>A text-link style button.</summary>
    public static Button Link(string text, Action action)
    {
        Button button = new()
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = Kit.Nunito(text, 13, FontWeights.Black, "SXBrandInkBrush"),
            Padding = new Thickness(4, 2, 4, 2)
        };
        // The button is named with its own text, so screen readers read the link as it appears.
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => action();
        return button;
    }
}
