/*
 * Builds the reasons pages, the end page and the add-minutes card. ReasonsPage lists saved reasons
 * and offers Change; PickPage lets reasons be chosen from a fixed list, working on a local copy
 * until saved. Both share a header whose timer chip becomes _tick and leads back to breathing.
 * Leaving or finishing an edit sets _kind to None and calls Refresh, so the page is rebuilt from
 * the room's facts. DonePage differs by whether the room was held, and ShowMore lays the
 * add-minutes card over it while the room asks for more.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalneTo.Core.Journey;
using CalneTo.Core.Sos;
using CalneTo.App.Pages;
using CalneTo.App.Shell;
using CalneTo.App.Today;

namespace CalneTo.App.Sos;

internal sealed partial class SosSheet : Grid
{
    /// <summary>
    /// The header's timer chip is the page's only live part: it is set now and then becomes _tick
    /// for later refreshes.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Grid ReasonsHead(SosRoomFacts facts, Action back)
    {
        // Back runs the given action, so each page decides where it leads.
        var head = new Microsoft.UI.Xaml.Controls.Grid { Margin = new Microsoft.UI.Xaml.Thickness(22, 20, 22, 0), Children = { SosKit.RoundKey("\uE76B", SosWords.Back, back) } };
        // The room's clock, which leads back to the breathing page.
        var chip = new SosKit.TimerChip(() => _room.Go(SosPlace.Calm)) { HorizontalAlignment = HorizontalAlignment.Right };
        chip.Set(facts);
        head.Children.Add(chip);
        _tick = chip.Set;
        return head;
    }

    /// <summary>The same frame at the same height every time, so "Why I'm here" does
    /// not change size while someone is choosing words.</summary>
    private static Microsoft.UI.Xaml.Controls.Grid Page(Microsoft.UI.Xaml.Controls.Grid head, FrameworkElement body)
    {
        var stack = new Microsoft.UI.Xaml.Controls.Grid();
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        stack.Children.Add(head);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(body, 1);
        stack.Children.Add(body);
        return stack;
    }

    /// <summary>Back on the left, the action on the right, at every width.</summary>
    private static Microsoft.UI.Xaml.Controls.Grid Ends(UIElement leading, UIElement trailing)
    {
        // Auto, star, Auto: the middle column takes the slack, so the two keys stay at the two
        // ends however wide the card is.
        var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(leading);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn((FrameworkElement)trailing, 2);
        row.Children.Add(trailing);
        return row;
    }

    private Microsoft.UI.Xaml.FrameworkElement ReasonsPage(SosRoomFacts facts)
    {
        var head = ReasonsHead(facts, () => _room.Go(SosPlace.Calm));

        var column = new StackPanel();

        var headline = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        headline.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headline.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var words = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 10) };
        var title = Kit.Fredoka(SosWords.ReasonsTitle, 31, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        words.Children.Add(title);
        words.Children.Add(SosKit.Wrapped(SosWords.ReasonsLine, 15, FontWeights.Bold, "SXText2Brush", 0));
        headline.Children.Add(words);
        var face = new EmberView(92, EmberMood.Calm, facts.Stage, EmberPose.Hug, EmberWear.None)
            { VerticalAlignment = VerticalAlignment.Bottom };
        AutomationProperties.SetAccessibilityView(face, AccessibilityView.Raw);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(face, 1);
        headline.Children.Add(face);
        column.Children.Add(headline);

        var chips = new StackPanel { Spacing = 10, Margin = new Microsoft.UI.Xaml.Thickness(0, 20, 0, 0) };
        // One row per saved reason, in the saved order.
        foreach (var r in facts.Reasons) chips.Children.Add(SosKit.ReasonRow(r));
        column.Children.Add(chips);

        // The best-run row shows only when the facts carry one.
        if (facts.BestDays is { } best)
        {
            var bestRow = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 14,
                Margin = new Microsoft.UI.Xaml.Thickness(4, 18, 4, 0) };
            var flame = TodayKit.Flame(EmberStages.ForDay(best), 40);
            AutomationProperties.SetAccessibilityView(flame, AccessibilityView.Raw);
            bestRow.Children.Add(flame);
            var bestWords = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            bestWords.Children.Add(Kit.Fredoka(SosWords.Best(best), 18, "SXTextBrush"));
            bestWords.Children.Add(Kit.Nunito(SosWords.BestLine, 14, FontWeights.Bold, "SXText2Brush"));
            bestRow.Children.Add(bestWords);
            column.Children.Add(bestRow);
        }

        // Opens the picker: _editing makes RefreshNow choose Pick even with reasons saved, and
        // _kind None makes it rebuild.
        var change = SosKit.Key(SosWords.Change, "\uE70F", "ghost", () => { _editing = true; _kind = Kind.None; Refresh(); }, fill: false);
        var back = SosKit.Key(SosWords.Back, null, "primary", () => _room.Go(SosPlace.Calm), fill: false);
        var buttons = Ends(change, back);

        return Page(head, Floor(column, buttons, new Microsoft.UI.Xaml.Thickness(40, 16, 40, 28), 24));
    }

    private Microsoft.UI.Xaml.FrameworkElement PickPage(SosRoomFacts facts)
    {
        // Read at build time: Back returns to the list only if there was a list to return to.
        var hadReasons = facts.Reasons.Count > 0;
        // While editing, Back leaves the choice as it was.
        var head = ReasonsHead(facts, () => BackFromPick());
        void BackFromPick()
        {
            // With no saved reasons there is no list to go back to, so Back goes to breathing.
            if (_editing && hadReasons) { _editing = false; _kind = Kind.None; Refresh(); }
            else _room.Go(SosPlace.Calm);
        }

        // A working copy; nothing reaches the room until the save key is pressed.
        var picked = facts.Reasons.ToList();

        var column = new StackPanel();
        var title = Kit.Fredoka(SosWords.PickTitle, 29, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        column.Children.Add(title);
        var note = SosKit.Wrapped(SosWords.PickLine, 15, FontWeights.Bold, "SXText2Brush", 0);
        note.Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0);
        column.Children.Add(note);

        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10, RowSpacing = 10, Margin = new Microsoft.UI.Xaml.Thickness(0, 18, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Two columns, rounding up: 9 reasons need 5 rows, and reason 5 sits in row 2, column 1.
        for (int i = 0; i < (SosReasons.All.Count + 1) / 2; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var count = Kit.Nunito("", 12.5, FontWeights.Black, "SXText2Brush");
        // Saves, ends editing and forces a rebuild, which chooses the page from the room's facts
        // again.
        var keep = SosKit.Key(SosWords.PickSave, "\uE73E", "primary", () =>
        {
            _room.SaveReasons(picked);
            _editing = false;
            _kind = Kind.None;
            Refresh();
        }, fill: false);

        // Focus has to follow the move, or a keyboard user is left in a place that
        // no longer exists. It goes to the chip at the position it actually lands on.
        void Render(SosReason? focus)
        {
            grid.Children.Clear();
            for (int i = 0; i < SosReasons.All.Count; i++)
            {
                var r = SosReasons.All[i];
                var chip = SosKit.ReasonChip(r, picked.Contains(r), () =>
                {
                    // When Toggle returns null, nothing is redrawn. Otherwise the copy is replaced
                    // and every chip is rebuilt, with focus on the toggled one.
                    if (SosLogic.Toggle(picked, r) is { } next) { picked = next.ToList(); Render(r); }
                });
                Microsoft.UI.Xaml.Controls.Grid.SetRow(chip, i / 2);
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(chip, i % 2);
                grid.Children.Add(chip);
                // Focus waits until the new chip is loaded, because a control not yet in the tree
                // cannot take it.
                if (focus == r) chip.Loaded += (_, _) => chip.Focus(FocusState.Keyboard);
            }
            count.Text = SosWords.PickCount(picked.Count);
            // Saving needs at least one pick.
            keep.IsEnabled = picked.Count > 0;
        }
        Render(null);
        column.Children.Add(grid);

        var footer = new Microsoft.UI.Xaml.Controls.Grid { Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0) };
        var keptPrivate = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        keptPrivate.Children.Add(SosKit.Glyph("\uE72E", 11, SosKit.B("SXText3Brush")));
        keptPrivate.Children.Add(Kit.Nunito(SosWords.PickPrivate, 12.5, FontWeights.ExtraBold, "SXText3Brush"));
        footer.Children.Add(keptPrivate);
        count.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Children.Add(count);
        column.Children.Add(footer);

        var back = SosKit.Key(SosWords.Back, null, "ghost", BackFromPick, fill: false);
        return Page(head, Floor(column, Ends(back, keep), new Microsoft.UI.Xaml.Thickness(40, 16, 40, 28), 24));
    }

    private Microsoft.UI.Xaml.FrameworkElement DonePage(SosRoomFacts facts)
    {
        // The end page's shape comes from facts.Extensions, and its minutes from the room's total
        // length.
        var kind = SosLogic.DoneKind(facts.Extensions);
        var minutes = SosLogic.Minutes(facts.TotalMs);
        // Null until a strength is picked; clearing the choice sets it back to null.
        int? strength = null;

        var column = new StackPanel();

        // Held in place: calm, and still breathing rather than resting.
        var ember = kind == SosDoneKind.LongNight ? new EmberView(128, EmberMood.Calm, facts.Stage, EmberPose.Breathe, EmberWear.None)
            : new EmberView(150, EmberMood.Proud, facts.Stage, EmberPose.Cheer, EmberWear.None);
        AutomationProperties.SetName(ember, kind == SosDoneKind.LongNight ? SosWords.EmberStaying : SosWords.EmberGlad);
        column.Children.Add(SosKit.EmberGlow(176, ember));
        var title = SosKit.Centered(Kit.Fredoka(kind == SosDoneKind.LongNight ? SosWords.LongTitle(minutes) : SosWords.DoneTitle, 33, "SXTextBrush"));
        title.Margin = new Microsoft.UI.Xaml.Thickness(0, 18, 0, 0);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        column.Children.Add(title);

        // Starts with no strength; the picker's callback rewrites it with the chosen one and fades
        // it in.
        var line = SosKit.Centered(SosKit.Wrapped(SosWords.DoneSays(kind, minutes, null), 16, FontWeights.Bold, "SXText2Brush", 1.45));
        line.Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0);
        // Polite, so a screen reader announces the new line when a strength changes it.
        AutomationProperties.SetLiveSetting(line, AutomationLiveSetting.Polite);
        column.Children.Add(line);

        var card = SosKit.CountCard(facts.Beaten, facts.Day);
        // A null card leaves the column without it.
        if (card is not null) { card.Margin = new Microsoft.UI.Xaml.Thickness(0, 22, 0, 0); column.Children.Add(card); }

        // A held room shows no strength question.
        if (kind != SosDoneKind.LongNight)
        {
            var strengthField = new StackPanel { Spacing = 9, Margin = new Microsoft.UI.Xaml.Thickness(0, 18, 0, 0) };
            var strengthWords = new Microsoft.UI.Xaml.Controls.Grid();
            strengthWords.Children.Add(Kit.Nunito(SosWords.Strength, 13.5, FontWeights.Black, "SXTextBrush"));
            var optionalWords = Kit.Nunito(SosWords.Optional, 12.5, FontWeights.ExtraBold, "SXText3Brush");
            optionalWords.HorizontalAlignment = HorizontalAlignment.Right;
            strengthWords.Children.Add(optionalWords);
            strengthField.Children.Add(strengthWords);
            // untick lets the choice be undone; i is then null and the line returns to the
            // no-strength wording.
            strengthField.Children.Add(new SosKit.Segmented(SosWords.Strengths, null, SosWords.Strength, i =>
            {
                strength = i;
                line.Text = SosWords.DoneSays(kind, minutes, strength);
                FadeIn(line, 250);
            }, untick: true));
            column.Children.Add(strengthField);
        }

        FrameworkElement below;
        if (kind == SosDoneKind.LongNight)
        {
            below = new StackPanel { Spacing = 10, Children =
            {
                SosKit.Key(SosWords.CallSomeone, "\uE717", "primary", () => Reach(call: true)),
                new Microsoft.UI.Xaml.Controls.Grid
                {
                    ColumnSpacing = 10,
                    ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
                    Children =
                    {
                        SosKit.Key(SosWords.More, "\uE823", "secondary", () => _room.AskMore(true)),
                        Place(1, SosKit.Key(SosWords.Exit, null, "secondary", _room.Exit)),
                    },
                },
            } };
        }
        else
        {
            var more = SosKit.Key(SosWords.More, "\uE823", "secondary", () => _room.AskMore(true));
            // A fixed width, leaving the rest of the row to Exit.
            more.Width = 170;
            below = new Microsoft.UI.Xaml.Controls.Grid
            {
                ColumnSpacing = 10,
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
                Children =
                {
                    more,
                    Place(1, SosKit.Key(SosWords.Exit, null, "primary", _room.Exit)),
                },
            };
        }

        // Nothing on this page changes with later facts.
        _tick = null;
        return Floor(column, below, new Microsoft.UI.Xaml.Thickness(40, 26, 40, 28), 24);

        // Sets the grid column inline so keys can be listed in collection initialisers.
        static UIElement Place(int col, FrameworkElement c) { Microsoft.UI.Xaml.Controls.Grid.SetColumn(c, col); return c; }
    }

    private void ShowMore(bool show)
    {
        // Does nothing when the card is already in the wanted state, so each refresh can call this
        // freely.
        if (show == (_more is not null)) return;
        if (!show)
        {
            // Non-null here, since show is false and the state differed.
            _inside.Children.Remove(_more!);
            _more = null;
            return;
        }

        // The card is always built in the dark theme, like the start page.
        _more = Under<FrameworkElement>(true, () =>
        {
            // The starting length, shared by the picker and the add key.
            int minutes = 10;

            var column = new StackPanel { Spacing = 16, Padding = new Microsoft.UI.Xaml.Thickness(28) };
            var head = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 14 };
            head.Children.Add(new EmberView(60, EmberMood.Calm, _room.Stage, EmberPose.Idle, EmberWear.None));
            var words = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            var title = Kit.Fredoka(SosWords.MoreTitle, 23, "SXTextBrush");
            AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
            words.Children.Add(title);
            words.Children.Add(Kit.Nunito(SosWords.MoreLine, 14.5, FontWeights.Bold, "SXText2Brush"));
            head.Children.Add(words);
            column.Children.Add(head);

            var options = SosLogic.MoreOptions;
            // The button's caption names the length, so changing the length renames it.
            Microsoft.UI.Xaml.Controls.Button? add = null;
            // The callback refers to add, which is assigned only after this picker exists, so it
            // checks for null.
            column.Children.Add(new SosKit.Segmented([.. options.Select(SosWords.MinValue)],
                IndexOf(options, minutes), SosWords.MoreTitle, i =>
                {
                    if (i is not { } j) return;
                    minutes = options[j];
                    if (add?.Content is StackPanel sp && sp.Children[^1] is TextBlock t) t.Text = SosWords.MoreAdd(minutes);
                    if (add is not null) AutomationProperties.SetName(add, SosWords.MoreAdd(minutes));
                }));
            // The key reads minutes when pressed, so it adds the length chosen last.
            add = SosKit.Key(SosWords.MoreAdd(minutes), "\uE710", "primary", () => _room.More(minutes));
            column.Children.Add(add);

            var exit = SosKit.Key(SosWords.Exit, null, "ghost", _room.Exit);
            exit.HorizontalAlignment = HorizontalAlignment.Center;
            column.Children.Add(exit);

            var card = new Border
            {
                Width = 440,
                CornerRadius = new CornerRadius(16),
                Background = SosKit.B("SXPageBrush"),
                BorderBrush = SosKit.B("SXLineBrush"),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RequestedTheme = ElementTheme.Dark,
                Child = column,
                TabFocusNavigation = KeyboardNavigationMode.Cycle,
            };
            var root = new Microsoft.UI.Xaml.Controls.Grid();
            var scrim = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 0, 0, 0)) };
            // Tapping outside asks the room to drop the card, as Escape does.
            scrim.Tapped += (_, _) => _room.AskMore(false);
            root.Children.Add(scrim);
            root.Children.Add(card);
            AutomationProperties.SetName(root, SosWords.MoreTitle);
            root.Loaded += (_, _) => add.Focus(FocusState.Pointer);
            return root;
        });
        // Added last, so it lies over the page in the same grid cell.
        _inside.Children.Add(_more);
        FadeIn(_more, 200);
    }
}
