/*
 * Builds modal cards that lay a dimming scrim under a rounded, optionally scrolling card, and
 * three factories fill that card: a chapter page, a stop page and a stage-up celebration. The
 * chapter page rebuilds its content through Show when another chapter tile is picked, so the same
 * sheet instance stays on screen. The chapter page and the celebration drive their animation from
 * a 16 ms DispatcherTimer that repaints from elapsed milliseconds. That timer starts only after
 * the ember view reports it is live, and stops on unload or shortly after the end time. With
 * reduced motion both show their end state at once and never start a timer. The scrim, Escape and
 * the card's button all call the one close callback the caller passes in.
 */
using System;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRT;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
using CalneTo.App.Today;
using CalneTo.Core;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CalneTo.App.Journey;

/// <summary>
/// A modal card over a dimming scrim, closed by the scrim or Escape.
/// </summary>
internal sealed class JourneySheet : Grid
{
    /// <summary>
    /// Kept so Show can swap the card's child later and so Loaded can search inside it for the
    /// first focusable control.
    /// </summary>
    private readonly Border _card;

    /// <param name="content">The page rendered inside the card, scrollable when asked.</param>
    /// <param name="close">Called by the scrim and by Escape.</param>
    /// <param name="width">The card's maximum width.</param>
    /// <param name="height">A fixed maximum height that stretches the card; null centres it.</param>
    /// <param name="padding">Null means no padding.</param>
    /// <param name="scrolls">False when the content scrolls itself.</param>
    /// <param name="scrimCloses">False for sheets that demand an answer.</param>
    public JourneySheet(UIElement content, Action close, double width = 460,
        double? height = null, Brush? background = null, Thickness? padding = null,
        string? name = null, bool scrolls = true, bool scrimCloses = true, double? maxHeight = null)
    {
        // When the sheet sits in a parent Grid it spans four of that grid's rows, so the scrim and
        // card are not confined to a single row.
        Grid.SetRowSpan(this, 4);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;

        // The scrim fills the sheet behind the card. Taps on it close only when scrimCloses is
        // true, but Escape below still calls close either way.
        Border scrim = new() { Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)) };
        if (scrimCloses)
            scrim.Tapped += (_, _) => close();
        Children.Add(scrim);

        // MaxHeight falls back from height to maxHeight to 640: height null and maxHeight 500
        // gives 500, and both null gives 640. A given height also switches the card to Stretch so
        // it fills up to that height; otherwise it sizes to its content and centres. The
        // ScrollViewer wrap happens only when scrolls is true, which Show depends on.
        _card = new Border
        {
            MaxWidth = width,
            MaxHeight = height ?? maxHeight ?? 640,
            Background = background ?? JourneyColors.B("SXSurfaceBrush"),
            BorderBrush = JourneyColors.B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = padding ?? new Thickness(0),
            Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = height is null ? VerticalAlignment.Center : VerticalAlignment.Stretch,
            Child = scrolls ? new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } : content,
        };
        Children.Add(_card);

        // The key is marked handled before close runs, so Escape is consumed here and not passed
        // on to handlers further up the tree.
        KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Escape) return;
            e.Handled = true;
            close();
        };

        // Focus moves into the card on load so keyboard input, Escape included, reaches this
        // sheet. If the first focusable element is not a Control, or there is none, the cast gives
        // null and focus is left alone.
        Loaded += (_, _) => (FocusManager.FindFirstFocusableElement(_card) as Control)?.Focus(FocusState.Programmatic);
        AutomationProperties.SetName(this, name ?? Lang.T("Sheet"));
    }

    /// <summary>Replaces the sheet's content in place, inside its scroller when it has one.</summary>
    public void Show(UIElement content)
    {
        // With a scroller as the card's child, only the scroller's content changes and the
        // scroller itself stays. Otherwise the card's child is replaced outright. If scrolls was
        // false but the original content was itself a ScrollViewer, new content goes inside that
        // scroller.
        if (_card.Child is ScrollViewer scroll)
            scroll.Content = content; else _card.Child = content;
    }

    /// <summary>
    /// Mutates and returns the same TextBlock so it can wrap a factory call inline. Wrapping is on
    /// and trimming off, so long localized text breaks across lines instead of being cut short.
    /// </summary>
    private static TextBlock Centered(TextBlock t)
    {
        t.TextAlignment = TextAlignment.Center;
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.TextWrapping = TextWrapping.Wrap;
        t.TextTrimming = TextTrimming.None;
        return t;
    }

    /// <summary>
    /// The button stretches to the card's width, and its click handler ignores sender and arguments
    /// and just runs the action.
    /// </summary>
    private static Button KeepGoing(Action action)
    {
        Button b = Shell.Kit.Primary(StopWords.KeepGoing, (_, _) => action());
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        return b;
    }

    /// <summary>A rounded progress bar whose fill, once started, is never narrower than it is tall.</summary>
    private static FrameworkElement Bar(double value, Brush fill, double height)
    {
        // Clamping keeps the fill inside the track: 1.3 draws a full bar and -0.2 draws none.
        value = Math.Clamp(value, 0, 1);
        Grid track = new() { Height = height };
        track.Children.Add(new Border { CornerRadius = new CornerRadius(height / 2), Background = JourneyColors.B("SXSunkBrush") });
        Border bar = new() { CornerRadius = new CornerRadius(height / 2), Background = fill, HorizontalAlignment = HorizontalAlignment.Left };
        // The width is set in SizeChanged because the track's width is known only after layout.
        // The floor of one height keeps a started bar a full rounded pill: track 300, value 0.02,
        // height 12 gives max(6, 12) = 12, while value 0 gives width 0.
        track.SizeChanged += (_, e) =>
            bar.Width = Math.Max(e.NewSize.Width * value, value > 0 ? height : 0);
        track.Children.Add(bar);
        // Screen readers hear the clamped value as a whole-number percentage in the current
        // culture, so 0.456 is read as about 46 percent.
        AutomationProperties.SetName(track, string.Create(CultureInfo.CurrentCulture, $"{value:P0}"));
        return track;
    }

    /// <summary>A small tinted label with an icon.</summary>
    private static FrameworkElement Chip(string text, TrailIcon icon, JourneyColors.Hue? hue)
    {
        // With no hue, the ink and the pill fall back to theme brushes. With a hue, icon and label
        // take hue.Text and the pill takes hue.Tint. The label's foreground is overwritten after
        // Kit.Nunito, so the brush key passed there does not show.
        Brush ink = hue?.Text ?? JourneyColors.B("SXText2Brush");
        StackPanel inner = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement glyph = Art.Glyph(icon, 13, 2.6, ink);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        inner.Children.Add(glyph);
        TextBlock label = Kit.Nunito(text, 14, FontWeights.Black, "SXTextBrush");
        label.Foreground = ink;
        inner.Children.Add(label);
        Border pill = new()
        {
            Background = hue?.Tint ?? JourneyColors.B("SXSunkBrush"),
            CornerRadius = new CornerRadius(16), MinHeight = 32,
            Padding = new Thickness(12, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = inner,
        };
        // The pill carries the text as its name so assistive tools read the chip as one item.
        AutomationProperties.SetName(pill, text);
        return pill;
    }

    /// <summary>A chapter's page; tapping another chapter's tile swaps the content in place.</summary>
    public static JourneySheet ForChapter(JourneyModel model, Chapter chapter, Action close)
    {
        // The sheet is declared first because the local Sheet function captures it for the tile
        // callback. It is assigned before any tile can be tapped. Each pick rebuilds the model
        // with JourneyLogic.ChapterSheet for the picked chapter and calls Show, so scrim, close
        // and sheet stay, and the new page gets the same recursive callback. The automation name
        // is set once, from the chapter first opened.
        JourneySheet sheet = null!;
        FrameworkElement Sheet(ChapterSheetModel view)
            => ChapterContent(view, ch => sheet.Show(Sheet(JourneyLogic.ChapterSheet(model, ch))), close);

        sheet = new JourneySheet(Sheet(JourneyLogic.ChapterSheet(model, chapter)), close,
            padding: new Thickness(24, 24, 24, 16),
            name: JourneyWords.ChapterName(Chapters.Number(chapter)));
        return sheet;
    }

    private static FrameworkElement ChapterContent(
        ChapterSheetModel sheet, Action<Chapter> pick, Action close)
    {
        Chapter chapter = sheet.Chapter;
        JourneyColors.Hue hue = JourneyColors.Hue.Of(Chapters.Number(chapter));
        // Ahead is true for an upcoming chapter and also whenever the current day is before the
        // chapter's first day. It goes to ChapterGrowth.Of with the model's starting stage and day
        // and the chapter's own stage.
        bool ahead = sheet.State == ChapterState.Locked || sheet.Day < Chapters.First(chapter);
        ChapterGrowth growth = ChapterGrowth.Of(sheet.From, sheet.FromDay, Chapters.Stage(chapter), ahead);

        StackPanel panel = new() { Spacing = 16 };
        panel.Children.Add(Growing(growth, hue));

        StackPanel header = new() { Spacing = 4 };
        // Chapter Eight has no last day here, so it reads "Day N on". Every other chapter shows
        // its first–last day range, and the walked chip below follows the same split.
        TextBlock days = Kit.Overline(chapter == Chapter.Starfire
            ? Lang.F("Chapter {0} · Day {1} on", Chapters.Number(chapter), Chapters.First(chapter))
            : Lang.F("Chapter {0} · Days {1}–{2}",
                Chapters.Number(chapter), Chapters.First(chapter), Chapters.Last(chapter)));
        days.Foreground = hue.Text;
        header.Children.Add(days);
        TextBlock name = Kit.Text(EmberStages.Title(Chapters.Stage(chapter)), "SXHeadline", "SXTextBrush");
        AutomationProperties.SetHeadingLevel(name, AutomationHeadingLevel.Level2);
        header.Children.Add(name);
        // On day 0 in chapter one the stage line uses the Ember stage rather than the chapter's
        // stage.
        TextBlock line = Kit.Text(
            JourneyWords.StageLine(sheet.Day == 0 && chapter == Chapter.Flicker ? EmberStage.Glow : Chapters.Stage(chapter)),
            "SXBody", "SXText2Brush");
        line.TextWrapping = TextWrapping.Wrap;
        header.Children.Add(line);

        FrameworkElement status;
        // Now shows a progress bar with a caption, and Locked shows a lock chip. Any other
        // state falls to default and shows a check chip in the chapter's hue.
        switch (sheet.State)
        {
            case ChapterState.Now:
                Grid bar = new() { ColumnSpacing = 10 };
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                FrameworkElement meter = Bar(sheet.Progress, hue.Text, 12);
                meter.VerticalAlignment = VerticalAlignment.Center;
                bar.Children.Add(meter);
                // The countdown to the next stage appears only when both NextStage and NextIn have
                // values. Otherwise the caption is the Year line for the current day.
                TextBlock next = Kit.Text(sheet.NextStage is EmberStage stage && sheet.NextIn is int days2
                    ? JourneyWords.NextStage(stage, days2)
                    : JourneyWords.Year(sheet.Day), "SXCaption", "SXText2Brush");
                Grid.SetColumn(next, 1);
                bar.Children.Add(next);
                status = bar;
                break;
            case ChapterState.Locked:
                // OpensIn of exactly 1 reads "tomorrow". Any other value, 0 included, uses the "in
                // N days" form.
                status = Chip(sheet.OpensIn == 1
                    ? Lang.F("Day {0} · tomorrow", Chapters.First(chapter))
                    : Lang.F("Day {0} · in {1} days", Chapters.First(chapter), sheet.OpensIn),
                    TrailIcon.Lock, null);
                break;
            default:
                status = Chip(chapter == Chapter.Starfire
                    ? Lang.F("Walked · Day {0} on", Chapters.First(chapter))
                    : Lang.F("Walked · Days {0}–{1}", Chapters.First(chapter), Chapters.Last(chapter)),
                    TrailIcon.Check, hue);
                break;
        }
        status.Margin = new Thickness(0, 8, 0, 0);
        header.Children.Add(status);
        // The farthest day reached before, when there is one.
        if (sheet.Best is int reach)
        {
            StackPanel farthest = new() { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
            FrameworkElement mark = Art.Glyph(TrailIcon.Medal, 16, 2.2, JourneyColors.B("SXSunInkBrush"));
            mark.VerticalAlignment = VerticalAlignment.Center;
            farthest.Children.Add(mark);
            farthest.Children.Add(Kit.Text(Lang.F("You’ve walked to Day {0} before", reach), "SXLabel", "SXSunInkBrush"));
            header.Children.Add(farthest);
        }
        panel.Children.Add(header);

        // One tile per chapter; tapping another one opens its page.
        Grid strip = new() { ColumnSpacing = 6 };
        // Each chapter gets a star column, so all tiles share the width equally. The tile for the
        // shown chapter is drawn selected, and its tap does nothing, so only other tiles call
        // pick.
        for (int i = 0; i < sheet.Chapters.Count; i++)
        {
            strip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ChapterRow row = sheet.Chapters[i];
            FrameworkElement tile = Tile(row, row.Chapter == chapter, () =>
            {
                if (row.Chapter != chapter) pick(row.Chapter);
            });
            Grid.SetColumn(tile, i);
            strip.Children.Add(tile);
        }
        panel.Children.Add(strip);

        // The button only closes. It does not change which chapter is shown.
        panel.Children.Add(KeepGoing(close));
        return panel;
    }

    private static FrameworkElement Tile(ChapterRow row, bool selected, Action action)
    {
        JourneyColors.Hue hue = JourneyColors.Hue.Of(Chapters.Number(row.Chapter));
        // Done and Now chapters count as owed and get a full-opacity flame on their hue's
        // tint. Locked ones are dimmed to 0.45 on the sunk brush.
        bool owed = row.State is ChapterState.Done or ChapterState.Now;
        FrameworkElement flame = TodayKit.Flame(Chapters.Stage(row.Chapter), 26);
        flame.Opacity = owed ? 1 : 0.45;
        flame.HorizontalAlignment = HorizontalAlignment.Center;
        // Only the selected tile gets a border, 3 thick. Others have thickness 0, so all tiles
        // keep the same inner size.
        Border tile = new()
        {
            MinHeight = 44, CornerRadius = new CornerRadius(12),
            Background = owed ? hue.Tint : JourneyColors.B("SXSunkBrush"),
            BorderBrush = selected ? JourneyColors.B("SXBrandInkBrush") : null,
            BorderThickness = new Thickness(selected ? 3 : 0),
            Child = flame,
        };
        StackPanel panel = new()
        {
            Spacing = 6,
            Children =
            {
                tile,
                // A dot under the current chapter.
                new Ellipse { Width = 6, Height = 6, Fill = row.State == ChapterState.Now
                    ? JourneyColors.P(0xA08CF3, 1) : null },
            },
        };
        // The pressable's spoken label gives the chapter number and its stage title. The selected
        // one also reports a "Selected" item status.
        FrameworkElement pressable = Art.Pressable(panel, action,
            Lang.F("Chapter {0}, {1}", Chapters.Number(row.Chapter),
                EmberStages.Title(Chapters.Stage(row.Chapter))));
        pressable.HorizontalAlignment = HorizontalAlignment.Stretch;
        if (selected)
            AutomationProperties.SetItemStatus(pressable, Lang.T("Selected"));
        return pressable;
    }

    private static FrameworkElement Growing(ChapterGrowth growth, JourneyColors.Hue hue)
    {
        Grid area = new() { Height = 200 };
        // The transform origin at (0.5, 1) makes scaling and rotation pivot on the ember's bottom
        // centre, where it stands in the 200-tall area.
        EmberView ember = new(150, EmberMood.Neutral, growth.From)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        CompositeTransform move = new();
        ember.RenderTransform = move;
        ember.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 1);
        area.Children.Add(ember);

        TextBlock dayLabel = new()
        {
            Text = Lang.T("Day").ToUpperInvariant(), FontSize = 12,
            FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXTextBlackFont"],
            FontWeight = FontWeights.Black, CharacterSpacing = 100,
            Foreground = hue.Text, VerticalAlignment = VerticalAlignment.Center,
        };
        // The day number starts at FromDay and is rewritten every frame by LiveAt as the growth
        // advances.
        TextBlock dayNumber = Kit.Fredoka(growth.FromDay.ToString(CultureInfo.CurrentCulture), 19, "SXTextBrush");
        dayNumber.Foreground = hue.Text;
        dayNumber.VerticalAlignment = VerticalAlignment.Center;
        StackPanel dayPill = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
        dayPill.Children.Add(dayLabel);
        dayPill.Children.Add(dayNumber);
        Border pill = new()
        {
            Height = 32, Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(16),
            Background = hue.Tint, Child = dayPill,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
        };
        area.Children.Add(pill);

        // The automation name describes the end state, stage To on day ToDay, even though the
        // visuals start from From.
        AutomationProperties.SetName(area, Lang.F("Ember in {0}, Day {1}",
            EmberStages.Title(growth.To), growth.ToDay));

        // With reduced motion, the end state is shown at once.
        if (EmberView.ReduceMotion)
        {
            // One paint at EndMs gives the final stage, day and pose with no timer.
            LiveAt(growth.EndMs);
            return area;
        }

        // Painting frame 0 first means the area shows the start state before the timer's first
        // tick.
        LiveAt(0);
        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
        DateTime start = DateTime.UtcNow;
        EventHandler<object> tick = (_, _) =>
        {
            // Painting is clamped to EndMs, but the timer runs 50 ms past it before stopping, so
            // the final frame is surely drawn. With EndMs 3000, a tick at 3020 paints 3000 and the
            // first tick at or past 3050 stops it.
            int milliseconds = (int)(DateTime.UtcNow - start).TotalMilliseconds;
            LiveAt(Math.Min(milliseconds, growth.EndMs));
            if (milliseconds >= growth.EndMs + 50) timer.Stop();
        };
        timer.Tick += tick;
        // The start time is reset when the ember reports live, so the opening of the growth is not
        // spent while the scene is still loading. The IsLoaded check skips starting if the area
        // was unloaded during the wait.
        area.Loaded += delegate
        {
            // Start only once the ember is live on screen.
            ember.WhenLive(() => { if (area.IsLoaded) { start = DateTime.UtcNow; timer.Start(); } },
                EmberView.SceneWait);
        };
        // Stopping on unload ends the ticks once the area leaves the tree.
        area.Unloaded += (_, _) => timer.Stop();
        return area;

        void LiveAt(int t)
        {
            // Popping is the index of the latest pop, or -1 before any, and since is the time
            // after it. If PopsBy gives 2 at t 1000 and pop 1 is at 900, popping is 1 and since is
            // 100. Last is true when that pop is the final one.
            int pops = growth.PopsBy(t);
            int popping = pops - 1;
            bool last = popping == growth.Pops.Count - 1;
            double? since = popping < 0 ? null : t - growth.Pops[popping].At;
            // Chewing runs from the final pop until EndMs and is never true when there are no
            // pops. Meanwhile the ember waves with a happy face.
            bool chewing = growth.Pops.Count > 0 && t >= growth.Pops[^1].At && t < growth.EndMs;
            (double scaleX, double scaleY, double lift) = since is { } p
                ? GrowthMotion.Hop(p, last) : (1, 1, 0);
            (double popScale, double rotation) = since is { } q
                ? GrowthMotion.PopAt(q, last) : (1, 0);
            (double shakeScale, double shakeRotation) = GrowthMotion.Tremble(
                t, growth.Pops.Count == 0 ? 0 : growth.Pops[^1].At,
                since is double r && r < 300);

            ember.Stage = growth.StageAt(t);
            ember.Mood = chewing ? EmberMood.Happy : EmberMood.Neutral;
            ember.Pose = chewing ? EmberPose.Wave : EmberPose.Idle;
            // The hop, pop and tremble scales multiply and their rotations add, so all three
            // effects combine on the one transform.
            move.ScaleX = scaleX * popScale * shakeScale;
            move.ScaleY = scaleY * popScale * shakeScale;
            move.Rotation = rotation + shakeRotation;
            move.TranslateY = lift;
            dayNumber.Text = growth.DayAt(t).ToString(CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// A stop's own page: the place, how far it is, and what arriving there pays,
    /// on one card that closes back to the map.
    /// </summary>
    public static JourneySheet ForStop(StopModel m, Action close)
    {
        StackPanel panel = new() { Spacing = 18 };

        // The place itself: a numbered badge for a milestone, a chest otherwise.
        StackPanel head = new() { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Stretch };
        // A Badge gets a numbered badge sized 76 that reflects EverReached. Every other kind
        // gets a chest.
        FrameworkElement mark = m.Kind == StopKind.Badge
            ? Art.Badge(m.Day, StopWords.Rarity(m.Day), 76, m.EverReached)
            : Art.Chest(64);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        Grid shield = new() { Width = 112, Height = 112, HorizontalAlignment = HorizontalAlignment.Center };
        shield.Children.Add(new Ellipse { Fill = JourneyColors.StopDisc });
        // Dash array values count in stroke thicknesses, so with thickness 4 each dash is 9.6 and
        // each gap 6.4. The margin of 2 keeps half the stroke from being clipped at the disc's
        // edge.
        shield.Children.Add(new Ellipse
        {
            Stroke = JourneyColors.StopRing, StrokeThickness = 4,
            StrokeDashArray = new DoubleCollection { 2.4, 1.6 }, Margin = new Thickness(2),
        });
        shield.Children.Add(mark);
        AutomationProperties.SetName(shield, StopWords.Title(m));
        head.Children.Add(shield);
        TextBlock eyebrow = new()
        {
            Text = StopWords.Eyebrow(m).ToUpper(CultureInfo.CurrentCulture), FontSize = 12,
            FontWeight = FontWeights.Black,
            FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXTextBlackFont"],
            CharacterSpacing = 83, Foreground = JourneyColors.B("SXBrandInkBrush"),
            Margin = new Thickness(0, 2, 0, 0),
        };
        head.Children.Add(Centered(eyebrow));
        TextBlock title = Kit.Fredoka(StopWords.Title(m), 30, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        head.Children.Add(Centered(title));
        // A 300 cap on width makes the description wrap into a narrow centred column under the
        // title.
        TextBlock line = Centered(Kit.Nunito(StopWords.Line(m), 15, FontWeights.Bold, "SXText2Brush", true));
        line.MaxWidth = 300;
        line.LineHeight = 22;
        head.Children.Add(line);
        panel.Children.Add(head);

        // How far there is to walk, against the days already kept.
        StackPanel distance = new() { Spacing = 8 };
        // The bar takes the stop's Progress, which Bar clamps to 0..1.
        distance.Children.Add(Bar(m.Progress, JourneyColors.P(0x7DB82F, 1), 14));
        Grid spread = new();
        spread.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        spread.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        spread.Children.Add(Kit.Nunito(StopWords.ToGo(m), 14, FontWeights.Black, "SXTextBrush"));
        TextBlock of = Kit.Nunito(StopWords.Of(m), 13, FontWeights.ExtraBold, "SXText3Brush");
        Grid.SetColumn(of, 1);
        spread.Children.Add(of);
        distance.Children.Add(spread);
        // The distance group is read as one phrase, the remaining distance and then the total,
        // joined by a comma.
        AutomationProperties.SetName(distance, string.Concat(StopWords.ToGo(m), ", ", StopWords.Of(m)));
        panel.Children.Add(distance);

        // The coins this stop pays, when it pays any.
        if (m.Coins is StopCoins coin)
        {
            Grid pay = new() { ColumnSpacing = 12, Padding = new Thickness(0, 12, 0, 12) };
            pay.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pay.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid mint = new() { Width = 36, Height = 36 };
            mint.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(12), Background = JourneyColors.B("SXSunTintBrush"),
            });
            FrameworkElement stack = Art.Coin(24);
            stack.HorizontalAlignment = HorizontalAlignment.Center;
            stack.VerticalAlignment = VerticalAlignment.Bottom;
            stack.Margin = new Thickness(0, 0, 0, 4);
            mint.Children.Add(stack);
            pay.Children.Add(mint);
            StackPanel words = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(Kit.Text(StopWords.Coins(coin.Coins), "SXLabel", "SXTextBrush"));
            words.Children.Add(Kit.Text(StopWords.CoinsLine(coin), "SXCaption", "SXText3Brush"));
            Grid.SetColumn(words, 1);
            pay.Children.Add(words);
            AutomationProperties.SetName(pay, StopWords.Coins(coin.Coins) + ", " + StopWords.CoinsLine(coin));
            panel.Children.Add(new Border
            {
                Padding = new Thickness(14, 2, 14, 2), CornerRadius = new CornerRadius(20),
                BorderBrush = JourneyColors.B("SXLineBrush"), BorderThickness = new Thickness(2),
                Child = pay,
            });
        }

        panel.Children.Add(KeepGoing(close));
        // The stop sheet is named with the stop's title, the same text the shield carries.
        return new JourneySheet(panel, close, padding: new Thickness(16, 24, 16, 16),
            name: StopWords.Title(m));
    }

    /// <summary>The celebration for reaching a new stage: the ember above a hill, confetti
    /// from both edges and from the ember, and a timed sequence of beats.</summary>
    public static JourneySheet StageUp(
        StageUpShow show, Action seen, FrameworkElement? waving = null)
    {
        // With reduced motion the ember is built at the new stage straight away, and the method
        // returns before any timer or confetti is made.
        bool quiet = EmberView.ReduceMotion;

        // The scene's fixed 520×640 size matches the width and height passed to the sheet, so the
        // card stretches to exactly this scene.
        Grid scene = new() { Width = 520, Height = 640, Background = JourneyColors.MomentWash };

        // A rising ground the ember stands on, dimmed in the dark theme.
        FrameworkElement hill = Hill(520, 200);
        hill.VerticalAlignment = VerticalAlignment.Bottom;
        hill.Opacity = JourneyColors.Dark ? 0.4 : 1;
        scene.Children.Add(hill);

        // The confetti canvas ignores hit testing, so pieces drawn over the callout never block
        // taps on the button.
        Canvas confetti = new() { IsHitTestVisible = false };
        scene.Children.Add(confetti);

        StackPanel callout = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(24), MaxWidth = 520,
        };
        StackPanel words = new() { Spacing = 8, MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Center };
        TextBlock eyebrow = Centered(Kit.Text(StageUpLogic.Eyebrow(show).ToUpper(CultureInfo.CurrentCulture), "SXOverline"));
        eyebrow.Foreground = JourneyColors.MomentEyebrow;
        TextBlock title = Centered(Kit.Text(EmberStages.Title(show.Stage), "SXDisplay", "SXTextBrush"));
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        TextBlock line = Centered(Kit.Text(JourneyWords.StageLine(show.Stage), "SXBody", "SXText2Brush"));
        line.FontSize = 17;
        words.Children.Add(eyebrow);
        words.Children.Add(title);
        words.Children.Add(line);
        callout.Children.Add(words);

        // The ember box has a fixed size so the burst point computed later falls at the same spot
        // in it whatever the mood, stage or pose.
        Grid emberBox = new()
        {
            Width = 180, Height = 187,
            Margin = new Thickness(0, 40, 0, 28),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        EmberView emberView = new(180, EmberMood.Happy, quiet ? show.Stage : show.From)
        {
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        CompositeTransform burst = new();
        emberView.RenderTransform = burst;
        emberView.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 1);
        // The ember view and the body wrapper each get their own transform. The burst acts on the
        // view and the arrival motion on the body, so the two compose without overwriting each
        // other.
        Grid body = new();
        body.Children.Add(emberView);
        CompositeTransform move = new();
        body.RenderTransform = move;
        body.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 1);
        emberBox.Children.Add(body);
        // An optional waving element goes into the callout before the ember box, so it sits
        // between the words and the ember.
        if (waving is not null) callout.Children.Add(waving);

        callout.Children.Add(emberBox);

        Button button = Kit.Primary(StageUpLogic.KeepGoing, (_, _) => seen());
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.MaxWidth = 360;
        CompositeTransform bounce = new();
        button.RenderTransform = bounce;
        button.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        callout.Children.Add(button);

        scene.Children.Add(callout);

        // The whole callout, not just the ember: eyebrow, name, message, button and
        // ember all move together at the jolt.
        TranslateTransform jolt = new();
        callout.RenderTransform = jolt;
        // Passing seen as close means the scrim and Escape also mark the celebration as seen, just
        // like the button.
        JourneySheet sheet = new(scene, seen, width: 520, height: 640, background: JourneyColors.B("SXPageBrush"),
            name: EmberStages.Title(show.Stage));
        // In quiet mode every element keeps its built state, full opacity and the grown stage,
        // with no confetti layers at all.
        if (quiet) return sheet;

        ConfettiLayer? fromEmber = null;
        // The side layers are placed at x 0 and x 520, the scene's two edges, at the same height.
        ConfettiLayer left = new(Confetti.Bits(21, 40, -62, 18, 950, 700), 0, 409.6), right = new(Confetti.Bits(21, 40, -118, 18, 950, 700), 520, 409.6);
        confetti.Children.Add(left);
        confetti.Children.Add(right);

        // Painting time 0 before the timer runs applies the opening beat, so the first frame shows
        // the start state and not the fully built layout.
        Paint(0);

        DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
        DateTime start = DateTime.UtcNow;
        EventHandler<object> tick = (_, _) =>
        {
            // Painting is clamped to 4500 ms, and the timer stops on the first tick past it,
            // leaving the final frame in place.
            double now = (DateTime.UtcNow - start).TotalMilliseconds;
            Paint(Math.Min(now, 4500));
            if (now > 4500) timer.Stop();
        };
        timer.Tick += tick;
        // Timing starts only once the ember is live and the sheet is still loaded, so an early
        // close never starts the timer.
        sheet.Loaded += delegate
        {
            emberView.WhenLive(() => { if (sheet.IsLoaded) { start = DateTime.UtcNow; timer.Start(); } },
                EmberView.SceneWait);
        };
        sheet.Unloaded += (_, _) => timer.Stop();
        return sheet;

        void Paint(double t)
        {
            // The beat picks the face, whether the stage has grown yet and whether the ember
            // cheers. Any face not mapped here shows as Happy.
            StageUpBeat beat = StageUpBeat.At(t);

            emberView.Mood = beat.Look switch
            {
                StageUpBeat.Face.Determined => EmberMood.Neutral,
                StageUpBeat.Face.Surprised => EmberMood.Surprised,
                StageUpBeat.Face.Excited => EmberMood.Wink,
                StageUpBeat.Face.Joy => EmberMood.Joy,
                _ => EmberMood.Happy,
            };
            emberView.Stage = beat.Grown ? show.Stage : show.From;
            emberView.Pose = beat.Cheering ? EmberPose.Wave : EmberPose.Idle;

            // The arrival motion moves, scales, rotates and fades the body wrapper, independently
            // of the burst on the ember view.
            StageUpMove arrive = StageUpMotion.Move(t);
            move.ScaleX = arrive.Sx; move.ScaleY = arrive.Sy;
            move.TranslateX = arrive.Dx; move.TranslateY = arrive.Dy;
            move.Rotation = arrive.Rotation;
            body.Opacity = arrive.Alpha;

            (double burstScale, double burstRotation) = StageUpMotion.Burst(t);
            burst.ScaleX = burst.ScaleY = burstScale;
            burst.Rotation = burstRotation;

            // The jolt shifts the whole callout sideways by the value from StageUpMotion.Jolt for
            // this moment.
            jolt.X = StageUpMotion.Jolt(t);

            // The eyebrow fades in on its own curve and slides down from -16 as it appears: at
            // alpha 0.5 it sits at -8. The description below rises from +14 the same way.
            double eyebrowAlpha = StageUpMotion.Arrive(t, 1500);
            eyebrow.Opacity = eyebrowAlpha;
            eyebrow.RenderTransform = new TranslateTransform { Y = -16 * (1 - eyebrowAlpha) };

            (double titleScale, double titleAlpha) = StageUpMotion.Slam(t);
            title.Opacity = titleAlpha;
            title.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            title.RenderTransform = new ScaleTransform { ScaleX = titleScale, ScaleY = titleScale };

            double lineAlpha = StageUpMotion.Arrive(t, 2000);
            line.Opacity = lineAlpha;
            line.RenderTransform = new TranslateTransform { Y = 14 * (1 - lineAlpha) };

            (double buttonY, double buttonScale, double buttonAlpha) = StageUpMotion.BounceUp(t);
            bounce.TranslateY = buttonY;
            bounce.ScaleX = bounce.ScaleY = buttonScale;
            button.Opacity = buttonAlpha;

            // The burst from the ember starts at 1150 ms, once the ember has been laid out.
            if (fromEmber is null && t >= 1150 && emberBox.ActualWidth > 0)
            {
                Windows.Foundation.Point p = emberBox.TransformToVisual(scene).TransformPoint(new Windows.Foundation.Point(90, 240 - 178.664));
                fromEmber = new ConfettiLayer(Confetti.Bits(9, 100, -90, 65, 800, 900), p.X, p.Y);
                confetti.Children.Insert(0, fromEmber);
            }
            // Each layer receives time measured from its own start. The side layers start at 1700
            // ms, so at t 2000 they are 300 ms into their own sequence.
            fromEmber?.Draw(t - 1150);
            left.Draw(t - 1700);
            right.Draw(t - 1700);
        }
    }

    /// <summary>The hill, drawn at its 390×96 design size and scaled to the given size.</summary>
    private static FrameworkElement Hill(double width, double height)
    {
        // The shapes are drawn on a canvas of the fixed 390×96 design size. Art.Scaled then fits
        // it to the requested size, which is 520×200 for the celebration.
        Canvas geometry = new() { Width = 390, Height = 96 };
        geometry.Children.Add(new Path { Data = Pieces.Geometry("M0 70C90 52 170 30 270 30C330 30 370 40 390 46L390 96L0 96Z"),
            Fill = JourneyColors.P(0x8FE09A, 1) });
        geometry.Children.Add(new Path { Data = Pieces.Geometry("M0 84C110 70 210 52 300 54C340 55 372 62 390 66L390 96L0 96Z"),
            Fill = JourneyColors.P(0x3DB94F, 0.5) });
        geometry.Children.Add(new Path { Data = Pieces.Geometry("M206 42Q210 32 214 42M218 40Q221 32 224 40M352 40Q356 30 360 40M60 66Q63 58 66 66"),
            Stroke = JourneyColors.P(0x3DB94F, 1), StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        return Art.Scaled(geometry, 390, 96, width, height);
    }
}
