/*
 * Builds the reminders page from a page model that it asks the ReminderCenter for, and clears and
 * rebuilds the whole column on every Draw. Draw stacks a title, an optional notice about blocked
 * notifications, the day head, the line of stops, a note on skips and the away setting. Every
 * switch, time chip and step button writes a new settings value through _center.Set and redraws
 * nothing itself. The page redraws only when the center reports Changed, or when a row is tapped.
 * Only two things outlast a redraw: which stop is open, and whether a row has been tapped; the
 * Changed subscription lasts from Loaded to Unloaded.
 */
using System;
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Apps;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Reminders;
using Windows.System;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using ToggleSwitch = Microsoft.UI.Xaml.Controls.ToggleSwitch;

namespace CalneTo.App.You;

/// <summary>
/// Reminders is where the whole day is sorted out; You only holds the way in.
///
/// It reads as one line that runs top to bottom through the stops of the day. Each stop has a node
/// on that line, and beside it the time, what the stop is called, what it does, and one switch.
/// Tapping a row opens it in line to show a preview and the times to pick from.
///
/// A change is saved at once; there is no confirmation dialog. If it is not the change that was
/// meant, it can be tapped back.
/// </summary>
internal sealed class RemindersView : UserControl
{
    /// <summary>
    /// The source of the page model and the current settings; every change on this page is written
    /// back through its Set method.
    /// </summary>
    private readonly ReminderCenter _center;
    private ReminderMoment? _open;          // the stop whose times are showing; one at a time
    private bool _opened;                   // a row was tapped; until then the page picks the open one

    private const double Node = 48;         // the column the line runs through
    private const double Rail = 4;          // the width of the line
    /// <summary>
    /// Used both as spacing and, in DayHead, as the font size of the day's line, so changing it
    /// changes both.
    /// </summary>
    private const double Inset = 14;
    private const double TimeRow = 36;      // the least height of a row's time line

    /// <summary>
    /// The control's only content. Draw empties and refills it, so anything placed in it elsewhere
    /// is lost at the next redraw.
    /// </summary>
    private readonly StackPanel _column = new() { Spacing = 18, Padding = new Thickness(24, 22, 24, 24) };

    public RemindersView(ReminderCenter center)
    {
        _center = center;
        Content = _column;
        // Any change the center reports redraws the page while it is loaded. Unsubscribed on
        // Unloaded, so a page that is no longer shown is not kept alive by the center.
        Loaded += (_, _) => { _center.Changed -= OnChanged; _center.Changed += OnChanged; _center.ReadPermission(); Draw(); };
        Unloaded += (_, _) => _center.Changed -= OnChanged;
        // Draws once at construction so the control has content before it is loaded; Loaded draws
        // again.
        Draw();
    }

    /// <summary>
    /// Read afresh on each use, so a change of current culture shows at the next Draw.
    /// </summary>
    private static CultureInfo Culture => CultureInfo.CurrentCulture;

