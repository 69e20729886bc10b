/*
 * The "I slipped" sheet: the five screens of SlipFlow inside a JourneySheet. Each press hands the
 * flow its step (Next, Back, Toggle, Pick, Write, TakeFixAsync) and redraws the sheet from what the
 * flow then holds; the flow does the recording, the reset and the offer. While the offer step
 * shows, a short timer asks the flow to re-check whether the fix is really on.
 */
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace CalneTo.App.Pages;

/// <summary>The slip flow's screens, one at a time, in one sheet.</summary>
internal sealed class SlipSheet
{
    private readonly SlipFlow _flow;
    private readonly Action _close;
    private readonly DispatcherQueueTimer _recheck;

    /// <summary>The sheet to lay over the page.</summary>
    public JourneySheet Sheet { get; }

    public SlipSheet(SlipFlow flow, Action close)
    {
        _flow = flow;
        _close = close;
        Sheet = new JourneySheet(Build(), close, width: 560, maxHeight: 680, background: JourneyColors.B("SXSurfaceBrush"),
            name: SlipWords.Title);
        _recheck = Sheet.DispatcherQueue.CreateTimer();
        _recheck.Interval = TimeSpan.FromSeconds(2);
        _recheck.Tick += (_, _) => Recheck();
        Sheet.Unloaded += (_, _) => _recheck.Stop();
    }

    /// <summary>Draws the step the flow is on; the offer step keeps the re-check running.</summary>
    private void Draw()
    {
        Sheet.Show(Build());
        if (_flow.Step == 4) _recheck.Start(); else _recheck.Stop();
    }

    private void Recheck()
    {
        var was = _flow.FixOn;
        _flow.Recheck();
        if (_flow.FixOn != was) Draw();
    }

    private UIElement Build()
    {
        var stack = new StackPanel { Spacing = 14, Padding = new Thickness(24, 22, 24, 20) };
        stack.Children.Add(Kit.Overline(SlipWords.Title + " · " + SlipWords.StepsOf(_flow.Step)));
        var facts = _flow.Facts;
        switch (_flow.Step)
        {
            case 1:
                Words(stack, SlipWords.HonestTitle, SlipWords.HonestLine);
                break;
            case 2:
                What(stack);
                break;
            case 3:
                // A live spark was reset only when the flow says so; otherwise the new one waits.
                if (_flow.Reset && facts.Day is { } day) Words(stack, SlipWords.ResetsTitle(day), SlipWords.ResetsLine);
                else Words(stack, SlipWords.SeedOffTitle, SlipWords.SeedOffLine);
                break;
            case 4:
                Offer(stack);
                break;
            default:
                Result(stack);
                break;
        }
        stack.Children.Add(Footer());
        return stack;
    }

    private static void Words(StackPanel stack, string title, string line)
    {
        stack.Children.Add(Kit.Fredoka(title, 26, "SXTextBrush"));
        stack.Children.Add(Kit.Nunito(line, 15, FontWeights.Bold, "SXText2Brush", true));
    }

    /// <summary>Step 2: the trigger chips, when it was, and the note.</summary>
    private void What(StackPanel stack)
    {
        stack.Children.Add(Kit.Nunito(SlipWords.WhatAsk, 16, FontWeights.ExtraBold, "SXTextBrush", true));
        var chips = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemHeight = 40 };
        foreach (var trigger in SlipLogic.Order)
        {
            var chip = new ToggleButton
            {
                Content = SlipWords.Trigger(trigger),
                IsChecked = _flow.Triggers.Contains(trigger),
                Margin = new Thickness(0, 0, 8, 8),
            };
            chip.Click += (_, _) => _flow.Toggle(trigger);
            chips.Children.Add(chip);
        }
        stack.Children.Add(chips);

        var when = new RadioButtons { Header = SlipWords.When, MaxColumns = 3 };
        foreach (var option in SlipWords.WhenOptions) when.Items.Add(option);
        when.SelectedIndex = (int)_flow.When;
        when.SelectionChanged += (_, _) =>
        {
            if (when.SelectedIndex >= 0) _flow.Pick((SlipWhen)when.SelectedIndex);
        };
        stack.Children.Add(when);

