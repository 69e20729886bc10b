/*
 * Runs the sheet that creates a group challenge. The constructor builds every control once,
 * ShowForm puts the main form on the sheet, and the Day 1 and Who pickers swap in their own pages,
 * each of which returns to it. Every edit goes through Edit, which replaces the CreateForm value
 * with a changed copy and calls Update. Update repaints every control from a CreateModel worked
 * out from the form, the sampled clock _now and the streak spans. Create sends the request to the
 * store, then either marks the form as failed or swaps to the page with the code and invite. The
 * _updating flag wraps each write the code makes to a control, so that control's change handler
 * does not feed it back into Edit.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Learn;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Challenges;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CalneTo.App.Challenges;

/// <summary>
/// The sheet that makes a new challenge: its length, its name, Day 1 and who can join, then the
/// code and invite to share once it has been made.
/// </summary>
internal sealed class CreateChallengeSheet
{
    /// <summary>
    /// Receives the create request; its CreateAsync returning null is read as the challenge not
    /// being made.
    /// </summary>
    private readonly ChallengesStore _store;
    /// <summary>
    /// Called again each time Facts is read, so the spans are never cached by this sheet.
    /// </summary>
    private readonly Func<ChallengeStreaks> _streaks;
    private readonly Action _close;
    /// <summary>
    /// _open is handed a made challenge's Id; _toast is handed the message to show after a copy.
    /// </summary>
    private readonly Action<string> _open, _toast;
    /// <summary>
    /// Fixed at construction, so every day boundary, date label and calendar pick in this sheet
    /// uses the same zone.
    /// </summary>
    private readonly TimeZoneInfo _zone = TimeZoneInfo.Local;
    /// <summary>
    /// Drives the once-a-minute refresh of _now; started in the constructor and stopped when View
    /// unloads.
    /// </summary>
    private readonly DispatcherQueueTimer _clock;

    // The form, the clock the plan is built from, and what the panel is doing.
    private CreateForm _form = new();
    /// <summary>
    /// Milliseconds since the Unix epoch, refreshed by the clock tick and again when Create is
    /// tapped.
    /// </summary>
    private long _now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// True only while CreateAsync is awaited; Update reads it to disable input and show the busy
    /// key.
    /// </summary>
    private bool _creating;
    /// <summary>
    /// Set when the server made nothing, and cleared by the next Edit, so the error footline lasts
    /// until the form changes.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Non-null once the server has answered with a challenge; from then Edit and Create do nothing
    /// and the clock tick skips Update.
    /// </summary>
    private Created _created;

    // Set while the parts are being moved around, so that doesn't read as typing.
    private bool _updating;

    public ChallengeSheet View { get; }

    private readonly EmberView _ember = new(100, EmberMood.Happy) { HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _dayCount = Kit.Fredoka("", 40, "SXTextBrush"),
        _grows = ChallengesKit.Words("", 14, FontWeights.ExtraBold, "SXLeafInkBrush"),
        _nameMark, _nameCount, _day1Value, _whoValue;
    private readonly Button _day1Row, _whoRow, _less, _more;
    private readonly Slider _track;
    private readonly Canvas _stops;
    private readonly TextBox _name;
    private readonly StackPanel _foot;
    private readonly SheetKey _cancel, _createKey;
    private readonly FrameworkElement _formBody;

    /// <summary>
    /// The controls that Update writes to are created here before FormBody places them. ShowForm
    /// runs last, so the first paint sees every field assigned.
    /// </summary>
    public CreateChallengeSheet(ChallengesStore store, Func<ChallengeStreaks> streaks,
        Action close, Action<string> open, Action<string> toast)
    {
        _store = store;
        _streaks = streaks;
        _close = close;
        _open = open;
        _toast = toast;

        View = new ChallengeSheet(Lang.T("New challenge"), 540);

        // ------------------------------------------------------------------- the length
        // A step button either side of the count. The slider under it can be held and dragged,
        // and it carries the stops worth landing on.
        _less = SheetPieces.Stepper(SheetPieces.MinusGlyph, Lang.T("One day fewer"), () => Step(-1));
        _more = SheetPieces.Stepper(ChallengesKit.AddGlyph, Lang.T("One day more"), () => Step(+1));

        // The slider has one notch per choosable length.
        _track = new Slider
        {
            Minimum = 0,
            Maximum = ChallengeForms.Stops.Count,
            StepFrequency = 1,
            SnapsTo = SliderSnapsTo.StepValues,
            IsThumbToolTipEnabled = false,
            TickPlacement = TickPlacement.None,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // A Slider's colours are looked up by key, so these overrides reach this instance alone:
        // the brand thumb belongs to the picker, not to every slider in the app.
        foreach (string key in new[] { "SliderTrackValueFill", "SliderTrackValueFillPointerOver",
            "SliderTrackValueFillPressed", "SliderThumbBackground",
            "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed" })
            _track.Resources[key] = ChallengesKit.B("SXBrandBrush");
        // A drag or a key on the slider lands here. Writes from Update are screened out by
        // _updating.
        _track.ValueChanged += (_, e) =>
        {
            if (_updating) return;
            // The value is rounded to a notch, then mapped to a stop. With four stops, 2.6 rounds
            // to 3 and picks Stops[2], 4 picks Stops[3], and anything at or below 0 picks
            // Stops[0].
            int index = (int)Math.Round(e.NewValue);
            Edit(f => f with
            {
                Days = index <= 0
                    ? ChallengeForms.Stops[0]
                    : ChallengeForms.Stops[Math.Min(index, ChallengeForms.Stops.Count) - 1],
            });
        };

        // The marks under the slider, placed by hand rather than by a panel: each names a stop the
        // thumb can land on.
        _stops = new Canvas { Height = 20 };
        // The marks can only be placed once the canvas has a width, so they are laid out again on
        // every resize.
        _stops.SizeChanged += (_, _) => PlaceStops();

        // ------------------------------------------------------------------- the identity
        _name = SheetPieces.Field(Lang.T("Give it a name"));
        AutomationProperties.SetName(_name, Lang.T("Name your challenge"));
        _nameMark = ChallengesKit.Words(Lang.T("suggested"), 12, FontWeights.ExtraBold, "SXText3Brush");
        _nameCount = ChallengesKit.Words("", 12, FontWeights.ExtraBold, "SXText3Brush");
        // Each keystroke is clamped to the allowed name first. Setting Typed then stops Update
        // from overwriting the name with the suggested one.
        _name.TextChanged += (_, _) =>
        {
            if (_updating) return;
            string clamped = ChallengeForms.ClampName(_name.Text);
            if (clamped != _name.Text)
            {
                // Writing the clamped text back raises TextChanged again; the flag makes that
                // second pass return at once.
                _updating = true;
                _name.Text = clamped;
                // Puts the caret at the end, so typing past the limit does not jump the caret to
                // the start.
                _name.SelectionStart = clamped.Length;
                _updating = false;
            }
            Edit(f => f with { Name = clamped, Typed = true });
        };

        // ------------------------------------------------------------------- the green room
        (_day1Row, _day1Value) = SheetPieces.FormRow(ChallengesKit.CalendarGlyph, Lang.T("Day 1"), ShowDay1);
        (_whoRow, _whoValue) = SheetPieces.FormRow(ChallengesKit.LockGlyph, Lang.T("Who can join"), ShowWho);

        // Cancel closes the sheet, but only while no create request is in flight.
        _cancel = new SheetKey(Lang.T("Cancel"), SheetKey.Look.Quiet, Cancel);
        _createKey = new SheetKey(Lang.T("Create challenge"), SheetKey.Look.Primary,
            Create, busyNote: Lang.T("Creating the challenge"));
        _foot = SheetPieces.FootLine();

        // Built once and kept, so coming back from a picker page shows the same controls with
        // their state intact.
        _formBody = FormBody();

        // A minute timer keeps the clock the plan is built from current, and it stops when the
        // sheet unloads.
        _clock = View.DispatcherQueue.CreateTimer();
        // A minute is fine enough for this clock, since it only has to notice a change of day.
        _clock.Interval = TimeSpan.FromSeconds(60);
        _clock.Tick += (_, _) =>
        {
            _now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // After the challenge is made the form is no longer shown, so there is nothing to
            // repaint.
            if (_created is null) Update();
        };
        _clock.Start();
        View.Unloaded += (_, _) => _clock.Stop();

        ShowForm();
    }

    // -------------------------------------------------------------------------- the form

    private CreateFacts Facts => new(_now, PublicAllowed: false,
        Clean: ChallengePageLogic.CurrentDays(_streaks().Spans, _now, _zone));

    /// <summary>
    /// Also rebuilt on every read, so the pickers' Paint functions always see the form as it stands
    /// after the latest Edit.
    /// </summary>
    private CreateModel Model => ChallengeForms.Model(_form, Facts, _zone);

    /// <summary>
    /// Lays out the plant, the stepper bar, the slider with its marks, the name well with the Day 1
    /// and Who rows, and the footline. It fills in no values, because Update does that.
    /// </summary>
    private FrameworkElement FormBody()
    {
        var stack = new StackPanel { Spacing = 0, Margin = new Thickness(0, 4, 0, 0) };

        // The plant, on its tinted ground.
        var box = new Grid { Height = 128 };
        box.Children.Add(new Ellipse
        {
            Width = 150,
            Height = 110,
            Fill = ChallengesKit.B("SXBrandTintBrush"),
            VerticalAlignment = VerticalAlignment.Bottom,
        });
        _ember.VerticalAlignment = VerticalAlignment.Bottom;
        box.Children.Add(_ember);
        // The count under it carries the words; the plant is only a picture of them.
        AutomationProperties.SetAccessibilityView(box, AccessibilityView.Raw);
        stack.Children.Add(box);

        // − / count / +, on one line.
        var bar = new Grid { ColumnSpacing = 18, Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _less.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(_less);
        _dayCount.HorizontalAlignment = HorizontalAlignment.Center;
        // Wide enough that the count holds still instead of reflowing while the thumb travels.
        _dayCount.MinWidth = 150;
        _dayCount.TextAlignment = TextAlignment.Center;
        // A screen reader announces the new length as you step.
        AutomationProperties.SetLiveSetting(_dayCount, AutomationLiveSetting.Polite);
        Grid.SetColumn(_dayCount, 1);
        bar.Children.Add(_dayCount);
        _more.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_more, 2);
        bar.Children.Add(_more);
        stack.Children.Add(bar);

        var grows = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0),
        };
        grows.Children.Add(ChallengesKit.Sprout(16, ChallengesKit.B("SXLeafInkBrush")));
        grows.Children.Add(_grows);
        stack.Children.Add(grows);

        var trackSect = new StackPanel { Margin = new Thickness(10, 10, 10, 0) };
        AutomationProperties.SetName(_track, Lang.T("Length"));
        trackSect.Children.Add(_track);
        // One text mark per stop, in the same order as Stops, so PlaceStops can pair child i with
        // StopFraction(i).
        foreach (int days in ChallengeForms.Stops)
            _stops.Children.Add(ChallengesKit.Words(ChallengeFormat.Number(days), 12, FontWeights.Black, "SXText3Brush"));
        // The marks are the slider's own labels; announcing them again is the same read twice.
        AutomationProperties.SetAccessibilityView(_stops, AccessibilityView.Raw);
        trackSect.Children.Add(_stops);
        stack.Children.Add(trackSect);

        // What it is called, then Day 1 and who can join.
        var well = new StackPanel { Spacing = 6, Padding = new Thickness(10, 8, 10, 10) };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Kit.Text(Lang.T("Name your challenge").ToUpperInvariant(), "SXOverline", "SXText3Brush"));
        var count = new StackPanel { Orientation = Orientation.Horizontal };
        count.Children.Add(_nameMark);
        count.Children.Add(_nameCount);
        Grid.SetColumn(count, 1);
        header.Children.Add(count);
        well.Children.Add(header);
        well.Children.Add(_name);
        var card = SheetPieces.Well(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                well,
                new Border { Height = 1, Background = ChallengesKit.B("SXLineSoftBrush"), Margin = new Thickness(10, 0, 10, 0) },
                _day1Row,
                new Border { Height = 1, Background = ChallengesKit.B("SXLineSoftBrush"), Margin = new Thickness(10, 0, 10, 0) },
                _whoRow,
            },
        });
        card.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(card);

        _foot.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(_foot);
        return stack;
    }

    /// <summary>One mark per stop, laid out where the slider puts a thumb on it.</summary>
    private void PlaceStops()
    {
        // The marks are inset 10 pixels on each side. With an ActualWidth of 420 the width is 400,
        // and a stop at fraction 0.5 centres at 210; a mark 24 pixels wide then gets a left of
        // 198.
        double width = _stops.ActualWidth - 20;
        // The width is zero or negative before the first layout pass; SizeChanged calls this again
        // once it is not.
        if (width <= 0) return;
        for (int i = 0; i < _stops.Children.Count; i++)
        {
            var mark = (TextBlock)_stops.Children[i];
            // Measuring with unbounded space gives the text's natural width, which is used to
            // centre the mark on its stop.
            mark.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(mark, 10 + width * ChallengeForms.StopFraction(i) - mark.DesiredSize.Width / 2);
        }
    }

    private void ShowForm()
    {
        // Both back and the primary action route through Cancel and Create, so each respects the
        // busy guard. Focus starts in the name box.
        View.Page(Lang.T("New challenge"), _formBody,
            onClose: Cancel, onPrimary: () => { Create(); return true; },
            keys: new[] { _cancel, _createKey },
            initialFocus: _name);
        // Repaints straight away, because Edit may have changed the form while a picker page was
        // showing.
        Update();
    }

    /// <summary>
    /// Writes every visible value and enabled state of the form from one CreateModel. The whole
    /// body runs under _updating, so the slider and name writes are not mistaken for input.
    /// </summary>
    private void Update()
    {
        CreateModel m = Model;
        _updating = true;

        // The plant grows with the count; the words underneath read off the same plan, so they
        // cannot drift from it.
        _ember.Stage = EmberStages.ForDay(m.Days);
        _dayCount.Text = ChallengeFormat.Days(m.Days);
        // The year is shown only when the first and last days fall in different years.
        bool year = !ChallengeFormat.SameYear(m.Start, m.Last, _zone);
        _grows.Text = Lang.F("A {0} by {1}", EmberStages.Title(EmberStages.ForDay(m.Days)),
            ChallengeFormat.WeekdayDate(m.Last, _zone, year));

        // The steppers sit at 40% rather than hiding, so the range is there to be looked at.
        _less.Opacity = m.FewerDays ? 1 : 0.4;
        _more.Opacity = m.MoreDays ? 1 : 0.4;
        // Turns the model's fraction back into a notch; the ValueChanged handler ignores this
        // write because _updating is set.
        _track.Value = m.Fraction * ChallengeForms.Stops.Count;
        AutomationProperties.SetName(_track, Lang.F("Length, {0}", ChallengeFormat.Days(m.Days)));

        // The suggested name follows the form until a name is typed in; after that it is left
        // alone.
        if (_name.Text != m.Name && !_form.Typed)
        {
            _name.Text = m.Name;
            _name.SelectionStart = m.Name.Length;
        }
        // Either the suggested mark or the counter shows, never both. The counter turns coral
        // above 40 characters.
        _nameMark.Visibility = m.Suggested ? Visibility.Visible : Visibility.Collapsed;
        _nameCount.Visibility = m.Suggested ? Visibility.Collapsed : Visibility.Visible;
        _nameCount.Text = $"{m.NameCount} / {ChallengeForms.NameMax}";
        _nameCount.Foreground = m.NameCount > ChallengeForms.NameMax
            ? ChallengesKit.B("SXCoralInkBrush") : ChallengesKit.B("SXText3Brush");

        // The green room. Day 1 reads as a word where one fits -- today, tomorrow -- with its date
        // beside it.
        string date = ChallengeFormat.WeekdayDate(m.Start, _zone, false);
        // Today and Tomorrow get a word in front of the date; any other start shows the date
        // alone.
        _day1Value.Text = m.StartWord switch
        {
            StartWord.Today => Lang.F("Today · {0}", date),
            StartWord.Tomorrow => Lang.F("Tomorrow · {0}", date),
            _ => date,
        };
        _whoValue.Text = ChallengeForms.Who(m.Cap);
        AutomationProperties.SetName(_day1Row, Lang.F("Day 1, {0}", _day1Value.Text));
        AutomationProperties.SetName(_whoRow, Lang.F("Who can join, {0}", _whoValue.Text));

        // The footline says why the button is held back, or how the challenge is won.
        if (_failed)
            SheetPieces.SetFoot(_foot, SheetPieces.WarningGlyph, Lang.T("The challenge wasn’t made. Check your connection and try again."), true);
        else if (!m.CanSend)
            SheetPieces.SetFoot(_foot, SheetPieces.PencilGlyph, Lang.T("Give it a name to create it."), true);
        else SheetPieces.SetFoot(_foot, ChallengesKit.StarGlyph, Lang.T("Longest clean run wins. A slip just plants a new seed."), false);

        // While a request is in flight, the cancel key, name box and slider are locked and the
        // create key shows its busy state.
        _createKey.Enabled = m.CanSend;
        _createKey.Busy = _creating;
        _cancel.Enabled = !_creating;
        _name.IsReadOnly = _creating;
        _track.IsEnabled = !_creating;
        _updating = false;
    }

    /// <summary>Every change to the form goes through here and repaints the panel.</summary>
    private void Edit(Func<CreateForm, CreateForm> change)
    {
        // A form change after sending began would not match what was sent, so edits are dropped
        // from then on.
        if (_creating || _created is not null) return;
        _form = change(_form);
        // Any change clears the failure, so the footline goes back to the usual hint.
        _failed = false;
        Update();
    }

    private void Step(int by)
    {
        // At an end of the range Step returns the same length, and no Edit runs, so a dead press
        // leaves _failed and the panel as they were.
        int next = ChallengeForms.Step(_form.Days, by);
        if (next != _form.Days) Edit(f => f with { Days = next });
    }

    private void Cancel() { if (!_creating) _close(); }

    /// <summary>
    /// Nothing local: it goes straight to the server. If that fails, the sheet keeps its form and
    /// says so instead of leaving.
    /// </summary>
    private async void Create()
    {
        // The clock is sampled again at the moment of the tap, so the request starts on the day
        // the sheet shows.
        _now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A second tap while busy, a tap after success, or a form that yields no request returns
        // without sending.
        if (_creating || _created is not null
            || ChallengeForms.Request(_form, Facts, _zone) is not { } request) return;

        _creating = true;
        // Shows the busy state before awaiting, so the locked controls are in place during the
        // round trip.
        Update();
        Created made = await _store.CreateAsync(request);
        // Cleared before either outcome is painted, so the retry path gets its button back.
        _creating = false;
        if (made is null)
        {
            // Still here, filled in, its button back up -- the failing line says what happened.
            _failed = true;
            Update();
            return;
        }
        _created = made;
        // Leaves the form for good; the made page replaces it, and _created keeps later taps out.
        ShowMade(made);
    }

    // ---------------------------------------------------------- the pickers' bodies

    private void ShowDay1()
    {
        // No picker opens while a request is in flight, matching the locked form.
        if (_creating) return;
        // Sampled once. The chips and their taps use this Week, while Paint reads a fresh Model on
        // each repaint.
        CreateModel m = Model;
        var stack = new StackPanel { Spacing = 12, Margin = new Thickness(0, 14, 0, 0) };

        // The week ahead as real days, today first, with the picked one tinted.
        var days = new Grid { ColumnSpacing = 6 };
        var chips = new List<(Border Chip, TextBlock Letter, TextBlock Number)>();
        var span = SheetPieces.Text("", selectable: true);
        // Starts as the summary line only so it is never null. It is then swapped for the Another
        // date row's value text.
        TextBlock chosen = span;
        for (int i = 0; i < m.Week.Count; i++)
        {
            days.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            long day = m.Week[i];
            var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(day), _zone);
            // The first chip says Today. The others take their weekday abbreviation from the
            // invariant culture, not from Lang.
            var letter = ChallengesKit.Words(i == 0 ? Lang.T("Today") : local.ToString("ddd", CultureInfo.InvariantCulture), 12, FontWeights.ExtraBold, "SXText3Brush");
            letter.HorizontalAlignment = HorizontalAlignment.Center;
            var number = Kit.Fredoka(local.Day.ToString(CultureInfo.InvariantCulture), 20, "SXTextBrush");
            number.HorizontalAlignment = HorizontalAlignment.Center;
            var chip = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(0, 8, 0, 8),
                BorderThickness = new Thickness(1.5),
                Child = Kit.Stack(2, letter, number),
            };
            int index = i;
            var tap = LearnKit.Plain(chip, () =>
            {
                // PickWeek receives the week captured when the page opened, together with the
                // chip's index.
                Edit(f => ChallengeForms.PickWeek(f, index, m.Week, _zone));
                Paint();
            }, i == 0
                ? Lang.F("Today, {0}", ChallengeFormat.WeekdayDate(day, _zone, false))
                : ChallengeFormat.WeekdayDate(day, _zone, false));
            Grid.SetColumn(tap, i);
            days.Children.Add(tap);
            chips.Add((chip, letter, number));
        }
        stack.Children.Add(days);

        // Another date -- the calendar under it, shown on demand.
        var calendar = new CalendarView
        {
            SelectionMode = CalendarViewSelectionMode.Single,
            MinDate = DateTimeOffset.Now.Date,
            HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        calendar.SelectedDatesChanged += (_, e) =>
        {
            // Clearing the selection raises this with no added dates, and that is ignored.
            if (_updating || e.AddedDates.Count == 0) return;
            // The picked calendar date becomes the start of that day in _zone before it reaches
            // the form.
            long picked = ChallengeDays.StartOf(e.AddedDates[0].Date, _zone);
            Edit(f => ChallengeForms.PickDate(f, picked, _zone));
            Paint();
        };
        Button otherRow;
        (otherRow, chosen) = SheetPieces.FormRow(ChallengesKit.CalendarGlyph, Lang.T("Another date"), () =>
        {
            calendar.Visibility = calendar.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            // When the calendar opens it shows the month of the current Day 1, not today's month.
            if (calendar.Visibility == Visibility.Visible) calendar.SetDisplayDate(DateTimeOffset.FromUnixTimeMilliseconds(Model.Start));
        });
        stack.Children.Add(SheetPieces.Well(otherRow));
        stack.Children.Add(calendar);

        AutomationProperties.SetLiveSetting(span, AutomationLiveSetting.Polite);
        stack.Children.Add(span);

        // Tints the chip that matches the model's WeekIndex. The Another date row shows a date
        // only when Day 1 lies outside the week, and the live line gives the full span and length.
        void Paint()
        {
            CreateModel now = Model;
            for (int i = 0; i < chips.Count; i++)
            {
                bool on = now.WeekIndex == i;
                chips[i].Chip.Background = on ? ChallengesKit.B("SXBrandTintBrush") : ChallengesKit.B("SXSunkBrush");
                chips[i].Chip.BorderBrush = on ? ChallengesKit.B("SXBrandBrush") : ChallengesKit.B("SXLineSoftBrush");
                chips[i].Number.Foreground = on ? ChallengesKit.B("SXBrandInkBrush") : ChallengesKit.B("SXTextBrush");
            }
            chosen.Text = now.WeekIndex is null ? ChallengeFormat.WeekdayDate(now.Start, _zone, false) : "";
            span.Text = ChallengeFormat.Span(now.Start, now.Last, _zone) + " · " + ChallengeFormat.Days(now.Days);
        }
        Paint();

        var done = new SheetKey(Lang.T("Done"), SheetKey.Look.Primary, ShowForm);
        // Done, back and the primary action all return to the form, which repaints from the edited
        // state.
        View.Page(Lang.T("When is Day 1?"), stack, onClose: ShowForm, () => { ShowForm(); return true; }, keys: new[] { done });
    }

    private void ShowWho()
    {
        // Blocked while sending, as in ShowDay1.
        if (_creating) return;
        var stack = new StackPanel { Spacing = 14, Margin = new Thickness(0, 14, 0, 0) };

        // A challenge is private: only people with the code or link get in.
        stack.Children.Add(SheetPieces.Well(ChallengesKit.ListRow(Lang.T("Private"),
            Lang.T("Only people with your code or link"),
            ChallengesKit.GlyphTile(ChallengesKit.LockGlyph, "SXBrandTintBrush", "SXBrandInkBrush"))));

        // The cap reads as a sentence about the people in it, with a stepper either side.
        var cap = Kit.Fredoka("", 20, "SXTextBrush");
        cap.TextWrapping = TextWrapping.Wrap;
        cap.TextAlignment = TextAlignment.Center;
        cap.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetLiveSetting(cap, AutomationLiveSetting.Polite);
        // Declared first so Paint can refer to both steppers; Paint is first called only after
        // both are assigned.
        Button fewer = null, more = null;
        void Paint()
        {
            cap.Text = Lang.F("Up to {0} people, you included", _form.Cap);
            // The steppers dim at 2 and 100 people. The limits themselves come from Fewer and
            // More.
            fewer.Opacity = _form.Cap > ChallengeForms.MinCap ? 1 : 0.4;
            more.Opacity = _form.Cap < ChallengeForms.MaxCap ? 1 : 0.4;
        }
        // Each press edits the form and then repaints this page, because Update only refreshes the
        // form body.
        fewer = SheetPieces.Stepper(SheetPieces.MinusGlyph, Lang.T("Fewer people"), () => { Edit(f => f with { Cap = ChallengeForms.Fewer(f.Cap) }); Paint(); });
        more = SheetPieces.Stepper(ChallengesKit.AddGlyph, Lang.T("More people"), () => { Edit(f => f with { Cap = ChallengeForms.More(f.Cap) }); Paint(); });
        var cue = new Grid { ColumnSpacing = 14 };
        cue.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cue.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cue.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cue.Children.Add(fewer);
        Grid.SetColumn(cap, 1);
        cue.Children.Add(cap);
        Grid.SetColumn(more, 2);
        cue.Children.Add(more);
        stack.Children.Add(SheetPieces.Well(cue, new Thickness(12)));

        // Inviting comes after creating, and going it alone is fine.
        var footnote = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        footnote.Children.Add(ShopKit.Glyph(ChallengesKit.ShareGlyph, 15, ChallengesKit.B("SXText3Brush"), bold: true));
        var noteText = SheetPieces.Text(Lang.T("You can invite people right after you create it. Doing it alone is fine too."), quiet: true);
        footnote.Children.Add(noteText);
        stack.Children.Add(footnote);

        Paint();
        var done = new SheetKey(Lang.T("Done"), SheetKey.Look.Primary, ShowForm);
        // Focus starts on the fewer-people stepper, so the keys can change the cap at once.
        View.Page(Lang.T("Who can join"), stack, onClose: ShowForm, () => { ShowForm(); return true; }, keys: new[] { done }, initialFocus: fewer);
    }

    /// <summary>
    /// What follows a made challenge: the day it starts, until when people can join, and the code
    /// and invite that bring them in.
    /// </summary>
    private void ShowMade(Created made)
    {
        // The last day of it.
        long last = ChallengeForms.AddDays(made.End, -1, _zone);
        // Compares midnights in _zone, so any time on the same calendar day counts as today.
        bool today = ChallengeDays.Midnight(_now, _zone) == ChallengeDays.Midnight(made.Start, _zone);
        string lastOn = ChallengeFormat.WeekdayDate(last, _zone, false);
        string invite = ChallengeFormat.Invite(made.Title, made.Id, made.Code);

        var stack = new StackPanel { Spacing = 0 };
        var ember = new EmberView(86, EmberMood.Happy) { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(ember);
        var title = Kit.Fredoka(Lang.T("Your challenge is ready"), 28, "SXTextBrush");
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 8, 0, 0);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        stack.Children.Add(title);
        var subtitle = SheetPieces.Text(today ? Lang.T("Day 1 is today and you’re already in.")
            : Lang.F("Day 1 is {0}. You’re already in.", ChallengeFormat.WeekdayDate(made.Start, _zone, false)), selectable: true);
        subtitle.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(subtitle);

        // The code, with a copy key beside the line under it.
        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(12, 16, 12, 16) };
        // The code boxes appear only when the server returned a code; without one the invite is
        // the way in.
        if (made.Code is { } box) panel.Children.Add(SheetPieces.CodeBoxes(box, false));
        var copy = new Grid { ColumnSpacing = 10 };
        copy.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        copy.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        copy.Children.Add(SheetPieces.Text(made.Code is null
            ? Lang.F("Share the invite and anyone you send it to can join until {0}.", lastOn)
            : Lang.F("Anyone with the code can join until {0}.", lastOn), quiet: true));
        var tapCopy = new SheetKey(Lang.T("Copy"), SheetKey.Look.Quiet,
            () => _toast(SheetPieces.Copy(made.Code is { } c ? ChallengeFormat.Pretty(c) : invite)
                ? (made.Code is null ? Lang.T("Invite copied") : Lang.T("Code copied"))
                : Lang.T("That didn’t go through. Try again.")),
            glyph: ChallengesKit.CopyGlyph)
        { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(tapCopy, 1);
        copy.Children.Add(tapCopy);
        panel.Children.Add(copy);
        // The panel is named only when there is a code to read out.
        if (made.Code is { } code)
            AutomationProperties.SetName(panel, Lang.F("Invite code {0}", ChallengeFormat.Pretty(code)));

        var codeWell = SheetPieces.Well(panel);
        codeWell.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(codeWell);

        var actions = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 16, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Always copies the full invite, code or no code.
        var share = new SheetKey(Lang.T("Copy the invite"), SheetKey.Look.Primary,
            () => _toast(SheetPieces.Copy(invite) ? Lang.T("Invite copied") : Lang.T("That didn’t go through. Try again.")),
            glyph: ChallengesKit.ShareGlyph) { HorizontalAlignment = HorizontalAlignment.Stretch };
        actions.Children.Add(share);
        var go = new SheetKey(Lang.T("Go to the challenge"), SheetKey.Look.Secondary, () => _open(made.Id)) { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(go, 1);
        actions.Children.Add(go);
        stack.Children.Add(actions);

        var alone = SheetPieces.Text(Lang.T("Doing it alone? That works. You can invite people later from the challenge’s More menu."), quiet: true, selectable: true);
        alone.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(alone);

        // No title on this page. Back and close both shut the sheet, the primary action opens the
        // challenge, and focus starts on the Go key.
        View.Page(null, stack, onClose: _close, onPrimary: () => { _open(made.Id); return true; }, close: _close, initialFocus: go);
    }
}
