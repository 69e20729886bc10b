/*
 * Builds the interactive parts of the sleep sheet as small handler objects that hold their own
 * controls and delegates, so each Click or event can be wired to a method. The off prompts share
 * one OffFlow, whose propose delegate applies an edit to the PolicyDocument and reports whether it
 * went through, and whose close ends the sheet. AppPicker and AppRow keep a set of picked app ids
 * and redraw rows as they toggle. CardLockFlow walks the card setup: it waits for a payload, shows
 * the card to print or save, then asks for it to be scanned back before going on, and every screen
 * is rebuilt from its fields by Render.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CalneTo.App.Protect;
using CalneTo.App.Protect.Card;
using CalneTo.App.Shell;
using CalneTo.App.Sos;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using CalneTo.Core.SleepMode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalneTo.App.SleepMode;

internal sealed partial class SleepSheet : Grid
{
    sealed partial class CalendarPick
    {
        /// <summary>The step whose pick the calendar sets; its picked is that pick.</summary>
        public CalendarPick? step;
        public DateTimeOffset? picked;
        /// <summary>The first and last moment the plan lets the lock end.</summary>
        public (DateTimeOffset, DateTimeOffset) range;
        /// <summary>Redraws the step after a pick.</summary>
        public Action redraw = () => { };

        public void OnDatesPicked(CalendarView view, CalendarViewSelectedDatesChangedEventArgs e)
        {
            // A change that only removes dates adds nothing, so the current pick is kept.
            if (e.AddedDates.Count == 0) return;
            DateTimeOffset day = e.AddedDates[0].ToLocalTime();
            // Only the day comes from the calendar; the time of day is kept from the current pick,
            // or from range.Item1 if nothing is picked yet.
            TimeSpan at = (step!.picked ?? range.Item1).ToLocalTime().TimeOfDay;
            // The offset is looked up for the new day itself rather than reused, so a time of
            // 21:30 stays 21:30 local even when the new day falls on the other side of a daylight
            // saving change. Clamp then pulls the result back inside range.
            step.picked = Clamp(new DateTimeOffset(day.Date + at, TimeZoneInfo.Local.GetUtcOffset(day.Date + at)), range);
            redraw();
        }
    }

    sealed class OffFlow
    {
        public Func<Action<PolicyDocument>, Task<bool>>? propose;
        public string? key;
        public Action? close;
        public Action<PolicyDocument>? turnOff;
        /// <summary>
        /// Closes the sheet whether or not the proposal succeeded, so Busy is never turned back off
        /// here.
        /// </summary>
        public async Task CancelWaitAsync(Button button)
        {
            Busy(true, button);
            // The edit passed to propose replaces the policy with SleepModeRules.CancelWait
            // applied to the stored key.
            await propose!(p => SleepModeRules.CancelWait(p, key!));
            close!();
        }
    }

    sealed class CancelPrompt
    {
        public Button? cancel;
        public OffFlow? flow;
        public void Cancel()
        {
            // The returned task is not awaited; CancelWaitAsync ends by closing the sheet.
            flow!.CancelWaitAsync(cancel!);
        }
    }

    sealed class OffPrompt
    {
        public Button? off;
        public Button? keep;
        public OffFlow? flow;
        /// <summary>
        /// Both buttons stay busy while the proposal runs and are released afterwards. The sheet
        /// closes only when propose reports success, so on failure the prompt stays open and can be
        /// tried again.
        /// </summary>
        public async void TurnOff()
        {
            Busy(true, off!, keep!);
            bool done = await flow!.propose!(flow.turnOff!);
            Busy(false, off!, keep!);
            if (done) flow.close!();
        }

        public void Keep()
        {
            // Keeping blocking on reuses the cancel path and marks only the keep button busy.
            flow!.CancelWaitAsync(keep!);
        }
    }

    sealed class ReasonPrompt
    {
        public Button? start;
        public Reason? reason;
        public (Reason Reason, string Words, string Line)[]? options;
        public List<Button>? buttons;
        public OffFlow? flow;
        /// <summary>
        /// Unlike OffPrompt.TurnOff, this closes the sheet even when propose reports failure.
        /// </summary>
        public async void Start()
        {
            Busy(true, start!);
            await flow!.propose!(flow.turnOff!);
            flow.close!();
        }

        /// <summary>
        /// options and buttons are parallel arrays, so buttons[i] must be the button built for
        /// options[i]. The chosen option gets the brand wash, brand border and a 2-pixel border,
        /// and every other option is reset. This keeps exactly one option marked after each pick.
        /// </summary>
        public void Refresh()
        {
            for (int i = 0; i < options!.Length; i++)
            {
                bool on = reason == options[i].Reason;
                buttons![i].Background = SleepKit.B(on ? "SXBrandWashBrush" : "SXSurfaceBrush");
                buttons[i].BorderBrush = SleepKit.B(on ? "SXBrandBrush" : "SXLineBrush");
                buttons[i].BorderThickness = new Thickness(on ? 2 : 1);
                // The item status gives screen readers the selection, which a change of colour
                // alone would not.
                AutomationProperties.SetItemStatus(buttons[i], on ? Lang.T("Selected") : "");
            }
            // Start stays disabled until a reason is chosen.
            start!.IsEnabled = reason is not null;
        }
    }

    sealed class ReasonOption
    {
        public (Reason Reason, string Words, string Line) option;
        public ReasonPrompt? prompt;
        public void Pick(object _, RoutedEventArgs r)
        {
            prompt!.reason = option.Reason;
            prompt.Refresh();
        }
    }

    sealed class AppPicker
    {
        public HashSet<string>? picked;
        public StackPanel? list;
        public TextBox? search;
        public IReadOnlyList<PickableApp>? apps;
        public Action<IReadOnlySet<string>>? done;
        public Task<IReadOnlyList<PickableApp>>? loading;
        public ProgressRing? ring;
        /// <summary>
        /// Each call builds a fresh button and its own AppRow, reading the current picked set. A
        /// toggle can therefore redraw a row just by calling Row again.
        /// </summary>
        public Button Row(PickableApp app)
        {
            // The AppRow holds the handlers for this button, so the button keeps its AppRow alive
            // through the event subscriptions.
            var entry = new AppRow { picker = this, app = app };
            bool on = picked!.Contains(app.Id);
            Grid content = new()
            {
                ColumnSpacing = 12,
                Padding = new Thickness(10, 8, 12, 8)
            };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(SleepKit.AppIcon(app.Id, app.Name, 32));

            TextBlock name = Kit.Text(app.Name, "SXLabel", "SXTextBrush");
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            content.Children.Add(name);

            // A mark that says Selected in words, because a glyph change alone would not be
            // announced.
            FontIcon mark = SleepKit.Glyph(on ? "\uEC61" : "\uEA3A", 18,
                SleepKit.B(on ? "SXLeafBrush" : "SXLineBrush"), true);
            mark.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(mark, 2);
            content.Children.Add(mark);

            // A full-width button rather than a row that tries to be one: the whole row is the
            // target and Enter and Space toggle it.
            entry.row = new Button
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"],
                Content = content,
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetName(entry.row, app.Name);
            AutomationProperties.SetItemStatus(entry.row, on ? Lang.T("Selected") : "");
            entry.row.PointerEntered += entry.PointerIn;
            entry.row.PointerExited += entry.PointerOut;
            entry.row.Click += entry.Toggle;
            return entry.row;
        }

        /// <summary>
        /// Rebuilds the whole list from apps. A trimmed, empty search shows every app; otherwise
        /// names are matched as substrings, ignoring case under the current culture. For example, "
        /// mail " matches "Mailbox".
        /// </summary>
        public void Filter()
        {
            list!.Children.Clear();
            string searching = search!.Text.Trim();
            foreach (PickableApp app in apps!)
                if (searching.Length == 0 || app.Name.Contains(searching, StringComparison.CurrentCultureIgnoreCase))
                    list.Children.Add(Row(app));
        }

        public void SearchChanged(object _, TextChangedEventArgs e)
        {
            Filter();
        }

        /// <summary>
        /// The live picked set is handed over, not a copy.
        /// </summary>
        public void Done()
        {
            done!(picked!);
        }

        /// <summary>
        /// The ring is hidden and the list filled only after the loading task completes.
        /// </summary>
        public async void Loaded(object _, RoutedEventArgs r)
        {
            apps = await loading!;
            ring!.IsActive = false;
            ring.Visibility = Visibility.Collapsed;
            Filter();
        }
    }

    sealed class AppRow
    {
        public Button? row;
        public PickableApp? app;
        public AppPicker? picker;
        public void PointerIn(object _, PointerRoutedEventArgs e)
        {
            row!.Background = Theme.Wash(row, "SXText", 0.06);
        }

        public void PointerOut(object _, PointerRoutedEventArgs e)
        {
            row!.Background = Theme.Clear;
        }

        public void Toggle(object _, RoutedEventArgs e)
        {
            // HashSet.Remove returns false when the id was absent, and in that case the id is
            // added instead, so one click flips membership.
            if (!picker!.picked!.Remove(app!.Id)) picker.picked.Add(app.Id);
            // Redraw only this row, so focus and scroll position survive the click.
            int at = picker.list!.Children.IndexOf(row!);
            var redrawn = picker.Row(app);
            picker.list.Children[at] = redrawn;
            // Keyboard focus moves to the new button because the old one has left the tree.
            redrawn.Focus(FocusState.Keyboard);
        }
    }

    sealed partial class CardLockFlow
    {
        /// <summary>
        /// Set by Scrub. Async output methods check it after each await, so a card closed mid-print
        /// or mid-save leaves the sheet alone.
        /// </summary>
        public bool closed;
        public string? payload;
        public LockOpener? opener;
        public bool[,]? modules;
        public FrameworkElement? face;
        public bool busy;
        public Action? close;
        public SleepSheet? sheet;
        public CardStep step;
        public Action? useKey;
        public bool outputBusy;
        public CardLook look;
        public bool printed;
        public bool saved;
        public string? outputProblem;
        public bool matched;
        public Canvas? printHost;
        public Button? next;
        public string? problem;
        public Func<LockOpener, Task<string?>>? seal;
        /// <summary>
        /// Drops every reference to the card's payload, opener, code modules and rendered face, and
        /// marks the flow closed. It runs before leaving for the key path or cancelling.
        /// </summary>
        public void Scrub()
        {
            closed = true;
            payload = null;
            opener = null;
            modules = null;
            face = null;
        }

        /// <summary>
        /// Makes the card once the sheet is on screen: the digest work runs on a worker thread,
        /// and the fields are set and the page rendered back on the UI thread.
        /// </summary>
        public async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (payload is not null || closed) return;
            var now = DateTimeOffset.Now;
            var (made, card) = await Task.Run(() => LockSecret.MakeCard(now, 100000));
            if (closed) return;
            payload = made;
            opener = card;
            modules = CardCode.Modules(made);
            Render();
        }

        /// <summary>A sheet taken off screen drops the card data, so nothing renders into it later.</summary>
        public void OnUnloaded(object sender, RoutedEventArgs e) => Scrub();

        /// <summary>
        /// The last look before locking with the card: what the lock does, then a hold that passes
        /// the opener to seal. A null from seal means it locked, and the sheet closes with the card
        /// data dropped; any other answer is shown under the hold bar.
        /// </summary>
        public void ShowLastLook(LockOpener made, string tag)
        {
            var parts = new List<UIElement>
            {
                Kit.Stack(12,
                    Row("\uE74D", "SXCoralTintBrush", "SXCoralInkBrush", KeyLockWords.RowRemove, KeyLockWords.RowRemoveLine),
                    Row("\uEA18", "SXBrandTintBrush", "SXBrandInkBrush", KeyLockWords.RowBlocker, KeyLockWords.RowBlockerLine),
                    Row("\uED14", "SXSkyTintBrush", "SXSkyInkBrush", CardWords.RowOnlyCard(tag), KeyLockWords.RowLost)),
            };
            if (busy)
            {
                var locking = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center, MinHeight = CodeBoxHeight,
                };
                locking.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center });
                TextBlock label = Kit.Text(LockWords.Locking, "SXLabel", "SXText2Brush");
                label.VerticalAlignment = VerticalAlignment.Center;
                locking.Children.Add(label);
                parts.Add(locking);
            }
            else
            {
                var hold = new HoldBar(LockWords.HoldToLock, LockWords.KeepHolding, LockWords.HoldToLock, async () =>
                {
                    if (busy) return;
                    busy = true;
                    problem = null;
                    Render();
                    var failed = await seal!(made);
                    busy = false;
                    if (failed == null)
                    {
                        Scrub();
                        close!();
                        return;
                    }
                    problem = failed;
                    Render();
                }, null, false);
                TextBlock line = Kit.Text(LockWords.HoldLine, "SXCaption", "SXText3Brush");
                line.HorizontalAlignment = HorizontalAlignment.Center;
                parts.Add(Kit.Stack(6, hold, line));
            }
            if (problem != null)
                parts.Add(SleepKit.Callout(new SleepCallout(problem, CalloutHue.Coral, SleepGlyph.Alert)));
            var back = SleepKit.Secondary(KeyLockWords.Back, () =>
            {
                step = CardStep.ScanBack;
                Render();
            });
            var notNow = SleepKit.Secondary(LockWords.NotNow, Cancel);
            back.IsEnabled = notNow.IsEnabled = !busy;
            sheet!.Fill(CardWords.LockWith(tag), null, KeyLockWords.LastLook, null, false, parts,
                WithKeyLink([back, notNow]), busy ? () => { } : Cancel);
            sheet.Refocus();
        }

        public void Cancel()
        {
            // Cancelling is ignored while busy is set.
            if (busy) return;
            Scrub();
            close!();
        }

        public void Render()
        {
            if (closed) return;
            // Until the payload, an opener with a string Tag and the modules are all present, only
            // a waiting screen with Cancel is shown, still labelled step 1 of 2.
            if (payload is null || opener?.Tag is not string tag || modules is null)
            {
                var waiting = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MinHeight = 160
                };
                waiting.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center });
                TextBlock one = Kit.Text(CardWords.Making, "SXLabel", "SXText2Brush");
                one.VerticalAlignment = VerticalAlignment.Center;
                waiting.Children.Add(one);
                sheet!.Fill(CardWords.MakeYourCard, null, KeyLockWords.StepOf(1, 2),
                    null, false, [waiting],
                    [SleepKit.Secondary(KeyLockWords.Cancel, Cancel)], Cancel);
                sheet.Refocus();
                return;
            }
            switch (step)
            {
                case CardStep.Make:
                    ShowMake(opener, tag, modules);
                    break;
                case CardStep.ScanBack:
                    ShowScanBack();
                    break;
                // Any other step, including CardStep.LastLook set by Next after a match, goes to
                // ShowLastLook.
                default:
                    ShowLastLook(opener, tag);
                    break;
            }
        }

        /// <summary>
        /// When a key path is offered, its link is put first in the button row. Following it scrubs
        /// the card data before handing over. The link is disabled while printing, saving or busy,
        /// like the other controls.
        /// </summary>
        public List<Button> WithKeyLink(List<Button> buttons)
        {
            if (useKey is null) return buttons;
            var link = LockKit.Link(CardWords.UseKeyInstead, () =>
            {
                Scrub();
                useKey();
            });
            link.VerticalAlignment = VerticalAlignment.Center;
            link.IsEnabled = !outputBusy && !busy;
            buttons.Insert(0, link);
            return buttons;
        }

        public void ShowMake(LockOpener made, string tag, bool[,] code)
        {
            // With no MadeAt on the opener, the current time is used for both the card face and
            // the printed page.
            DateTimeOffset madeAt = made.MadeAt ?? DateTimeOffset.Now;
            // face is rebuilt on every render of this step, and SaveAsync captures the face
            // currently in place.
            face = CardArt.Card(look, tag, madeAt, code);
            face.VerticalAlignment = VerticalAlignment.Center;
            var side = Kit.Stack(8, LookSwitch(look, PickLook),
                Kit.Text(CardWords.PlainNamesNothing, "SXCaption", "SXText3Brush"));
            side.VerticalAlignment = VerticalAlignment.Center;
            var grid = new Grid { ColumnSpacing = 24 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(face);
            Grid.SetColumn(side, 1);
            grid.Children.Add(side);
            // Done outputs show a different glyph and label, and the same button can still be used
            // to print or save again.
            Button print = OutputButton(printed ? "\uE73E" : "\uE749",
                printed ? CardWords.Printed : CardWords.Print, printed, () => _ = PrintAsync(tag, madeAt, code));
            Button save = OutputButton(saved ? "\uE73E" : "\uE74E",
                saved ? CardWords.Saved : CardWords.Save, saved, () => _ = SaveAsync(tag));
            print.IsEnabled = save.IsEnabled = !outputBusy;
            var saving = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            saving.Children.Add(print);
            saving.Children.Add(save);
            if (outputBusy)
                saving.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
            var shown = new List<UIElement> { grid, saving };
            if (outputProblem is not null) shown.Add(SleepKit.Callout(new SleepCallout(outputProblem, CalloutHue.Sun, SleepGlyph.Alert)));
            shown.Add(SleepKit.Callout(new SleepCallout(CardWords.KeepOff + ". " + CardWords.KeepOffLine, CalloutHue.Brand, SleepGlyph.Alert)));
            var put = SleepKit.Primary(CardWords.PutAway, PutAway);
            // Put away depends on CardLockModel.CanGoOn over the printed and saved flags, and
            // stays off while an output is running.
            put.IsEnabled = CardLockModel.CanGoOn(printed, saved) && !outputBusy;
            sheet!.Fill(CardWords.MakeYourCard, CardWords.MakeYourCardLine,
                KeyLockWords.StepOf(1, 2), null, false, shown,
                WithKeyLink([SleepKit.Secondary(KeyLockWords.Cancel, Cancel), put]), Cancel);
            sheet.Refocus();
        }

        public void PickLook(CardLook picked)
        {
            look = picked;
            Render();
        }

        /// <summary>
        /// The guard repeats the button's enabled rule in case a stale button still fires. matched
        /// is reset so that every visit to the scan step needs a fresh match.
        /// </summary>
        public void PutAway()
        {
            if (!CardLockModel.CanGoOn(printed, saved) || outputBusy) return;
            step = CardStep.ScanBack;
            matched = false;
            Render();
        }

        public async Task PrintAsync(string tag, DateTimeOffset madeAt, bool[,] code)
        {
            if (outputBusy || closed) return;
            // outputBusy is set and the screen re-rendered before any await, so the print, save
            // and put-away controls are disabled while the dialog is open.
            outputBusy = true;
            outputProblem = null;
            Render();
            var page = CardArt.PrintPage(look, tag, madeAt, code);
            nint window = WindowOf(sheet!);
            // With no window handle the print call is skipped and Unavailable is reported through the
            // usual problem text.
            var verdict = window == 0 ? CardOutputResult.Unavailable
                : await CardOutput.PrintAsync(window, printHost!, page, CardWords.FileName(tag));
            outputBusy = false;
            // A sheet closed during printing is not re-rendered or updated.
            if (closed) return;
            // printed only ever turns on: a later failed print leaves an earlier success ticked.
            printed |= CardLockModel.Ticks(verdict);
            outputProblem = CardLockModel.OutputProblem(verdict, true);
            Render();
        }

        public async Task SaveAsync(string tag)
        {
            if (outputBusy || closed || face is null) return;
            outputBusy = true;
            outputProblem = null;
            // The PNG is made from the face currently shown, at a scale of 4.
            byte[]? png = await CardOutput.PngAsync(face, 4);
            // The render comes after the PNG is taken because it replaces face.
            Render();
            CardOutputResult verdict;
            if (png is null || closed) verdict = CardOutputResult.Failed;
            else
            {
                nint window = WindowOf(sheet!);
                verdict = window == 0 ? CardOutputResult.Unavailable
                    : await CardOutput.SaveAsync(window, CardWords.FileName(tag), png);
                // The image bytes are zeroed once the save has returned.
                Array.Clear(png);
            }
            outputBusy = false;
            if (closed) return;
            // Like printed, saved is only ever set, never cleared.
            saved |= CardLockModel.Ticks(verdict);
            outputProblem = CardLockModel.OutputProblem(verdict, false);
            Render();
        }

        public void ShowScanBack()
        {
            // Each scan is judged by CardLockModel.SetupVerdict against the payload, and an empty
            // string is used if the payload has already been scrubbed. A match sets matched and
            // enables Next, which stays on for later scans.
            var scanner = new CardScannerBox(text => CardLockModel.SetupVerdict(text, payload ?? ""),
                _ =>
                {
                    matched = true;
                    if (next is not null) next.IsEnabled = true;
                }, 300, () => payload);
            next = SleepKit.Primary(KeyLockWords.Next, () =>
            {
                // Next checks matched again rather than trusting its enabled state.
                if (!matched) return;
                step = CardStep.LastLook;
                Render();
            });
            next.IsEnabled = matched;
            var back = SleepKit.Secondary(KeyLockWords.Back, () =>
            {
                // Going back keeps the printed and saved flags, so put away is still allowed on
                // return.
                step = CardStep.Make;
                Render();
            });
            sheet!.Fill(CardWords.ScanBack, CardWords.ScanBackLine,
                KeyLockWords.StepOf(2, 2), null, false, [scanner],
                WithKeyLink([back, SleepKit.Secondary(KeyLockWords.Cancel, Cancel), next]), Cancel);
            sheet.Refocus();
        }
    }
}