        var note = new TextBox
        {
            Header = SlipWords.Note, PlaceholderText = SlipWords.NoteHint, Text = _flow.Note,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72,
            MaxLength = SlipAnswer.NoteMax,
        };
        note.TextChanged += (_, _) => _flow.Write(note.Text);
        stack.Children.Add(note);
        stack.Children.Add(Kit.Nunito(SlipWords.PrivateLine, 13, FontWeights.Bold, "SXText3Brush", true));
    }

    /// <summary>Step 4: the one change offered, and the button that makes it.</summary>
    private void Offer(StackPanel stack)
    {
        Words(stack, SlipWords.PlanTitle, SlipWords.PlanLine);
        if (_flow.Suggestion is not { } offer) return;
        stack.Children.Add(Kit.Pill(SlipWords.Because(offer.Because), "SXBrandTintBrush", "SXBrandInkBrush"));
        // Only the sleep fix has words and a switch on this PC; the others are named by their
        // reason alone.
        if (offer.Fix != SlipFix.Sleep) return;
        var facts = _flow.Facts;
        if (_flow.FixOn)
        {
            stack.Children.Add(Kit.Nunito(SlipWords.FixSleepDone, 16, FontWeights.ExtraBold, "SXLeafInkBrush", true));
            return;
        }
        stack.Children.Add(Kit.Nunito(SlipWords.FixSleep(SlipWords.Clock(facts.SleepStart)), 16, FontWeights.ExtraBold, "SXTextBrush", true));
        stack.Children.Add(Kit.Nunito(SlipWords.FixSleepLine(SlipWords.Clock(facts.SleepEnd)), 14, FontWeights.Bold, "SXText2Brush", true));
        var take = Kit.Primary(_flow.Turning ? "…" : Lang.T("Turn on"), async (_, _) =>
        {
            var turning = _flow.TakeFixAsync();
            Draw();
            await turning;
            Draw();
        });
        take.IsEnabled = !_flow.Turning;
        stack.Children.Add(take);
    }

    /// <summary>Step 5: what is kept, what it all adds up to, and the next goal.</summary>
    private void Result(StackPanel stack)
    {
        var facts = _flow.Facts;
        if (SlipLogic.Keeps(facts.Day))
            Words(stack, SlipWords.KeptTitle(facts.Day!.Value, EmberStages.ForDay(facts.Day.Value)), SlipWords.KeptLine);
        else
            Words(stack, SlipWords.FreshTitle, SlipWords.FreshLine);

        var stats = new StackPanel { Spacing = 4 };
        if (SlipLogic.TotalDays(facts) is { } total)
            stats.Children.Add(Stat(total, SlipWords.StatTotal));
        stats.Children.Add(Stat(SlipLogic.Best(facts), SlipWords.StatBest));
        stats.Children.Add(Stat(facts.Urges, SlipWords.StatUrges));
        stack.Children.Add(Kit.Card(stats));

        var shelf = SlipLogic.Shelf(facts);
        if (shelf.Count > 0)
        {
            var row = Kit.Row(6, Kit.Overline(SlipWords.Shelf));
            foreach (var days in shelf) row.Children.Add(Kit.Pill(SlipWords.DaysShort(days), "SXSunTintBrush", "SXSunInkBrush"));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(row, SlipWords.ShelfSaid(shelf.Count));
            stack.Children.Add(row);
        }

        if (_flow.Reset) Words(stack, SlipWords.SeedTitle, SlipWords.SeedLine);
        stack.Children.Add(Kit.Nunito(SlipWords.Goal(EmberStages.FromDay(SlipLogic.NextGoal)), 15, FontWeights.ExtraBold, "SXTextBrush"));
        stack.Children.Add(Kit.Nunito(SlipWords.GoalLine(SlipLogic.TimesReached(facts)), 14, FontWeights.Bold, "SXText2Brush", true));
    }

    private static UIElement Stat(int value, string label) =>
        Kit.Row(8, Kit.Fredoka(value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture), 20, "SXTextBrush"),
            Kit.Nunito(label, 14, FontWeights.Bold, "SXText2Brush"));

    /// <summary>Back, Skip where the step allows it, and Continue; the last step goes back to
    /// Today.</summary>
    private UIElement Footer()
    {
        var row = Kit.Row(8);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 8, 0, 0);
        if (_flow.Step > 1 && _flow.CanGoBack)
            row.Children.Add(Kit.Secondary(SlipWords.Back, (_, _) => { if (_flow.Back()) Draw(); else _close(); }));
        if (_flow.Skippable)
            row.Children.Add(Kit.Secondary(SlipWords.Skip, (_, _) => { _flow.Next(skip: true); Draw(); }));
        if (_flow.Step >= SlipLogic.Steps)
            row.Children.Add(Kit.Primary(SlipWords.BackToToday, (_, _) => _close()));
        else
            row.Children.Add(Kit.Primary(SlipWords.Continue, (_, _) => { _flow.Next(); Draw(); }));
        return row;
    }
}