    private void Draw()
    {
        var page = _center.Page();
        // Until a row is tapped, the page model chooses the open stop through OpenFirst, and that
        // choice can change between draws. After the first tap _open is kept as the user left it,
        // and that includes null when every row is closed.
        if (!_opened) _open = page.OpenFirst;

        // Clearing removes the previous draw's controls from the page, together with the handlers
        // attached to them.
        _column.Children.Clear();

        var title = Kit.Fredoka(ReminderWords.ScreenTitle, 24, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        _column.Children.Add(title);

        // Banner returns null when there is nothing to warn about, so the notice then takes no
        // space at all.
        if (Banner(page.Bar) is { } banner) _column.Children.Add(banner);
        _column.Children.Add(DayHead(page));
        _column.Children.Add(Stops(page));
        _column.Children.Add(Kit.Nunito(ReminderWords.Skips, 13, Microsoft.UI.Text.FontWeights.Bold, "SXText3Brush", wrap: true));
        _column.Children.Add(Away());
    }

    private FrameworkElement? Banner(ReminderPage.Banner bar)
    {
        if (bar is ReminderPage.Banner.None) return null;
        var body = new StackPanel { Spacing = 4 };
        // The notice title is always the same. Under Managed the second line is
        // ManagedLine or UnavailableLine, depending on ByPolicy. Every other case that is not None
        // shows BlockedLine.
        body.Children.Add(Kit.Nunito(ReminderWords.BlockedTitle, 16, Microsoft.UI.Text.FontWeights.Black, "SXTextBrush", wrap: true));
        // ByPolicy is read each time the notice is drawn.
        var line = bar switch
        {
            ReminderPage.Banner.Managed => _center.ByPolicy
                ? ReminderWords.ManagedLine
                : ReminderWords.UnavailableLine,
            _ => ReminderWords.BlockedLine,
        };
        body.Children.Add(Kit.Nunito(line, 13, Microsoft.UI.Text.FontWeights.Bold, "SXText2Brush", wrap: true));

        var stack = new StackPanel { Spacing = 12 };
        var head = new Grid { ColumnSpacing = 12 };
        // The icon column sizes to the glyph, and the text takes the rest of the width so it can
        // wrap.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var mark = SettingsKit.Glyph("\uE7ED", 20, SettingsKit.B("SXBrandInkBrush"));
        mark.VerticalAlignment = VerticalAlignment.Top;
        head.Children.Add(mark);
        Grid.SetColumn(body, 1);
        head.Children.Add(body);
        stack.Children.Add(head);

        // Only Ask gets the primary button, and it calls _center.Allow. Settings gets
        // a secondary button that opens Windows settings. Managed and any other case get
        // no action.
        if (bar is ReminderPage.Banner.Ask)
            stack.Children.Add(ShopKit.Sx(ReminderWords.BlockedAction, ShopKit.Look.Primary, _center.Allow));
        else if (bar is ReminderPage.Banner.Settings)
            stack.Children.Add(ShopKit.Sx(ReminderWords.BlockedSettings, ShopKit.Look.Secondary, OpenWindowsSettings));

        // The notice is announced politely once it exists.
        var notice = new Border
        {
            Background = SettingsKit.B("SXBrandWashBrush"),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16, Inset, 16, Inset),
            Child = stack,
        };
        AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
        return notice;
    }

    /// <summary>
    /// ms-settings:notifications opens the Notifications page of Windows Settings. The launch is
    /// started and not awaited.
    /// </summary>
    private static void OpenWindowsSettings()
        => Launcher.LaunchUriAsync(new Uri("ms-settings:notifications"));

    // The head: Ember beside the day's title and a line about the day.

