/*
 * Builds the popup steps the Sleep page shows: a press-and-hold confirmation for locking or
 * extending, a later-date picker for an existing lock, an emergency code entry, an adder for
 * blocked sites and words, and a two-step walk into strict Sleep mode. Each step keeps its state
 * in captured locals and uses a local Draw-style function that rebuilds the body from scratch and
 * hands it to Fill. Fill also receives the title, line, buttons and a close action. Work that
 * waits on a callback sets a busy flag and redraws with a spinner, a disabled Cancel and a no-op
 * close. The callback's reply then either closes the popup or is drawn as a refusal or answer.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shell;
using CalneTo.App.Sos;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;
using CalneTo.Core.Protect;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace CalneTo.App.SleepMode;

/// <summary>The centered popup the Sleep page opens for each of its steps.</summary>
internal sealed partial class SleepSheet : Microsoft.UI.Xaml.Controls.Grid
{
    // Pushing a lock further out asks for the same patience as setting one: press and hold until
    // the bar fills, the rule being that the quick path is never the more dangerous one.
    private void ShowProofExtendStep(string title, string? line, Border tile, bool extending,
                                     Func<Task<string?>> commit, Action close)
    {
        // Shared by Draw and the hold callback. While it is true, the body shows a spinner in
        // place of the bar, Cancel is disabled, and the close handed to Fill does nothing.
        bool busy = false;
        // Called first with null, then again with the refusal text whenever a commit is turned
        // down.
        void Draw(string? problem)
        {
            var body = new List<UIElement>();
            if (busy)
            {
                var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, MinHeight = CodeBoxHeight };
                row.Children.Add(new Microsoft.UI.Xaml.Controls.ProgressRing { IsActive = true, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center });
                var locked = Kit.Text(LockWords.Locking, "SXLabel", "SXText2Brush");
                locked.VerticalAlignment = VerticalAlignment.Center;

                row.Children.Add(locked);
                body.Add(row);
            }
            else
            {
                var bar = new HoldBar(extending ? LockWords.HoldToExtend : LockWords.HoldToLock, LockWords.KeepHolding,
                    extending ? LockWords.ExtendIt : LockWords.LockIt, async () =>
                    {
                        // A second completion that arrives while a commit is still awaited returns
                        // here, so commit never runs twice at once.
                        if (busy) return;
                        // Redrawing before the await puts the spinner up and disables Cancel for
                        // the whole time commit runs.
                        busy = true; Draw(null);
                        // A null reply means the lock went through and the popup closes. Any text
                        // is a refusal, drawn under a fresh bar so the user can hold again.
                        string? refusal = await commit();
                        busy = false;
                        if (refusal is null) close(); else Draw(refusal);
                    });
                var hint = Kit.Text(LockWords.HoldLine, "SXCaption", "SXText3Brush");
                hint.HorizontalAlignment = HorizontalAlignment.Center;

                body.Add(Kit.Stack(6, bar, hint));
            }
            // The refusal sits below the bar or spinner, in the warning style.
            if (problem is not null) body.Add(SleepKit.Callout(new CalneTo.Core.SleepMode.SleepCallout(problem, CalneTo.Core.SleepMode.CalloutHue.Coral, CalneTo.Core.SleepMode.SleepGlyph.Alert)));
            var cancel = SleepKit.Secondary(LockWords.NotNow, close);
            // Nothing leaves while the lock is being worked out.
            cancel.IsEnabled = !busy;
            // A new Cancel button and close action are built on every draw, so both always match
            // the current busy value.
            Fill(title, line, null, tile, false, body, [cancel],
                 busy ? () => { } : close);
        }
        Draw(null);
    }

    // The day the user pushes the lock to. Picking an earlier date here would lose protection, so it
    // is refused before anything is said to the day keeper.
    private void ShowExtendStep(LockPlan plan, DateTimeOffset until, DateTimeOffset now, string? refusal,
                                DateTimeOffset? picked, Action<DateTimeOffset> next, Action close)
    {
        // The lock has already opened. The title then becomes LockAgain, the "currently opens"
        // line is dropped, and the button reads LockUntilShort rather than ExtendTo.
        bool ended = until <= now;
        // picked stays null until the day picker reports a choice, which keeps the action disabled.

        void Draw()
        {
            var body = new List<UIElement>();
            // The label names the picked day once there is one, for example ExtendTo with the
            // short form of the chosen date. Before that it is the plain ExtendTheLock.
            var action = SleepKit.Primary(picked is DateTimeOffset p
                ? ended ? LockWords.LockUntilShort(CalneTo.Core.SleepMode.SleepWords.Short(p, now, null))
                        : LockWords.ExtendTo(CalneTo.Core.SleepMode.SleepWords.Short(p, now, null))
                : LockWords.ExtendTheLock, () =>
                {
                    // The click checks the same three conditions that set IsEnabled, so a button
                    // left enabled by an older draw still cannot send a date that plan.Fits
                    // rejects.
                    if (picked is DateTimeOffset at && plan.Fits(LockChoice.Date(at)) && refusal is null)
                        next(at);
                });
            action.IsEnabled = picked is DateTimeOffset d && plan.Fits(LockChoice.Date(d)) && refusal is null;

            // When the plan cannot lock, no picker is shown at all. NeedsWarrior plans get the Warrior
            // text, and every other kind gets CheckingPlan.
            if (!plan.Limit.CanLock)
                body.Add(SleepKit.Callout(new CalneTo.Core.SleepMode.SleepCallout(plan.Limit.Kind == LockLimitKind.NeedsWarrior
                    ? global::CalneTo.Core.Languages.Lang.T("Uninstall lock is part of Warrior.") : LockWords.CheckingPlan, CalneTo.Core.SleepMode.CalloutHue.Brand, CalneTo.Core.SleepMode.SleepGlyph.Alert)));
            else if (plan.CustomRange is { } range)
            {
                // Each pick is stored and the whole step is redrawn, which updates the button
                // label, its enabled state and the time row.
                body.Add(Protect.LockKit.DayPicker(plan, picked, at => { picked = at; Draw(); }));

                // The time row appears only after a day is chosen, because it edits that day's
                // clock time.
                if (picked is DateTimeOffset day)
                    body.Add(Protect.LockKit.TimeRow(plan, day, now, at => { picked = at; Draw(); }, false));

                // On a paid plan the caption names the last day the plan reaches.
                if (plan.Limit.Kind == LockLimitKind.Until && plan.Limit.Latest is { } paid)
                    body.Add(Kit.Text(LockWords.PaidTo(paid.ToLocalTime().ToString("MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture)),
                                      "SXCaption", "SXText3Brush"));
            }
            else body.Add(SleepKit.Callout(new CalneTo.Core.SleepMode.SleepCallout(LockWords.TooSoon, CalneTo.Core.SleepMode.CalloutHue.Brand, CalneTo.Core.SleepMode.SleepGlyph.Hourglass)));

            // Drawn last so it sits under the picker and caption.
            if (refusal is not null) body.Add(SleepKit.Callout(new CalneTo.Core.SleepMode.SleepCallout(refusal, CalneTo.Core.SleepMode.CalloutHue.Coral, CalneTo.Core.SleepMode.SleepGlyph.Alert)));

            // The line names the current opening time only while the lock still runs.
            Fill(ended ? LockWords.LockAgain : LockWords.PushFurther, ended ? null :
                 LockWords.CurrentlyOpens(Protect.LockKit.Full(until)),
                 null, null, false, body, new[] { SleepKit.Secondary(LockWords.Cancel, close), action }, close);
            // Screen readers get the button's text label. When its content is not a string,
            // ExtendTheLock is used instead.
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(action, (action.Content as string) ?? LockWords.ExtendTheLock);
        }
        Draw();
    }

    // The emergency code: one code, one box per digit, no way around.
    private void ShowEmergencyStep(Func<string, Task<EmergencyAnswer>> send, Action close)
    {
        // True between the last box filling and the day keeper answering. Everything waits then:
        // there is one code, and a second submission would not check any differently.
        bool busy = false;
        // The real input. The number input scope asks touch keyboards for digits, and what it
        // holds is mirrored as drawn digit boxes.
        var codeBox = new TextBox { PlaceholderText = EmergencyWords.Placeholder, InputScope = new Microsoft.UI.Xaml.Input.InputScope { Names = { new Microsoft.UI.Xaml.Input.InputScopeName { NameValue = Microsoft.UI.Xaml.Input.InputScopeNameValue.Number } } }, MinWidth = 0 };
        ToolTipService.SetToolTip(codeBox, EmergencyWords.BoxHint);

        // The last reply from send. Wrong marks the boxes, Opened swaps the whole step for the
        // opened view, and null means nothing has been sent yet.
        EmergencyAnswer? answer = null;
        var boxesHost = new Border();
        // The text box and the box host share one Grid cell, so the drawn digits lie over the text
        // box while it keeps input and focus.
        var boxes = new Grid { Children = { codeBox, boxesHost } };
        void RebuildBoxes()
        {
            // The box to highlight as the caret. There is none when the text box is unfocused or
            // busy. With two digits typed it is index 2, and any length of five or more stays at
            // 5.
            int? focusAt = codeBox.FocusState != Microsoft.UI.Xaml.FocusState.Unfocused && !busy
                ? Math.Min(codeBox.Text.Length, 5) : null;
            boxesHost.Child = CodeBoxes(codeBox.Text, answer?.Kind == EmergencyAnswerKind.Wrong, focusAt);
        }

        // Each rebuild puts a fresh row inside the click target, so the next tap lands on it's
        // parent and clicking the digits stops opening the box. The tap handler is added once, on
        // the host, and the row is swapped underneath it instead.
        boxesHost.Tapped += (_, _) => codeBox.Focus(Microsoft.UI.Xaml.FocusState.Pointer);
        // Focus changes redraw the boxes so the caret highlight appears and disappears with focus.
        codeBox.GotFocus += (_, _) => RebuildBoxes();
        codeBox.LostFocus += (_, _) => RebuildBoxes();
        // Opening the step puts the cursor in the code at once.
        codeBox.Loaded += (_, _) => codeBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);

        // Assigned by each Draw so the TextChanged handler can update the current button between
        // draws. It is null only before the first Draw.
        Button? go = null;
        // The last code sent automatically. After a Wrong answer, the same digits are not sent
        // again until they change.
        string? autoSubmitted = null;
        void Draw()
        {
            // Taken out before the copy last shown is drawn again, so the shape cannot live twice.
            (boxes.Parent as Microsoft.UI.Xaml.Controls.Panel)?.Children.Remove(boxes);
            // Once the code is accepted, Draw returns early with only Done, so the boxes are never
            // shown again.
            bool accepted = answer?.Kind == EmergencyAnswerKind.Opened;
            // A round tile at the top, which turns green once the lock is open.
            var tile = new Border
            {
                Width = CodeBoxHeight, Height = CodeBoxHeight, CornerRadius = new(28),
                Background = SleepKit.B(accepted ? "SXLeafTintBrush" : "SXBrandTintBrush"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = SleepKit.Glyph(accepted ? "\uE785" : "\uE897", 24, SleepKit.B(accepted ? "SXLeafInkBrush" : "SXBrandInkBrush"), true),
            };
            var body = new List<UIElement>();
            if (accepted)
            {
                var done = SleepKit.Primary(EmergencyWords.Done, close);
                Fill(EmergencyWords.OpenedTitle, EmergencyWords.OpenedLine, null, tile, false, body, [done], close);
                return;
            }
            // The text box itself refuses typing while a code is out.
            codeBox.IsEnabled = !busy;
            RebuildBoxes();
            body.Add(boxes);
            if (EmergencyWords.Callout(answer) is { } callout) body.Add(SleepKit.Callout(callout));
            var cancel = SleepKit.Secondary(EmergencyWords.Cancel, close);
            cancel.IsEnabled = !busy;
            // A fresh button each draw, so the go kept for TextChanged always points at the one on
            // screen.
            go = SleepKit.Primary(EmergencyWords.OpenTheLock, () => Submit());
            // While busy, the button keeps its words but adds a spinner. Its automation name is
            // set because its content is no longer a plain string.
            if (busy)
            {
                var waiting = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
                waiting.Children.Add(new Microsoft.UI.Xaml.Controls.ProgressRing { IsActive = true, Width = 16, Height = 16, Foreground = SleepKit.B("SXOnBrandBrush") });
                waiting.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = EmergencyWords.OpenTheLock, VerticalAlignment = VerticalAlignment.Center });
                go.Content = waiting;
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(go, EmergencyWords.OpenTheLock);
            }
            // The button is enabled only when nothing is awaited and EmergencyCodeText.Ready
            // accepts the text.
            go.IsEnabled = !busy && EmergencyCodeText.Ready(codeBox.Text);
            // While busy, the close handed to Fill does nothing, so the popup cannot be dismissed
            // mid-check.
            Fill(EmergencyWords.Title, EmergencyWords.Line, null, tile, false, body, new[] { cancel, go },
                 busy ? () => { } : close);
            // After a reply, focus returns to the code so a wrong code can be retyped straight
            // away.
            if (!busy) codeBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        }

        void Submit()
        {
            // The button, Enter and the automatic send all come here. It returns unless the code
            // is ready and nothing is in flight.
            if (busy || !EmergencyCodeText.Ready(codeBox.Text)) return;
            busy = true;
            Draw();
            // The send is not awaited here. Draw has already run, so the disabled state is on
            // screen before send starts.
            _ = SubmitAsync();
        }

        async Task SubmitAsync()
        {
            var result = await send(codeBox.Text);
            // busy is cleared before the answer is stored and drawn, so the next Draw re-enables
            // the box and button.
            busy = false;
            answer = result;
            Draw();
        }

        codeBox.TextChanged += (_, _) =>
        {
            // EmergencyCodeText.Boxes gives the cleaned text. When it differs from what was typed,
            // the text is replaced and the caret is moved to its end.
            string digits = EmergencyCodeText.Boxes(codeBox.Text);
            if (digits != codeBox.Text)
            {
                codeBox.Text = digits;
                codeBox.SelectionStart = digits.Length;
                return;   // the corrected text raises this again, where the count is true
            }
            RebuildBoxes();
            // Keeps the button in step with typing without a full Draw.
            if (go is not null) go.IsEnabled = !busy && EmergencyCodeText.Ready(digits);
            // Ready means there is nothing left to type, so the code goes off on its own, once per code.
            if (EmergencyCodeText.Ready(digits) && digits != autoSubmitted)
            {
                // Recorded before Submit, so the TextChanged raised during the same pass does not
                // send twice.
                autoSubmitted = digits;
                Submit();
            }
        };
        codeBox.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            // Marked handled so the key goes no further once the code is sent.
            e.Handled = true;
            Submit();
        };
        Draw();
    }

    // For what this amounts to: the host asks first, so an address already in the store is a
    // friendly refusal instead of a silent set that nobody can see.
    private void ShowLockedSitesStep(bool words,
        Action<CalneTo.Core.Protect.SiteEntry> add,
        Func<string, CalneTo.Core.Protect.SiteEntry?> read,
        Action close)
    {
        // Several entries can be typed at once. Update splits them on commas, semicolons and line
        // breaks.
        var box = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 112, PlaceholderText = CalneTo.Core.Protect.SitesWords.BoxHint, MinWidth = 0,
        };
        // Where the rows the search finds will be, appearing only once there is something it
        // recognises.
        var preview = new StackPanel { Spacing = 6 };
        // The latest result of read, and what Done passes to add.
        CalneTo.Core.Protect.SiteEntry? entry = null;

        // Does nothing when there is no entry, and leaves closing the popup to add or its caller.
        void Done() { if (entry is not null) add(entry); }

        var go = SleepKit.Primary(CalneTo.Core.Protect.SitesWords.AddButton, Done);
        void Update()
        {
            // read runs again on every change of the box.
            entry = read(box.Text);
            preview.Children.Clear();
            // typed is true when at least one non-blank piece remains after splitting. For
            // example, " , ;" gives no pieces, so the preview stays empty.
            bool typed = box.Text.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length > 0;

            // With nothing read or nothing typed, the button resets to its plain label and is
            // disabled.
            if (entry is null || !typed)
            {
                preview.Children.Add(Kit.Text(CalneTo.Core.Protect.SitesWords.NothingYet, "SXCaption", "SXText3Brush"));
                go.Content = CalneTo.Core.Protect.SitesWords.AddButton;
                go.IsEnabled = false;
                return;
            }

            // Each part shows its count in its heading, such as the sites tab name followed by 3.
            if (entry.Sites.Count > 0)
                preview.Children.Add(Part($"{CalneTo.Core.Protect.SitesWords.SitesTab} · {entry.Sites.Count}", entry.Sites));
            // Words are listed in the form WordList.Masked gives them, never as typed.
            if (entry.Words.Count > 0)
                preview.Children.Add(Part($"{CalneTo.Core.Protect.SitesWords.WordsTab} · {entry.Words.Count}", [.. entry.Words.Select(CalneTo.Core.Protect.WordList.Masked)]));

            // When the entry adds, a line appears only if some addresses were already present,
            // skipped or past, for example 0 + 1 + 0 = 1. When nothing adds, NothingFits always
            // explains why.
            string line = entry.Adds ? entry.Already + entry.Skipped + entry.Past > 0
                ? CalneTo.Core.Protect.SitesWords.AddLine(entry, words) : ""
                : CalneTo.Core.Protect.SitesWords.NothingFits(entry, words);
            if (line.Length > 0)
                preview.Children.Add(Kit.Text(line, "SXCaption", entry.Adds ? "SXText2Brush" : "SXSunInkBrush"));

            // The one refusal that keeps the button enabled. It reads SeeWarrior, and pressing it
            // still calls add with the entry.
            bool sentHome = !entry.Adds && entry.PastReason == CalneTo.Core.Protect.SiteRefusal.NeedsWarrior;
            go.Content = entry.Adds ? CalneTo.Core.Protect.SitesWords.Add(entry)
                : sentHome ? CalneTo.Core.Protect.SitesWords.SeeWarrior : CalneTo.Core.Protect.SitesWords.AddButton;
            go.IsEnabled = entry.Adds || sentHome;
        }
        box.TextChanged += (_, _) => Update();
        // Run once before Fill so the first view already has the hint and the disabled button.
        Update();
        Fill(CalneTo.Core.Protect.SitesWords.SitesPlaceholder, CalneTo.Core.Protect.SitesWords.H1,
             CalneTo.Core.Protect.SitesWords.H2,
             null, false, new UIElement[] { box, preview },
             new[] { SleepKit.Secondary(CalneTo.Core.Protect.SitesWords.Cancel, close), go }, close);
    }

    // Before asking for a choice this big, the user is shown the tradeoff on its own, and the
    // duration picker comes one step later, once they have agreed to it.
    private void ShowLockPreambleStep(DateTimeOffset now, SleepSummary night, LockPlan plan, DateTimeOffset? picked,
                                      Action cancel, Action<DateTimeOffset> onLock)
    {
        // picked is shared by both inner steps, so going Back to the preamble and on again keeps
        // the chosen day.
        // The steps are local functions declared below the return, and the preamble is always
        // shown first.
        ShowPreamble();
        return;

        void ShowPreamble()
        {
            // The locked pills on the first two rows show what strict mode blocks. The third row
            // shows that changes in the other direction still save at once.
            FrameworkElement summary = SleepKit.Summary(Lang.T("Until that day"), new FrameworkElement[]
            {
                SleepKit.SummaryRow(Lang.T("Turning it off"), "\uE7E8", SleepKit.Hue.Brand, LockedPill()),
                SleepKit.SummaryRow(Lang.T("A shorter night or another app"), "\uE81C", SleepKit.Hue.Brand, LockedPill()),
                SleepKit.SummaryRow(Lang.T("A longer night or fewer apps"), "\uE73E", SleepKit.Hue.Leaf, SleepKit.Pill(Lang.T("Saves at once"), SleepKit.Hue.Leaf)),
            });
            summary.Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0);
            // Continue moves on without asking anything further. No date is chosen until step 2.
            Fill(Lang.T("Make Sleep mode strict?"),
                Lang.T("Sleep mode stays on, and can’t be loosened, until a day you pick."),
                Lang.F("Step {0} of {1}", 1, 2), Ember(CalneTo.Core.Journey.EmberMood.Watch, 84), true,
                new UIElement[] { NightCard(night), summary },
                new[] { SleepKit.Secondary(Lang.T("Not now"), cancel), SleepKit.Primary(Lang.T("Continue"), ShowDurationPicker) }, cancel);
        }

        void ShowDurationPicker()
        {
            // Re-checks the pick against the plan on click, so only a date plan.Fits accepts
            // reaches onLock.
            var make = SleepKit.Primary(Lang.T("Make it strict"), () =>
            {
                if (picked is DateTimeOffset at && plan.Fits(LockChoice.Date(at)))
                    onLock(at);
            });

            var body = new List<UIElement>();
            // Without a custom range, the step shows only the renewal callout and Make it strict
            // stays disabled.
            if (plan.CustomRange is { } range)
            {
                // MinDate and MaxDate come from the plan's range, so days outside it cannot be
                // selected in the calendar.
                var calendar = new Microsoft.UI.Xaml.Controls.CalendarView
                {
                    SelectionMode = Microsoft.UI.Xaml.Controls.CalendarViewSelectionMode.Single,
                    MinDate = range.Item1, MaxDate = range.Item2,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12), BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                    Background = CalneTo.App.Shell.Theme.Clear,
                    TodayBackground = SleepKit.B("SXBrandBrush"), TodayForeground = SleepKit.B("SXOnBrandBrush"),
                    SelectedBorderBrush = SleepKit.B("SXBrandBrush"), SelectedForeground = SleepKit.B("SXBrandInkBrush"),
                    SelectedHoverBorderBrush = SleepKit.B("SXBrandInkBrush"), SelectedPressedBorderBrush = SleepKit.B("SXBrandInkBrush"),
                };

                // The clock is picked alongside the calendar, as part of the same choice, in the
                // clock the device uses.
                var rows = new Microsoft.UI.Xaml.Controls.StackPanel();
                // Rebuilds the time rows from picked each time and sets whether Make it strict is
                // enabled. With no pick, the rows stay empty.
                void PickTime()
                {
                    rows.Children.Clear();
                    make.IsEnabled = picked is DateTimeOffset day && plan.Fits(LockChoice.Date(day));
                    if (picked is not DateTimeOffset d) return;

                    // The clock follows the current culture. A 't' in the short time pattern, as
                    // in "h:mm tt", gives 12HourClock, while "HH:mm" gives 24HourClock.
                    var time = new Microsoft.UI.Xaml.Controls.TimePicker
                    {
                        Time = d.ToLocalTime().TimeOfDay, MinuteIncrement = 1,
                        ClockIdentifier = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat
                            .ShortTimePattern.Contains('t', StringComparison.Ordinal) ? "12HourClock" : "24HourClock",
                        MinWidth = 0,
                    };
                    Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(time, Lang.T("Strict until"));
                    time.SelectedTimeChanged += (_, e) =>
                    {
                        // A cleared time or a missing day leaves picked as it is.
                        if (e.NewTime is not { } span || picked is not DateTimeOffset chosen) return;

                        // The spinner turns the clock it is shown, so the day it gives back is in
                        // this device’s clock, and that is what has to be stamped onto the date.
                        var shown = chosen.ToLocalTime();
                        // For example, a pick shown at 09:00 local with a new time of 22:30
                        // becomes 22:30 on the same local date and offset. The result then goes
                        // through Clamp with the range.
                        picked = Clamp(new DateTimeOffset(shown.Date + span, shown.Offset), range);
                        // Redraws the rows so the summary and Unlocks text follow the new time.
                        PickTime();
                    };

                    rows.Children.Add(SleepKit.Summary(null, new FrameworkElement[]
                    {
                        SleepKit.SummaryRow(Lang.T("Strict until"), "\uE72E", SleepKit.Hue.Brand, CalneTo.Core.SleepMode.SleepWords.Short(d, now, null)),
                        SleepKit.SummaryRow(Lang.T("At"), "\uE823", SleepKit.Hue.Sky, time),
                        SleepKit.SummaryRow(Lang.T("Unlocks"), "\uE785", SleepKit.Hue.Leaf, CalneTo.Core.SleepMode.SleepWords.Soon(d, now)),
                    }));
                }

                // A day already picked is shown selected when the step opens again.
                if (picked is DateTimeOffset start) calendar.SelectedDates.Add(start);
                // The calendar opens on the month of an earlier pick rather than on today.
                if (picked is DateTimeOffset display) calendar.SetDisplayDate(display);
                calendar.SelectedDatesChanged += (_, e) =>
                {
                    // Deselecting a day adds no dates and leaves the last pick in place. Otherwise
                    // only the first added date is used.
                    if (e.AddedDates.Count == 0) return;
                    picked = Clamp(e.AddedDates[0], range);
                    PickTime();
                };

                body.Add(calendar);
                body.Add(rows);
                // Runs once on opening, so the button and rows match any pick carried over from an
                // earlier visit.
                PickTime();
            }
            else
            {
                body.Add(SleepKit.Callout(new CalneTo.Core.SleepMode.SleepCallout(
                    Lang.T("Your Warrior plan ends too soon for Strict. Once it renews, come back here."),
                    CalneTo.Core.SleepMode.CalloutHue.Brand, CalneTo.Core.SleepMode.SleepGlyph.Alert)));
                // make is disabled because there is no calendar to choose from.
                make.IsEnabled = false;
            }

            // Back and the popup's close both return to the preamble rather than leaving the flow.
            Fill(Lang.T("Strict until when?"), Lang.T("Pick the day Sleep mode can be turned off again."),
                 Lang.F("Step {0} of {1}", 2, 2), null, false,
                 body, new[] { SleepKit.Secondary(Lang.T("Back"), ShowPreamble), make }, ShowPreamble);
        }
    }
}
