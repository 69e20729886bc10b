/*
 * Builds the garden screen as a Grid: a hero card with the total, Ember and the growing plant, an
 * optional note, a shelf of kept pots, and a panel that holds the sheet of one pot. The
 * constructor first computes the pot model and its parallel key list, then lays the parts out
 * either as one scrolling column (compact) or as a flexible column beside a fixed panel column.
 * Every choice of which pot the panel shows goes through Shown(). Pick keeps the stored choice,
 * the remember callback, the shelf selection and the sheet in step. When a previous total is
 * given, the hero's figure animates from it to the current one.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
using CalneTo.Core.Garden;
using CalneTo.Core.Journey;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CalneTo.App.Garden;

/// <summary>The stage — the windowsill, with a live detail panel beside it.</summary>
sealed class Windowsill: Grid
{
    /// <summary>The hero card's fixed height.</summary>
    public const double Hero = 224;
    /// <summary>
    /// Column is the width each shelf column takes: 88 + 16 = 104. Radius sets the corner rounding
    /// and is also reused as spacing and margin in the empty sill.
    /// </summary>
    public const double Radius = 26, PotWidth = 88, Column = PotWidth + 16, Panel = 320;

    private readonly GardenFacts _facts;
    private readonly GardenState _state;
    /// <summary>
    /// End times of pots that count as new this visit; a pot whose EndedAt is in this set is passed
    /// as fresh to the detail logic and the shelf mark.
    /// </summary>
    private readonly IReadOnlySet<DateTimeOffset> _news;
    /// <summary>
    /// The total shown last time, or null; with null there is no roll and no growth note.
    /// </summary>
    private readonly int? _totalBefore;
    private readonly CultureInfo _culture;
    private readonly GardenPots _model;
    /// <summary>
    /// Parallel to _model.Pots: _keys[i] identifies _model.Pots[i], and Shown() returns an index
    /// into both.
    /// </summary>
    private readonly IReadOnlyList<string> _keys;
    private readonly Action<string> _remember;
    /// <summary>
    /// Stays null when there are no kept pots, so Pick must reach it with a null check.
    /// </summary>
    private ShelfPanel _shelf;
    /// <summary>
    /// Starts as the persisted choice and may name a pot that no longer exists; Shown() then falls
    /// back.
    /// </summary>
    private string _chosen;
    private readonly bool _compact;

    /// <summary>The panel's own scroller, holding the sheet of the pot being shown.</summary>
    private readonly ScrollViewer _panel = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };

    public Windowsill(GardenFacts facts, GardenState state, IReadOnlySet<DateTimeOffset> news, int? totalBefore, string chosen, Action<string> remember, CultureInfo culture, bool compact = false)
    {
        // All fields must be set before the model and keys are built, because HeroCard, ShelfCard
        // and Tell all read _model, _keys and _chosen.
        _facts = facts; _state = state; _news = news; _totalBefore = totalBefore; _chosen = chosen; _remember = remember; _culture = culture; _compact = compact;
        _model = GardenLogic.Garden(facts);
        _keys = GardenLogic.Keys(_model.Pots);

        // Narrow, the sill is its own single column — the page is the one thing that scrolls. The detail panel comes along instead of standing off to the side.
        if (compact)
        {
            // The bottom padding of 28 matches the padding the wide layout puts on the Grid
            // itself.
            var sheet = new StackPanel { Spacing = 16, Padding = new Thickness(0, 0, 0, 28) };
            sheet.Children.Add(HeroCard());
            if (Note() is { } note)
            {
                sheet.Children.Add(note);
            }

            sheet.Children.Add(ShelfCard());

            // The page scrolls, so the panel itself must not.
            _panel.VerticalScrollMode = ScrollMode.Disabled;
            _panel.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // In the compact layout the panel sits last in the same stack, under the shelf,
            // instead of in its own column.
            sheet.Children.Add(GardenKit.Surface(_panel, Radius));

            // The single outer ScrollViewer scrolls the whole stack vertically and never sideways.
            Children.Add(new ScrollViewer { Content = sheet, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled });
            // Tell fills the panel after the layout is built, so the panel starts with a sheet in
            // both layouts.
            Tell();
            return;
        }

        ColumnSpacing = 24;
        Padding = new Thickness(0, 0, 0, 28);
        ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // The second column has a fixed width of Panel (320); the sill's column takes all
        // remaining width.
        ColumnDefinitions.Add(new() { Width = new(Panel) });

        // The hero and the note hug their content; the shelf takes the rest of the height.
        var deck = new Grid { RowSpacing = 16 };
        deck.RowDefinitions.Add(new() { Height = GridLength.Auto });
        deck.RowDefinitions.Add(new() { Height = GridLength.Auto });
        deck.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        deck.Children.Add(HeroCard());
        if (Note() is { } noteCard)
        {
            Grid.SetRow(noteCard, 1);
            deck.Children.Add(noteCard);
        }

        var shelf = ShelfCard();
        Grid.SetRow(shelf, 2);
        deck.Children.Add(shelf);
        Children.Add(deck);

        // The panel shares the row with the sill, in the second column.
        var panel = GardenKit.Surface(_panel, Radius);

        // Stretched to the full height of the row beside the sill.
        panel.VerticalAlignment = VerticalAlignment.Stretch;
        // Column 1 is the fixed panel column, while the deck stays in column 0 by default.
        Grid.SetColumn(panel, 1);
        Children.Add(panel);
        Tell();
    }

    /// <summary>Which pot to show: the chosen one, else the best one, else the growing plant, else the first — so the stage is never empty whatever the persisted choice says.</summary>
    private int Shown()
    {
        // A stored key wins only when it still matches a pot. For example, with keys a, b, c and a
        // stored key of z, lookup gives -1 and the code falls through.
        if (_chosen is { } chosen)
        {
            int held = _keys.ToList().IndexOf(chosen);
            if (held >= 0)
            {
                return held;
            }
        }
        // The fallback order is the first Best pot, then the first Growing pot, then index 0.
        // Math.Max turns a -1 from the Growing search into 0.
        int kept = _model.Pots.ToList().FindIndex(p => p.Best);
        return kept >= 0 ? kept : Math.Max(_model.Pots.ToList().FindIndex(p => p.Growing), 0);
    }

    /// <summary>The player picked a pot: the sheet follows, and the choice is remembered for next time.</summary>
    private void Pick(string key)
    {
        // Pick updates local state, the persisted choice, the shelf highlight and the sheet
        // together, so none of them drift apart.
        _chosen = key;
        _remember(key);
        _shelf?.Select(key);
        Tell();
        if (_compact)
        {
            // In the compact layout the panel is below the shelf on a scrolling page, so the page
            // is scrolled to show the new sheet.
            _panel.StartBringIntoView();
        }
    }

    private void Tell()
    {
        int index = Shown();
        var pot = _model.Pots[index];
        // A pot counts as fresh only if it has ended and its end time is among the news; a pot
        // still growing has no EndedAt, so it is never fresh here.
        bool fresh = pot.EndedAt is { } ended && _news.Contains(ended);
        // The sheet is rebuilt from scratch on every call instead of being updated in place.
        var sheet = new PotSheet(PotDetailLogic.Of(pot, _model, _facts.Now, fresh), _facts.Now, _culture) { Margin = new(22) };
        _panel.Content = sheet;

        // A new sheet is read from its top.
        _panel.ChangeView(null, 0, null, true);
    }

    /// <summary>The hero card: the total, the plant count and the best run, with Ember and the growing plant beside them.</summary>
    private FrameworkElement HeroCard()
    {
        var card = new Grid { Height = Hero, CornerRadius = new(Radius), Background = GardenKit.B("SXSurfaceBrush"), BorderBrush = GardenKit.B("SXLineSoftBrush"), BorderThickness = new(1) };
        card.Children.Add(GardenKit.Hill(92));

        var content = new Grid { ColumnSpacing = 16 };
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        if (!_compact)
        {
            // The auto column for the alcove exists only in the wide layout.
            content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        }

        string fruit = GardenWords.Unit(_model.Total);
        string measure = GardenWords.Line(GardenWords.Plants(_model.Count, _culture), GardenWords.Days(_model.Best, _culture));

        // The hero stays in the visual tree — the number must be seen rolling — but its own words are out of the reading order: the block names the same count once.
        var copy = new StackPanel { Spacing = 2, Padding = new Thickness(_compact ? 24 : 32, _compact ? 22 : 26, 0, 0) };
        copy.Children.Add(GardenKit.Eyebrow(GardenWords.Eyebrow, GardenKit.B("SXLeafInkBrush")));

        var total = GardenKit.Fredoka(GardenWords.Count(_model.Total, _culture), _compact ? 60 : 76, GardenKit.B("SXTextBrush"));
        total.TextTrimming = TextTrimming.None;
        var fruitText = GardenKit.Fredoka(fruit, 22, GardenKit.B("SXText2Brush"));
        fruitText.VerticalAlignment = VerticalAlignment.Bottom;
        fruitText.Margin = new(0, 0, 0, 16);
        var number = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        number.Children.Add(total);
        number.Children.Add(fruitText);
        copy.Children.Add(number);

        var plants = GardenKit.Nunito(measure, 15, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"));
        copy.Children.Add(plants);
        // Screen readers get one name for the block, built from the count, the unit and the
        // measure, and the block is exposed as a level-2 heading.
        AutomationProperties.SetName(copy, GardenWords.HeroDescription(GardenWords.Count(_model.Total, _culture), fruit, measure));
        AutomationProperties.SetHeadingLevel(copy, AutomationHeadingLevel.Level2);
        foreach (var child in copy.Children)
        {
            // With every child set to Raw, the count, unit and measure are not read a second time
            // after the block's own name.
            AutomationProperties.SetAccessibilityView(child, AccessibilityView.Raw);
        }

        content.Children.Add(copy);
        // The TextBlock already shows the final total, so the roll is only an added animation. A
        // drop in the total also rolls, but it produces no note.
        if (_totalBefore is { } before && _model.Total != before)
        {
            RollTotal(total, before, _model.Total);
        }
        var alcove = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 0, _compact ? 20 : 32, 12)
        };

        // Ember at rest, at her current stage and wear.
        alcove.Children.Add(new EmberView(
            _compact ? 100 : 130,
            EmberMood.Pleased,
            EmberStages.ForDay(_facts.EmberDay),
            EmberPose.Idle,
            (EmberWear)_facts.EmberWear)
        { VerticalAlignment = VerticalAlignment.Bottom });

        // The growing plant, beside her.
        int live = _model.Pots.ToList().FindIndex(p => p.Growing);
        if (live >= 0)
        {
            var growing = GrowingPot(_model.Pots[live], _keys[live]);
            // The negative left margin pulls the plant 22 pixels in toward Ember so the two
            // overlap slightly.
            growing.Margin = new(-22, 0, 0, 0);
            alcove.Children.Add(growing);
        }
        // In the compact layout the content grid has a single column, and Grid places an
        // out-of-range column index in the last column. The alcove then shares column 0 with the
        // copy, pinned to the bottom right.
        Grid.SetColumn(alcove, 1);
        content.Children.Add(alcove);

        card.Children.Add(content);
        return card;
    }

    /// <summary>The total's roll — from what it was to what it is, once. No-op under Reduce motion: the figure simply holds its final value from the first frame.</summary>
    private static void RollTotal(TextBlock text, int from, int to)
    {
        // Returning early leaves the text at the final value HeroCard already set.
        if (EmberView.ReduceMotion)
        {
            return;
        }
        // The figure holds for 180 ms, then moves over 900 ms. During the hold the progress (t −
        // hold) / grow is negative.
        const double hold = 180, grow = 900;
        var culture = CultureInfo.CurrentCulture;
        var start = DateTime.UtcNow;

        void Step(object sender, object e)
        {
            double t = (DateTime.UtcNow - start).TotalMilliseconds;
            double shown = GardenMotion.Roll((t - hold) / grow);
            // The value is interpolated from the eased progress and rounded. For example, from 10
            // to 40 at a progress of 0.5 it shows 10 + 30 × 0.5 = 25.
            text.Text = GardenWords.Count((long)Math.Round(from + (to - from) * shown), culture);
            if (t >= hold + grow)
            {
                // The handler removes itself once 1080 ms have passed, so it stops running on
                // every frame.
                CompositionTarget.Rendering -= Step;
            }
        }
        CompositionTarget.Rendering += Step;
        // If the text leaves the tree before the roll ends, this unsubscribe stops the handler
        // from running on.
        text.Unloaded += (_, _) => CompositionTarget.Rendering -= Step;
    }

    /// <summary>The growing plant, beside Ember: a plain button that shows its pot in the panel.</summary>
    private Button GrowingPot(Pot pot, string key)
    {
        string days = GardenWords.Days(pot.Days, _culture);
        var content = new StackPanel { Spacing = 2 };
        var art = PlantArt.Framed(pot.Stage, 92, true);
        art.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(art);

        var name = GardenKit.Fredoka(days, 16, GardenKit.B("SXTextBrush"));
        name.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(name);

        var kind = Kit.Text(GardenWords.Growing, "SXCaption", "SXLeafInkBrush");
        kind.HorizontalAlignment = HorizontalAlignment.Center;
        kind.TextWrapping = TextWrapping.NoWrap;
        content.Children.Add(kind);

        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = content,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        // The same reading the shelf's pots give: the plant, its measure, and that it is growing.
        AutomationProperties.SetName(button, GardenWords.PotDescription(
            GardenWords.Plant(pot.Stage), days, GardenWords.Growing));
        // The growing pot goes through the same Pick path as the shelf columns, so choosing it is
        // remembered too.
        button.Click += (_, _) => Pick(key);
        return button;
    }

    /// <summary>A note above the shelf: how old the figures are when they come from an offline or unverifiable read, or how many were added since last time; otherwise none.</summary>
    private FrameworkElement Note()
    {
        // Both stale states show how old the figures are. The time comes from SavedAt, or from Now
        // when nothing was saved.
        if (_state is GardenState.ServerError or GardenState.Offline)
        {
            var back = _facts.SavedAt ?? _facts.Now;
            string when = GardenWords.AsOf(back, DateTimeOffset.Now, _culture);
            return GardenKit.Note(_state == GardenState.Offline ? GardenWords.OfflineAsOf(when) : GardenWords.ServerAsOf(when), leaf: false);
        }
        // The growth note appears only when the total rose. For example, a previous total of 12
        // and a current total of 15 gives Since(3).
        if (_totalBefore is { } before && _model.Total > before)
        {
            return GardenKit.Note(GardenWords.Since(_model.Total - before), leaf: true);
        }
        return null;
    }

    /// <summary>The shelf of kept pots, each a tappable column under the lead line; with none yet, the bare sill.</summary>
    private FrameworkElement ShelfCard()
    {
        var card = new Grid { RowSpacing = 12 };
        card.RowDefinitions.Add(new() { Height = GridLength.Auto });
        card.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        card.Children.Add(Kit.Text(GardenWords.Lead, "SXCaption", "SXText3Brush"));

        // Kept pots are the non-growing ones, paired with their keys and kept in model order.
        var kept = new List<(string Key, Pot Pot)>();
        for (int i = 0; i < _model.Pots.Count; i++)
        {
            if (!_model.Pots[i].Growing)
            {
                kept.Add((_keys[i], _model.Pots[i]));
            }
        }

        // The columns all keep the height the tallest plant among them needs.
        FrameworkElement row;
        if (kept.Count == 0)
        {
            row = Waiting();
        }
        else
        {
            // The tallest stage among the kept pots sets one frame height for every column, so all
            // plants sit on the same line.
            double frame = PlantStages.FrameHeight(kept.Max(p => p.Pot.Stage), PotWidth, true);
            _shelf = new ShelfPanel(Column, 18);
            foreach ((string key, var pot) in kept)
            {
                _shelf.Children.Add(ShelfColumn(key, pot, frame));
            }
            // The highlight uses the same Shown() choice as the panel, so shelf and sheet agree
            // from the start.
            _shelf.Select(_keys[Shown()]);

            row = new ScrollViewer { Content = _shelf, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled, Padding = new(0, 4, 0, 0) };
        }
        Grid.SetRow(row, 1);
        card.Children.Add(row);
        return GardenKit.Surface(card, Radius, new(24, 20, 24, 20));
    }

    /// <summary>One column of the shelf: the plant under its measure and its span, the whole block one tappable target with one name — the plant, then the days, then the span.</summary>
    private FrameworkElement ShelfColumn(string key, Pot p, double room)
    {
        // A pot without an end is measured up to now.
        DateTimeOffset end = p.EndedAt ?? _facts.Now;
        // Without a start, the span is counted back from the end by Days units of GardenLogic.Day;
        // a 5-day pot begins five Days before its end.
        DateTimeOffset begun = p.StartedAt ?? end - p.Days * GardenLogic.Day;

        // The span beneath the measure: the dates the pot covers.
        string dates = GardenWords.Range(begun, end, _facts.Now, _culture);
        bool fresh = p.EndedAt is { } ended && _news.Contains(ended);

        // Only a sealed or halted mark is shown on the shelf.
        string title = GardenWords.Days(p.Days, _culture);
        // Other marks from Mark are dropped, and the column receives null for them.
        var mark = PotDetailLogic.Mark(p, fresh);
        return new ShelfColumnView(
            key,
            p.Stage,
            p.Best,
            title,
            dates,
            mark is PotMark.Best or PotMark.New ? mark : null,
            room,
            GardenWords.PotDescription(GardenWords.Plant(p.Stage), title, dates),
            () => Pick(key));
    }

    /// <summary>The bare windowsill — faint frames where the cards will go, over the plank, with a title and a line that name the way there.</summary>
    private static FrameworkElement Waiting()
    {
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var frames = new StackPanel { Orientation = Orientation.Horizontal, Spacing = Radius, Margin = new(20, 0, 0, 0) };
        // Three outline frames, each fainter than the last, at full, 0.7 and 0.45 opacity.
        foreach (double dim in new[] { 1.0, 0.7, 0.45 })
        {
            var place = new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = Pieces.Geometry("M7,1 L57,1 A6,6 0 0 1 63,7 L63,39 A16,16 0 0 1 47,55 L17,55 A16,16 0 0 1 1,39 L1,7 A6,6 0 0 1 7,1 Z"),
                Stroke = GardenKit.B("SXLineBrush"), StrokeThickness = 2,
                StrokeDashArray = new() { 3, 2.5 }, Width = 64, Height = 56, Opacity = dim
            };
            frames.Children.Add(place);
        }
        copy.Children.Add(frames);

        // The same board every pot is drawn on, so the windowsill reads from the start.
        copy.Children.Add(new Plank());

        var title = GardenKit.Fredoka(GardenWords.EmptyTitle, 22, GardenKit.B("SXTextBrush"));
        title.Margin = new(0, Radius, 0, 0);
        copy.Children.Add(title);
        var line = GardenKit.Nunito(GardenWords.EmptyLine, 14, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"));
        line.MaxWidth = 460;
        line.HorizontalAlignment = HorizontalAlignment.Left;
        line.Margin = new(0, 4, 0, 0);
        copy.Children.Add(line);
        // The block's accessible name is the title and the line joined with a period.
        AutomationProperties.SetName(copy, GardenWords.EmptyTitle + ". " + GardenWords.EmptyLine);
        return copy;
    }
}