    private FrameworkElement DayHead(ReminderPage page)
    {
        var row = new Grid { ColumnSpacing = Inset };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Ember looks happy only when no notice is showing; any kind of notice makes it worried.
        var ember = new EmberView(56, page.Bar is ReminderPage.Banner.None ? EmberMood.Happy : EmberMood.Worried)
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(ember);

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var t = Kit.Fredoka(ReminderWords.DayTitle, 20, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level2);
        text.Children.Add(t);
        // The current time is read while drawing, so this line is only as up to date as the last
        // redraw.
        text.Children.Add(Kit.Nunito(
            ReminderWords.HeadLine(page.Line, DateTimeOffset.Now, ReminderCenter.Zone, Culture),
            Inset, Microsoft.UI.Text.FontWeights.Bold, "SXText2Brush", wrap: true));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    // The day: one line through every stop. The rail runs above and below each node, except above
    // the first and below the last. The cells that carry the line are kept out of the screen reader's
    // walk; the row's button speaks for the stop.

    private FrameworkElement Stops(ReminderPage page)
    {
        var list = new StackPanel { Padding = new Thickness(12, 0, 16, 0) };
        for (var i = 0; i < page.Stops.Count; i++)
        {
            // A lone stop is both first and last, so it is drawn with no rail at all.
            var first = i == 0;
            var last = i == page.Stops.Count - 1;
            list.Children.Add(StopRow(page.Stops[i], first, last));
        }
        var card = Kit.Card(list);
        card.Padding = new Thickness(0);
        return card;
    }

    /// <summary>
    /// Morning and Evening have their own glyphs; every other moment falls through to the third one.
    /// </summary>
    private static string GlyphOf(ReminderMoment m) => m switch
    {
        ReminderMoment.Morning => "\uE706",
        ReminderMoment.Evening => "\uE734",
        _ => "\uE708",
    };

    private FrameworkElement StopRow(ReminderPage.Stop stop, bool first, bool last)
    {
        // When _open is null, no row matches, so every row is closed.
        var open = _open == stop.Moment;
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Node) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var cell = new Grid();
        // Three rows: an Inset-high strip above the node, the node itself, and a star row that
        // stretches with the row's text.
        cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Inset) });
        cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Node) });
        cell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // With no row set, this piece sits in row 0 and fills only the strip above the node. It
        // meets the lower rail of the stop before it, and together they keep the line unbroken.
        if (!first) cell.Children.Add(new Rectangle { Width = Rail, Fill = SettingsKit.B("SXLineBrush") });
        var node = NodeOf(stop);
        Grid.SetRow(node, 1);
        cell.Children.Add(node);
        if (!last)
        {
            // Sits in the star row, so it grows as tall as the body beside it and reaches the next
            // stop.
            var rail = new Rectangle { Width = Rail, Fill = SettingsKit.B("SXLineBrush") };
            Grid.SetRow(rail, 2);
            cell.Children.Add(rail);
        }
        // The line and its node are drawing only; the screen reader skips them.
        AutomationProperties.SetAccessibilityView(cell, AccessibilityView.Raw);
        row.Children.Add(cell);

        var body = new StackPanel { Padding = new Thickness(0, 20, 0, Inset) };

        // The row's text is one button that opens the row in line; the switch sits to its right.
        var summary = new Grid();
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        var time = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, MinHeight = TimeRow,
        };
        // The time is dimmed while the stop is switched off.
        var clock = Kit.Nunito(ReminderWords.Clock(stop.Minute, Culture), 26, Microsoft.UI.Text.FontWeights.Black,
            stop.IsOn ? "SXTextBrush" : "SXText3Brush");
        clock.VerticalAlignment = VerticalAlignment.Center;
        time.Children.Add(clock);
        // The chevron glyph swaps with the open state of the row.
        var chev = SettingsKit.Glyph(open ? "\uE70E" : "\uE70D", 12, SettingsKit.B("SXText3Brush"));
        chev.VerticalAlignment = VerticalAlignment.Center;
        time.Children.Add(chev);
        text.Children.Add(time);

        var what = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15 };
        what.Inlines.Add(new Run { Text = ReminderWords.Name(stop.Moment), FontWeight = FontWeights.Black, Foreground = SettingsKit.B("SXTextBrush") });
        what.Inlines.Add(new Run { Text = " · " + ReminderWords.Job(stop.Does), FontWeight = FontWeights.Bold, Foreground = SettingsKit.B("SXText2Brush") });
        // The Runs take their font family from an empty Nunito text block, so this mixed-weight
        // line matches the other Kit.Nunito text.
        what.FontFamily = Kit.Nunito("", 15, Microsoft.UI.Text.FontWeights.Bold, "SXTextBrush").FontFamily;
        text.Children.Add(what);

        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
        };
        // The name carries the moment, time, job and whether this stop is next. The drawn cell is
        // hidden from the screen reader, so this button has to say all of it.
        AutomationProperties.SetName(button, ReminderWords.StopLabel(stop.Moment, stop.Minute, stop.Does, stop.IsNext, Culture));
        AutomationProperties.SetHelpText(button, ReminderWords.StopHint);
        // Tapping the open row closes it and leaves all rows closed. Tapping another row opens it
        // and closes the previous one, since only one can be open. Setting _opened stops the page
        // model from choosing the open row again.
        button.Click += (_, _) => { _opened = true; _open = open ? null : stop.Moment; Draw(); };
        summary.Children.Add(button);

        // The switch shows its new position at once. The node, the dimmed time and the rest of the
        // row catch up at the next Draw.
        var toggle = Switch(stop.IsOn, ReminderWords.Name(stop.Moment),
            on => _center.Set(_center.Settings.With(stop.Moment, on)));
        toggle.VerticalAlignment = VerticalAlignment.Top;
        toggle.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(toggle, 1);
        summary.Children.Add(toggle);
        body.Children.Add(summary);

        // The note appears only when the stop carries a reason.
        if (stop.Why is { } note)
        {
            var why = Kit.Nunito(ReminderWords.Note(note), 13, Microsoft.UI.Text.FontWeights.Bold, "SXText2Brush", wrap: true);
            why.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(why);
        }
        // Only the open row builds its preview and time picker.
        if (open) body.Children.Add(Detail(stop));

        Grid.SetColumn(body, 1);
        row.Children.Add(body);
        return row;
    }

    /// <summary>
    /// IsNext is checked first, so the next stop always shows the disc, even when it is switched
    /// off.
    /// </summary>
    private static FrameworkElement NodeOf(ReminderPage.Stop stop)
    {
        var node = new Grid { Width = Node, Height = Node };
        if (stop.IsNext)
        {
            node.Children.Add(EmberFace.Disc(3, Node));
            node.Children.Add(new Ellipse { Stroke = SettingsKit.B("SXBrandInkBrush"), StrokeThickness = 2.5 });
        }
        else if (stop.IsOn)
        {
            node.Children.Add(new Ellipse { Fill = SettingsKit.B("SXBrandTintBrush"), Stroke = SettingsKit.B("SXBrandInkBrush"), StrokeThickness = 2.5 });
            var icon = SettingsKit.Glyph(GlyphOf(stop.Moment), 18, SettingsKit.B("SXBrandInkBrush"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            node.Children.Add(icon);
        }
        else
        {
            // A stop that is off gets a dashed outline and a muted icon.
            node.Children.Add(new Ellipse
            {
                Fill = SettingsKit.B("SXSurfaceBrush"),
                Stroke = SettingsKit.B("SXText3Brush"),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 2, 2 },
            });
            var icon = SettingsKit.Glyph(GlyphOf(stop.Moment), 17, SettingsKit.B("SXText3Brush"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            node.Children.Add(icon);
        }
        return node;
    }

    // The opened row: a preview of the reminder when there is one, then the times to pick from.

    private FrameworkElement Detail(ReminderPage.Stop stop)
    {
        var box = new StackPanel { Spacing = 12, Margin = new Thickness(0, 12, 0, 0) };

        // The preview appears only when the stop has a sample message; the times are always shown.
        if (stop.Sample is { } sample)
        {
            var card = new StackPanel { Spacing = 2 };
            card.Children.Add(Kit.Nunito(ReminderWords.AppLine + " · " + ReminderWords.Clock(stop.Minute, Culture),
                13, Microsoft.UI.Text.FontWeights.ExtraBold, "SXText2Brush", wrap: false));
            card.Children.Add(Kit.Nunito(ReminderWords.Title(sample), 16, Microsoft.UI.Text.FontWeights.Black, "SXTextBrush", wrap: false));
            card.Children.Add(Kit.Nunito(ReminderWords.Body(sample, _center.Journey), 15, Microsoft.UI.Text.FontWeights.Bold, "SXTextBrush", wrap: true));

            var preview = new Border
            {
                Background = SettingsKit.B("SXBrandWashBrush"),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(Inset, 12, Inset, 12),
                Child = card,
            };
            // The title and body are joined into one name, so the preview is read as a single
            // message.
            AutomationProperties.SetName(preview, ReminderWords.Title(sample) + ". " + ReminderWords.Body(sample, _center.Journey));
            box.Children.Add(preview);
        }

        box.Children.Add(Times(stop.Moment, stop.Minute));
        return box;
    }

    // Presets first, then a step earlier or later, clamped to the stop's range.

    private FrameworkElement Times(ReminderMoment m, int minute)
    {
        var box = new StackPanel { Spacing = 8 };
        var all = ReminderMoments.Presets(m);
        // Fill the row rather than leaving a gap: up to three in one row, two by two for four,
        // three across for more.
        var wide = all.Count <= 3 ? Math.Max(all.Count, 1) : all.Count == 4 ? 2 : 3;

        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 8 };
        for (var c = 0; c < wide; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The row count is a ceiling division: 5 presets across 3 columns give (5 + 2) / 3 = 2
        // rows, and no presets give no rows.
        for (var r = 0; r < (all.Count + wide - 1) / wide; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < all.Count; i++)
        {
            var t = all[i];
            // A chip is marked only when its time equals the minute exactly, so a time between
            // presets leaves no chip marked.
            var cell = ScheduleKit.Chip(ReminderWords.Clock(t, Culture), t == minute,
                () => _center.Set(_center.Settings.WithMinute(m, t)));
            Grid.SetColumn(cell, i % wide);
            Grid.SetRow(cell, i / wide);
            grid.Children.Add(cell);
        }
        box.Children.Add(grid);

        // Steps are fifteen minutes: later goes to the next quarter after the time, earlier to the
        // quarter below the one at or above it, so ten past eight steps to a quarter past or to
        // eight o'clock.
        var later = Math.Min(ReminderMoments.Latest(m), minute / 15 * 15 + 15);
        // On an exact quarter both steps move a full fifteen minutes: 495 gives 510 and 480, while
        // 490 gives 495 and 480. The clamp to Earliest or Latest can land a step on a limit that
        // is not a quarter.
        var earlier = Math.Max(ReminderMoments.Earliest(m), (minute + 15 - 1) / 15 * 15 - 15);
        var step = new Grid { ColumnSpacing = 8 };
        step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        step.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        step.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var of = Kit.Nunito(ReminderWords.OtherTime, 14, Microsoft.UI.Text.FontWeights.ExtraBold, "SXText2Brush");
        of.VerticalAlignment = VerticalAlignment.Center;
        step.Children.Add(of);
        // Earlier is enabled only while the minute is above Earliest, and Later only while it is
        // below Latest. At a limit, that button is disabled.
        var back = StepButton("\uE738", minute > ReminderMoments.Earliest(m), ReminderWords.OtherTime + ": " + Lang.T("Earlier"),
            () => _center.Set(_center.Settings.WithMinute(m, earlier)));
        Grid.SetColumn(back, 1);
        step.Children.Add(back);
        var fwd = StepButton("\uE710", minute < ReminderMoments.Latest(m), ReminderWords.OtherTime + ": " + Lang.T("Later"),
            () => _center.Set(_center.Settings.WithMinute(m, later)));
        Grid.SetColumn(fwd, 2);
        step.Children.Add(fwd);
        // The group is named with the current time, so the screen reader gives the time next to
        // the two step buttons.
        AutomationProperties.SetName(step, ReminderWords.OtherTime + ", " + ReminderWords.Clock(minute, Culture));
        box.Children.Add(step);
        return box;
    }

    /// <summary>
    /// The enabled flag sets both IsEnabled and the icon's brush, so a disabled step also looks
    /// muted.
    /// </summary>
    private static Button StepButton(string glyph, bool enabled, string name, Action action)
    {
        var face = new Grid { Width = 44, Height = 44 };
        face.Children.Add(new Ellipse { Fill = SettingsKit.B("SXSunkBrush") });
        var icon = SettingsKit.Glyph(glyph, 16, SettingsKit.B(enabled ? "SXTextBrush" : "SXDisabledBrush"));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        face.Children.Add(icon);
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = face,
            Padding = new Thickness(0),
            IsEnabled = enabled,
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    private FrameworkElement Away()
    {
        // The record is copied with only GoQuietWhenAway changed; every other setting is kept as
        // it is.
        var toggle = Switch(_center.Settings.GoQuietWhenAway, ReminderWords.Away,
            on => _center.Set(_center.Settings with { GoQuietWhenAway = on }));
        return SettingsKit.Group(ReminderWords.AwaySection, SettingsKit.Row(
            ReminderWords.Away, ReminderWords.AwayLine, trailing: toggle));
    }

    // Every switch here is green when on, with a white knob.

    private static ToggleSwitch Switch(bool on, string name, Action<bool> changed)
    {
        // Empty on and off content drops the switch's text, and MinWidth 0 lets it shrink to its
        // track.
        var toggle = Kit.Switch(new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0 });
        // These resources are set on this switch itself, so the green fill and white knob override
        // the theme for it alone.
        foreach (var key in new[] { "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver", "ToggleSwitchFillOnPressed" })
            toggle.Resources[key] = SettingsKit.B("SXLeafBrush");
        foreach (var key in new[] { "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver", "ToggleSwitchKnobFillOnPressed" })
            toggle.Resources[key] = new SolidColorBrush(Microsoft.UI.Colors.White);
        AutomationProperties.SetName(toggle, name);
        // IsOn is set before this handler is attached, so the starting value never calls changed;
        // only a later toggle does.
        toggle.Toggled += (_, _) => changed(toggle.IsOn);
        return toggle;
    }

    /// <summary>
    /// Draw touches UI elements, so it is queued on this control's dispatcher rather than run
    /// inside the handler, whichever thread raises Changed.
    /// </summary>
    private void OnChanged() => DispatcherQueue.TryEnqueue(Draw);
}
