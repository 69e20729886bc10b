/*
 * Builds the wide everyone page as a grid holding a scrolling column, with the meadow card on top
 * and a row of fact cards below it. The main constructor turns the model into text and beds for
 * the FieldCard, then calls Facts to build the row of cards. The second constructor shows a meadow
 * with a waiting line and an empty placeholder FactsHeight tall. Fit runs whenever the page or the
 * facts row changes size, and gives the meadow whatever height the facts leave. Facts lays its
 * cards out side by side, or stacked when narrow, and Bar draws the two progress bars.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.Core.Garden;
using System.Globalization;

namespace CalneTo.App.Garden;

/// <summary>
/// The wide layout of the everyone page: the meadow card above a row of facts,
/// namely the home's plant, the goal and the new seeds.
/// </summary>
internal sealed class EveryoneWide : Grid
{
    /// The least height the meadow card is given.
    public const double LeastHeight = 400;
    /// The height the row of facts is given at least while its cards sit side
    /// by side.
    public const double FactsHeight = 158;
    /// <summary>
    /// Fixed width of the seeds card while the cards sit side by side; the other two cards share
    /// the remaining width by star sizing.
    /// </summary>
    public const double SeedsWidth = 250;

    /// <summary>
    /// Height is reassigned by Fit on every resize, so it is not set anywhere else.
    /// </summary>
    private readonly FieldCard _field;
    private readonly FrameworkElement _facts;
    /// <summary>
    /// Spacing 16 and bottom padding 28 are both subtracted in Fit, so changing them here changes
    /// the meadow height too.
    /// </summary>
    private readonly StackPanel _column = new() { Spacing = 16, Padding = new Thickness(0, 0, 0, 28) };

    /// The real screen, given a model to draw.
    public EveryoneWide(EveryoneLogic.Model model, GardenSnapshot snapshot, long? before,
                        CultureInfo culture, Action<EveryoneLogic.Bed> open)
    {
        string thingsGrow = GardenWords.PlantsUnit(model.Growing);
        string fedLine = GardenWords.GrownLine(GardenWords.Count(model.GrownDays, culture));
        // The since-line appears only when an earlier count is known and is smaller than now:
        // before 120 and Growing 150 give a line for 30; a null, equal or larger before gives
        // none.
        string? growingLine = before is { } b && b < model.Growing
            ? GardenWords.EveryoneSince(model.Growing - b, GardenWords.Count(model.Growing - b, culture))
            : null;
        // The meadow description repeats the formatted count, unit and fed line, so screen readers
        // hear the headline in full.
        FieldWords words = new(GardenWords.EveryoneEyebrow, GardenWords.Count(model.Growing, culture),
                               thingsGrow, fedLine, growingLine, GardenWords.SheetLine,
                               GardenWords.LookCloser, GardenWords.You,
                               GardenWords.MeadowDescription(GardenWords.Count(model.Growing, culture),
                                                             thingsGrow, fedLine));

        // Beds keep the order of model.Beds, so the index the FieldCard reports maps straight back
        // into that list.
        List<FieldBed> beds = model.Beds.Select(b =>
        {
            string name = GardenWords.Plant(b.Stage);
            // A count of zero or less gets no number, and the Nobody word stands in for both the
            // label and the description.
            string? n = b.N > 0 ? GardenWords.Count(b.N, culture) : null;
            // The clamp keeps the cast in range: a negative N becomes 0 and anything above
            // int.MaxValue stops there, so the value cannot wrap.
            return new FieldBed(b.Stage, (int)Math.Clamp(b.N, 0, int.MaxValue),
                                name, n ?? GardenWords.Nobody,
                                GardenWords.BedDescription(name, GardenWords.BedRange(b), n ?? GardenWords.Nobody), b.Mine);
        }).ToList();
        _field = new FieldCard(words, beds, i =>
        {
            // Indexes outside the list are ignored, so open only ever receives a bed that exists
            // in the model.
            if (i >= 0 && i < model.Beds.Count) open(model.Beds[i]);
        });
        _facts = Facts(model, culture);

        _column.Children.Add(_field);
        _column.Children.Add(_facts);
        // With horizontal scrolling disabled, the column follows the page width; vertical
        // scrolling takes over once LeastHeight plus the facts no longer fit.
        Children.Add(new ScrollViewer { Content = _column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled });

        // The meadow takes the height the facts leave; the column scrolls.
        SizeChanged += (_, e) => Fit(e.NewSize.Height);
        // Stacking the cards changes the facts height without resizing the page, so Fit reruns
        // with the page's current height.
        _facts.SizeChanged += (_, _) => Fit(ActualHeight);
    }

    /// <summary>
    /// Shown while the numbers are not in yet: the meadow with a waiting line,
    /// and an empty space where the facts will go.
    /// </summary>
    public EveryoneWide(string waiting)
    {
        _field = new FieldCard(waiting);
        // A plain border FactsHeight tall holds the place of the facts; this layout has no
        // ScrollViewer, and only page resizes trigger Fit.
        _facts = new Border { Height = FactsHeight };
        _column.Children.Add(_field);
        _column.Children.Add(_facts);
        Children.Add(_column);
        SizeChanged += (_, e) => Fit(e.NewSize.Height);
    }

    /// The meadow takes the height that the facts leave, but never less than
    /// the least height.
    private void Fit(double height)
    {
        // Before the facts are measured their ActualHeight is 0, so the FactsHeight floor still
        // leaves them room.
        double wants = Math.Max(FactsHeight, _facts.ActualHeight);
        // A page 800 tall with facts 158 tall gives 800 - 158 - 16 - 28 = 598; a page 500 tall
        // would give 298, which is raised to 400, and the column then scrolls.
        _field.Height = Math.Max(LeastHeight, height - wants - _column.Spacing - _column.Padding.Bottom);
    }

    /// <summary>
    /// The facts below the meadow: the home's plant, the goal and the new
    /// seeds, side by side while the width allows and stacked when narrow.
    /// </summary>
    private static FrameworkElement Facts(EveryoneLogic.Model model, CultureInfo culture)
    {
        Grid row = new() { ColumnSpacing = 16, RowSpacing = 16 };
        List<(FrameworkElement Card, GridLength Width)> cards = [];
        // Null until the first size event, so that event always lays the cards out once; later
        // events only do so when the width crosses the limit.
        bool? stackedNow = null;
        row.SizeChanged += (_, e) =>
        {
            bool stack = e.NewSize.Width < 760;
            if (stack == stackedNow) return;
            stackedNow = stack;
            layout(stack);
        };

        // This only records the card and its width; nothing is shown until layout runs.
        void card(FrameworkElement card, GridLength width) => cards.Add((card, width));
        void layout(bool stacked)
        {
            // Every layout clears the children and definitions and rebuilds them, so the same card
            // elements can be added again in their new cells.
            row.Children.Clear();
            row.ColumnDefinitions.Clear();
            row.RowDefinitions.Clear();
            // Side by side, the row and each card are at least FactsHeight tall, so the cards line
            // up; stacked, each card takes its natural height.
            row.MinHeight = stacked ? 0 : FactsHeight;
            for (int i = 0; i < cards.Count; i++)
            {
                // Stacked gives one Auto row per card in column 0; side by side gives one column
                // per card using the width it was recorded with.
                if (stacked) row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                else row.ColumnDefinitions.Add(new ColumnDefinition { Width = cards[i].Width });
                Grid.SetColumn(cards[i].Card, stacked ? 0 : i);
                Grid.SetRow(cards[i].Card, stacked ? i : 0);
                cards[i].Card.MinHeight = stacked ? 0 : FactsHeight;
                row.Children.Add(cards[i].Card);
            }
        }

        // The home's own plant, how many share it and how many are ahead.
        EveryoneLogic.Here? here = model.Here;
        // Without a home entry only two cards are recorded, so the goal card and the seeds card
        // share the row.
        if (here is not null)
        {
            // A share count of 1 or less uses the only-one wording, and zero or fewer ahead uses
            // the none-ahead wording.
            string line = here.N <= 1 ? GardenWords.HereOnly : GardenWords.Here(here.Stage, GardenWords.Count(here.N, culture));
            string ahead = here.Ahead <= 0 ? GardenWords.AheadNone : GardenWords.Ahead(here.Ahead, GardenWords.Count(here.Ahead, culture));
            string? odds = here.Odds is { } cov ? GardenWords.Odds(cov.Pct, cov.To) : null;

            Grid home = new() { ColumnSpacing = 10, Padding = new Thickness(8, 14, 22, 14) };
            // The fixed 112 column holds the plant art, and the star column gives the text all
            // remaining width.
            home.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            home.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The plant on a soft halo, beside the words that explain it.
            Grid mark = new() { VerticalAlignment = VerticalAlignment.Center };
            // The halo and the plant share one grid cell and are both bottom-aligned, and the
            // plant is added later, so it is drawn on top.
            Ellipse hollow = new()
            {
                Width = 120, Height = 84, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 10),
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new GradientStop { Color = PlantArt.C(0xA08CF3u, 0.40), Offset = 0 },
                        new GradientStop { Color = PlantArt.C(0xA08CF3u, 0), Offset = 1 },
                    },
                },
            };
            mark.Children.Add(hollow);
            FrameworkElement plant = PlantArt.Framed(here.Stage, 80, pot: true);
            plant.HorizontalAlignment = HorizontalAlignment.Center;
            plant.VerticalAlignment = VerticalAlignment.Bottom;
            mark.Children.Add(plant);
            home.Children.Add(mark);

            StackPanel prose = new() { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            TextBlock hLine = GardenKit.Fredoka(line, 21, GardenKit.B("SXTextBrush"));
            hLine.TextWrapping = TextWrapping.Wrap;
            prose.Children.Add(hLine);
            prose.Children.Add(GardenKit.Nunito(ahead, 13, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"), true));
            if (odds is not null)
            {
                if (here.Odds is { } shown)
                {
                    // Pct is a percentage, so it is divided by 100 for Bar: 64 becomes a share of
                    // 0.64.
                    Grid arc = Bar(shown.Pct / 100, 7);
                    arc.Margin = new Thickness(0, 4, 0, 0);
                    prose.Children.Add(arc);
                }
                prose.Children.Add(GardenKit.Nunito(odds, 12, FontWeights.ExtraBold, GardenKit.B("SXLeafInkBrush"), true));
            }
            Grid.SetColumn(prose, 1);
            home.Children.Add(prose);

            Border homeCard = GardenKit.Surface(home, 26, default);
            // The accessible name joins the lines that exist with spaces, and leaves out the odds
            // when there are none.
            AutomationProperties.SetName(homeCard, string.Join(" ", new[] { line, ahead, odds }.Where(t => t is not null)));
            card(homeCard, new GridLength(1, GridUnitType.Star));
        }

        // The goal, said out loud rather than only drawn.
        EveryoneLogic.Goal goal = model.Goal;
        StackPanel goalCard = new() { Spacing = 4, Padding = new Thickness(22, 16, 22, 16) };
        goalCard.Children.Add(GardenKit.Eyebrow(GardenWords.GoalEyebrow, GardenKit.B("SXText3Brush")));
        string title = GardenWords.GoalTitle(GardenWords.Count(goal.At, culture));
        TextBlock goalTitle = GardenKit.Fredoka(title, 20, GardenKit.B("SXTextBrush"));
        goalTitle.TextWrapping = TextWrapping.Wrap;
        goalTitle.TextTrimming = TextTrimming.None;
        // Making the goal title a level-2 heading lets screen reader users jump straight to it.
        AutomationProperties.SetHeadingLevel(goalTitle, AutomationHeadingLevel.Level2);
        goalCard.Children.Add(goalTitle);
        // Progress is passed through unchanged, so Bar's clamp decides what is drawn for values
        // outside 0 to 1.
        Grid goalArc = Bar(goal.Progress, 10);
        goalArc.Margin = new Thickness(0, 8, 0, 0);
        goalCard.Children.Add(goalArc);
        Grid beneath = new() { ColumnSpacing = 10, Margin = new Thickness(0, 2, 0, 0) };
        beneath.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        beneath.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        string left = GardenWords.GoalLeft(GardenWords.Count(goal.ToGo, culture));
        beneath.Children.Add(GardenKit.Nunito(left, 12, FontWeights.ExtraBold, GardenKit.B("SXLeafInkBrush"), false));
        // When there is no pace, beneath stays a single row with no size handler.
        string? pace = GardenWords.GoalPace(goal, culture);
        if (pace is not null)
        {
            TextBlock aPace = GardenKit.Nunito(pace, 12, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"), true);
            aPace.TextAlignment = TextAlignment.Right;
            aPace.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(aPace, 1);
            beneath.Children.Add(aPace);
            // When narrow, the pace moves to its own line below and spans the
            // full width.
            beneath.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            beneath.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            beneath.SizeChanged += (_, e) =>
            {
                // Below 330 wide the pace moves under the remaining count, spans both columns and
                // aligns left.
                bool stack = e.NewSize.Width < 330;
                Grid.SetColumn(aPace, stack ? 0 : 1);
                Grid.SetRow(aPace, stack ? 1 : 0);
                Grid.SetColumnSpan(aPace, stack ? 2 : 1);
                aPace.TextAlignment = stack ? TextAlignment.Left : TextAlignment.Right;
                aPace.HorizontalAlignment = stack ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            };
        }
        goalCard.Children.Add(beneath);
        Border goalBorder = GardenKit.Surface(goalCard, 26, default);
        // Parts are joined with full stops so a screen reader pauses between the eyebrow, title,
        // remaining count and pace.
        AutomationProperties.SetName(goalBorder, string.Join(". ", new[] { GardenWords.GoalEyebrow, title, left, pace }.Where(t => t is not null)));
        card(goalBorder, new GridLength(1, GridUnitType.Star));

        // The new seeds and when the numbers were last updated.
        StackPanel bed = new() { Spacing = 8, Padding = new Thickness(18, 14, 18, 14) };
        Grid seeds = new() { ColumnSpacing = 10 };
        seeds.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        seeds.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        FrameworkElement seedling = PlantArt.Framed(PlantStage.Seed, 44, pot: true);
        seedling.VerticalAlignment = VerticalAlignment.Center;
        seeds.Children.Add(seedling);
        // Seeds receives both the raw count, which presumably picks the wording, and the formatted
        // number.
        string seedWords = GardenWords.Seeds(model.NewSeeds, GardenWords.Count(model.NewSeeds, culture));
        TextBlock seedText = GardenKit.Nunito(seedWords, 13, FontWeights.ExtraBold, GardenKit.B("SXText2Brush"), true);
        seedText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(seedText, 1);
        seeds.Children.Add(seedText);
        bed.Children.Add(seeds);

        string updated = GardenWords.Foot + " " + GardenWords.Updated(model.AgeMinutes);
        bed.Children.Add(GardenKit.Nunito(updated, 11, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"), true));
        Border bedBorder = GardenKit.Surface(bed, 26, default);
        // The accessible name is the same seed and update text that is shown on screen.
        AutomationProperties.SetName(bedBorder, seedWords + " " + updated);
        card(bedBorder, new GridLength(SeedsWidth));

        // The cards are first laid out side by side, so the row has content before its first size
        // event.
        layout(false);
        return row;
    }

    /// <summary>
    /// A rounded bar filled to the given share, always showing at least a
    /// sliver.
    /// </summary>
    private static Grid Bar(double share, double height)
    {
        // Half-height corner radii make both the track and the fill pill-shaped.
        Grid a = new()
        {
            Height = height,
            CornerRadius = new CornerRadius(height / 2),
            Background = GardenKit.B("SXSunkBrush"),
        };
        // The fill column takes share stars and the rest takes 1 - share: 0.3 gives 0.3* and 0.7*;
        // 0 or less becomes a 0.02 sliver, and 1.5 fills the whole track.
        a.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(share, 0.02, 1), GridUnitType.Star) });
        a.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - Math.Clamp(share, 0.02, 1), GridUnitType.Star) });
        // The fill border sits in the default column 0, so it spans exactly the share.
        a.Children.Add(new Border { CornerRadius = new CornerRadius(height / 2), Background = GardenKit.B("SXLeafBrush") });
        // The words above give the share as text; the bar is decoration.
        AutomationProperties.SetAccessibilityView(a, AccessibilityView.Raw);
        return a;
    }
}
