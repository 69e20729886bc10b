/*
 * Builds and drives the daily check-in sheet: two answer cards, a row of mood tiles, an urges
 * stepper and a note area, inside a JourneySheet with a scrolling body and a footer. All edits go
 * to a CheckInDraft; each control handler changes the draft and then calls Refresh, which repaints
 * the cards, tiles, stepper, failure notice and save button from it. The host supplies four
 * callbacks: one decides whether the answer is a new slip, one writes it and reports success, one
 * closes the sheet, and one hears about a saved answer. Build must run before Refresh, since
 * Refresh uses the controls Build assigns. The nested Answer class draws one card and plays its
 * pick animation.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using Windows.Foundation;
using Windows.System;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;

namespace CalneTo.App.Journey;

/// <summary>The check-in sheet: clean or slipped, mood, urges and a note.</summary>
internal sealed class CheckInSheet
{
    /// <summary>
    /// Optional day handed to CheckInWords.Eyebrow for both the header line and the sheet's
    /// eyebrow.
    /// </summary>
    private readonly int? _day;
    /// <summary>
    /// Stage for the encouraging ember in the slip notice; the mood faces always use
    /// EmberStage.Bonfire.
    /// </summary>
    private readonly EmberStage _stage;
    private readonly Func<CheckInAnswer, bool> _isNewSlip; // host's truth, consulted again at save
    private readonly Func<CheckInAnswer, bool> _save;      // writes; false = failed
    /// <summary>
    /// Called only by the Cancel button; Save never calls it.
    /// </summary>
    private readonly Action _close;
    private readonly Action<CheckInAnswer, bool> _saved;   // (answer, wasNewSlip)
    /// <summary>
    /// Wraps the built content with the footer brush and eyebrow; key presses are watched on it.
    /// </summary>
    public JourneySheet Sheet { get; }

    /// <summary>
    /// Assigned in Build, which the constructor runs before the first Refresh, so they are set by
    /// the time any handler or refresh reads them.
    /// </summary>
    private Answer _cleanCard, _slipCard;
    private TextBlock _noWrong, _urgesLine, _urgesCount;
    private FrameworkElement _failedRow;
    private StackPanel _details;
    private Grid _noteRoom;
    private Button _saveButton, _fewer, _more;
    /// <summary>
    /// Null whenever the slip notice fills the note area, so note syncing skips it.
    /// </summary>
    private TextBox? _noteBox;
    /// <summary>
    /// One entry per mood in the order of CheckInWords.Moods, so entry i matches a draft Mood of i.
    /// </summary>
    private readonly List<(Button Button, Border Face, TextBlock Name)> _moodTiles = new();

    /// <summary>
    /// Builds the draft from initial and the optional pick, then the controls, then paints them
    /// once without motion, so an earlier answer shows on opening without a celebration.
    /// </summary>
    public CheckInSheet(int? day, EmberStage stage, CheckInAnswer initial, Func<CheckInAnswer, bool> isNewSlip, Func<CheckInAnswer, bool> save, Action close, Action<CheckInAnswer, bool> saved, bool? pick = null)
    {
        _day = day; _stage = stage; _isNewSlip = isNewSlip; _save = save; _close = close; _saved = saved;
        _draft = new CheckInDraft(initial, pick); // the sheet edits a copy
        // Build runs after _draft is set and before Refresh below, which relies on every field
        // Build assigns.
        Sheet = new JourneySheet(Build(), close, width: 600, maxHeight: 660, background: JourneyColors.B("SXSurfaceBrush"),
            name: CheckInWords.Eyebrow(day));
        // PreviewKeyDown tunnels down from the sheet, so Enter is seen here before a focused text
        // box or button handles it.
        Sheet.PreviewKeyDown += OnKey;
        // The default noteChanged draws the note area for the first time.
        Refresh(motion: false);
    }

    /// <summary>Ctrl+Enter saves from anywhere; plain Enter saves unless a text box or a button has it.
    /// Key repeat does not save again.</summary>
    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter matters; every other key passes on untouched.
        if (e.Key != VirtualKey.Enter) return;
        // Without Ctrl, Enter in the multi-line note must add a line break and Enter on a button
        // must press it, so both are left alone; Ctrl+Enter in the note saves.
        if (!InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)
            && (e.OriginalSource is TextBox or Button)) return;
        // Marked handled even on a repeat, so a held Enter reaches no other handler while it is
        // ignored.
        e.Handled = true;
        if (!e.KeyStatus.WasKeyDown) Save(); // ignore key repeat
    }

    /// <summary>Commit the note, save, and report.</summary>
    public void Save()
    {
        // The box's latest text goes into the draft first; while the slip notice is shown there is
        // no box and the draft's note is left as it is.
        if (_noteBox != null) _draft.SetNote(_noteBox.Text);
        // The draft runs the host's save callback and reports whether the answer was a new slip;
        // any outcome other than Failed or Saved changes nothing here.
        switch (_draft.Save(_save, out bool wasNewSlip, _isNewSlip))
        {
            // noteChanged false keeps the same text box, so a failed save keeps the typed note and
            // its focus while the failure notice appears.
            case CheckInDraft.Outcome.Failed: Refresh(noteChanged: false); break;
            // Refresh is not called on success, so the button is disabled here to stop a second
            // save before the host hears the draft's answer.
            case CheckInDraft.Outcome.Saved: _saveButton.IsEnabled = false; _saved(_draft.Answer, wasNewSlip); break;
        }
    }

    // ---- build ----

    private UIElement Build()
    {
        // Three rows: header, a body that takes the remaining height, and footer.
        Grid sheet = new()
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            }
        };

        StackPanel head = new() { Spacing = 6, Padding = new Thickness(32, 28, 32, 0) };
        head.Children.Add(SheetKit.Words(CheckInWords.Eyebrow(_day), 13.5, FontWeights.Black, "SXBrandInkBrush", true));
        head.Children.Add(SheetKit.Title(CheckInWords.Title, 28));
        sheet.Children.Add(head);

        // The body scrolls on its own between header and footer; soft hairlines top and bottom show only
        // when there is more that way.
        StackPanel body = new() { Padding = new Thickness(32, 18, 32, 20) };
        // Two equal columns, clean card on the left and slip card on the right.
        Grid answers = new() { ColumnSpacing = 12 };
        answers.ColumnDefinitions.Add(new ColumnDefinition());
        answers.ColumnDefinitions.Add(new ColumnDefinition());
        // A card only reports its press to Pick; its look follows from Refresh.
        _cleanCard = new Answer(CheckInWords.Clean, clean: true, () => Pick(true));
        _slipCard = new Answer(CheckInWords.Slipped, clean: false, () => Pick(false));
        Grid.SetColumn(_slipCard.Button, 1);
        answers.Children.Add(_cleanCard.Button);
        answers.Children.Add(_slipCard.Button);
        body.Children.Add(answers);

        // The hint has a fixed slot, so fading it out never moves the layout.
        _noWrong = SheetKit.Centered(SheetKit.Words(CheckInWords.NoWrong, 13.5, FontWeights.Bold, "SXText3Brush", true));
        _noWrong.VerticalAlignment = VerticalAlignment.Center;
        // MinHeight keeps the slot's space even while the hint is invisible.
        Grid noWrongSlot = new() { MinHeight = 36 };
        noWrongSlot.Children.Add(_noWrong);
        body.Children.Add(noWrongSlot);

        // Mood, urges and note; Refresh dims these and stops them taking the pointer until an
        // answer is picked.
        _details = new StackPanel { Spacing = 18 };
        Grid moodHead = new() { ColumnSpacing = 8 };
        moodHead.ColumnDefinitions.Add(new ColumnDefinition());
        moodHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock prompt = SheetKit.Words(CheckInWords.HowWent, 15, FontWeights.Black, "SXTextBrush", false);
        prompt.VerticalAlignment = VerticalAlignment.Bottom;
        moodHead.Children.Add(prompt);
        TextBlock optional = SheetKit.Words(CheckInWords.Optional, 12.5, FontWeights.ExtraBold, "SXText3Brush", false);
        optional.VerticalAlignment = VerticalAlignment.Bottom;
        optional.Margin = new Thickness(0, 0, 0, 0.625);
        Grid.SetColumn(optional, 1);
        moodHead.Children.Add(optional);
        Grid moodGrid = new() { ColumnSpacing = 8 };
        // Tiles follow CheckInWords.Moods, and MoodFaces is read with the same index, so it needs
        // at least as many entries.
        for (int i = 0; i < CheckInWords.Moods.Count; i++)
        {
            moodGrid.ColumnDefinitions.Add(new ColumnDefinition());
            (Button button, Border face, TextBlock text) tile = MoodTile(i);
            Grid.SetColumn(tile.button, i);
            moodGrid.Children.Add(tile.button);
            _moodTiles.Add(tile);
        }

        _details.Children.Add(Kit.Stack(10, moodHead, moodGrid));

        Grid urges = new() { ColumnSpacing = 16 };
        urges.ColumnDefinitions.Add(new ColumnDefinition());
        urges.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel what = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        what.Children.Add(SheetKit.Words(CheckInWords.Urges, 15, FontWeights.Black, "SXTextBrush", false));
        // Left empty here; Refresh fills it from the urge count and the answer.
        _urgesLine = SheetKit.Words("", 13, FontWeights.Bold, "SXText3Brush", true);
        what.Children.Add(_urgesLine);
        urges.Children.Add(what);

        // The count sits between the step keys, wide enough for two digits so the keys keep their places.
        StackPanel stepper = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // The key passes -1 or +1 to the draft; CanFewer and CanMore decide when Refresh disables
        // it.
        _fewer = StepKey(SheetKit.MinusPath, CheckInWords.Fewer, -1);
        stepper.Children.Add(_fewer);
        _urgesCount = Kit.Fredoka("0", 26, "SXTextBrush");
        _urgesCount.MinWidth = 46;
        _urgesCount.TextAlignment = TextAlignment.Center;
        _urgesCount.VerticalAlignment = VerticalAlignment.Center;
        // The step keys' names carry the count (see Refresh), so the number itself stays silent.
        AutomationProperties.SetAccessibilityView(_urgesCount, AccessibilityView.Raw);
        stepper.Children.Add(_urgesCount);
        _more = StepKey(SheetKit.PlusPath, CheckInWords.More, 1);
        stepper.Children.Add(_more);
        Grid.SetColumn(stepper, 1);
        urges.Children.Add(stepper);
        _details.Children.Add(urges);

        // MinHeight gives the note area a floor of 122 whichever content DrawNote puts in it.
        _noteRoom = new Grid { MinHeight = 122 };
        _details.Children.Add(_noteRoom);
        body.Children.Add(_details);

        Grid bodyFrame = new();
        // The vertical bar appears only when the body is taller than its row.
        ScrollViewer scroll = new() { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };
        bodyFrame.Children.Add(scroll);
        // The hairlines lie over the scroller's edges and ignore the pointer, so they never block
        // scrolling or clicks.
        Border above = new() { Height = 1, Background = JourneyColors.B("SXLineSoftBrush"), VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        Border below = new() { Height = 1, Background = JourneyColors.B("SXLineSoftBrush"), VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        bodyFrame.Children.Add(above);
        bodyFrame.Children.Add(below);
        void ShowShadows()
        {
            // Each hairline shows only when there is more to scroll that way; none when the body fits.
            bool overflow = scroll.ScrollableHeight > 0.5;
            above.Opacity = overflow && scroll.VerticalOffset > 0.5 ? 1 : 0;
            below.Opacity = overflow && scroll.VerticalOffset < scroll.ScrollableHeight - 0.5 ? 1 : 0;
        }
        // Re-checked on scrolling, when the viewport resizes, and when the body grows or shrinks,
        // for example as the note area switches content.
        scroll.ViewChanged += (_, _) => ShowShadows();
        scroll.SizeChanged += (_, _) => ShowShadows();
        body.SizeChanged += (_, _) => ShowShadows();
        Grid.SetRow(bodyFrame, 1);
        sheet.Children.Add(bodyFrame);

        // The failure notice sits on the left; the two buttons share the right.
        Grid footer = new() { Background = JourneyColors.B("SXSunkBrush"), Padding = new Thickness(24, 16, 24, 16), ColumnSpacing = 10,
            BorderBrush = JourneyColors.B("SXLineSoftBrush"), BorderThickness = new Thickness(0, 1, 0, 0) };
        // The star column holds the notice and pushes Cancel and Save to the right edge.
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Refresh shows it only while the draft reports a failed save, starting with the first
        // Refresh.
        _failedRow = FailedRow(CheckInWords.SaveFailed);
        footer.Children.Add(_failedRow);
        // Cancel closes without saving or touching the draft.
        Button cancel = Kit.Secondary(CheckInWords.Cancel, (_, _) => _close()); cancel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(cancel, 1);
        footer.Children.Add(cancel);
        // The button and Enter both go through Save.
        _saveButton = Kit.Primary(CheckInWords.Save, (_, _) => Save()); _saveButton.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_saveButton, 2);
        footer.Children.Add(_saveButton);
        Grid.SetRow(footer, 2);
        sheet.Children.Add(footer);
        return sheet;
    }

    /// <summary>A failure notice, announced assertively with its full text.</summary>
    private static FrameworkElement FailedRow(string text)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        FrameworkElement glyph = Art.GlyphOf(["M10.3 4.6a2 2 0 0 1 3.4 0l7 12.2a2 2 0 0 1-1.7 3H5a2 2 0 0 1-1.7-3z", "M12 9.8v4M12 16.8v.2"], 18, 2.2, JourneyColors.B("SXCoralInkBrush"));
        glyph.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(glyph);
        TextBlock line = SheetKit.Words(text, 14, FontWeights.ExtraBold, "SXCoralInkBrush", false);
        line.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(line);
        // The name gives a screen reader the full message; Assertive asks for it to be announced
        // at once when it appears.
        AutomationProperties.SetName(row, text);
        AutomationProperties.SetLiveSetting(row, AutomationLiveSetting.Assertive);
        return row;
    }

    /// <summary>
    /// Builds the tile for mood i: an ember face over the mood's name inside a bordered face whose
    /// colours Refresh sets; returns the parts Refresh repaints.
    /// </summary>
    private (Button Button, Border Face, TextBlock Name) MoodTile(int i)
    {
        StackPanel art = new() { Spacing = 4, Padding = new Thickness(0, 10, 0, 9) };
        EmberView face = new(32.74074074074074, CheckInWords.MoodFaces[i], EmberStage.Bonfire, EmberPose.Idle, EmberWear.None, false, 1, true) { HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
        Grid emberSpot = new() { Height = 34 };
        emberSpot.Children.Add(face);
        art.Children.Add(emberSpot);
        TextBlock name = SheetKit.Centered(SheetKit.Words(CheckInWords.Moods[i], 13, FontWeights.Black, "SXText3Brush", false));
        // NoWrap with a fixed height keeps every tile the same size whatever the name's length.
        name.TextWrapping = TextWrapping.NoWrap;
        name.Height = 23; name.Padding = new Thickness(2, 0, 2, 0);
        art.Children.Add(name);
        Border tile = new() { CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1.5), Child = art };
        // The button stretches so the tiles share the row evenly.
        Button b = Art.Pressable(tile, () =>
        {
            // The draft decides what pressing mood i does to the chosen mood; all tiles then
            // repaint from it.
            _draft.PressMood(i);
            Refresh(noteChanged: false);
        }, CheckInWords.Moods[i]);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Hover outlines an unchosen face lightly; leaving repaints the tiles from the chosen mood.
        b.PointerEntered += (_, _) => { if (_draft.Mood != i) tile.BorderBrush = JourneyColors.P(0xA08CF3, 0.5); };
        // Refreshing on exit restores the right border whether or not the tile is chosen.
        b.PointerExited += (_, _) => Refresh(noteChanged: false);
        return (b, tile, name);
    }

    /// <summary>One stepper key, a quiet circle with a pure glyph. The icon is redrawn by <see cref="LookStep"/>.</summary>
    private Button StepKey(string path, string name, int by)
    {
        Grid key = new() { Width = 34, Height = 34 };
        key.Children.Add(new Ellipse { Fill = JourneyColors.B("SXSunkBrush"), Stroke = JourneyColors.B("SXLineBrush"), StrokeThickness = 1 });
        Grid icon = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        key.Children.Add(icon);
        Button b = Art.Pressable(key, () =>
        {
            _draft.StepUrges(by);
            Refresh(noteChanged: false);
        }, name);
        b.VerticalAlignment = VerticalAlignment.Center;
        // LookStep casts Tag back to this exact (Grid, string) tuple, so the key's Tag must not be
        // replaced.
        b.Tag = (icon, path);
        ToolTipService.SetToolTip(b, name);
        return b;
    }

    /// <summary>
    /// Sets the key's enabled state and replaces its glyph with one drawn in the matching brush.
    /// </summary>
    private static void LookStep(Button key, bool enabled)
    {
        key.IsEnabled = enabled;
        (Grid icon, string path) = ((Grid, string))key.Tag;
        icon.Children.Clear();
        icon.Children.Add(Art.GlyphOf([path], 14, 2.6, JourneyColors.B(enabled ? "SXTextBrush" : "SXDisabledBrush")));
    }

    /// <summary>A fresh pick redraws the note area; the newly chosen card celebrates.</summary>
    private void Pick(bool clean)
    {
        // The draft reports whether the pick changed the answer; that decides whether the note
        // area is rebuilt.
        bool fresh = _draft.Pick(clean);
        Refresh(noteChanged: fresh, motion: true);
    }

    // ---- state ----

    private readonly CheckInDraft _draft;

    /// <summary>
    /// Asks the host only once there is an answer; any exception from the callback counts as not a
    /// new slip, so the save title can always be drawn.
    /// </summary>
    private bool NewSlip
    {
        // The same host callback is passed to the draft at save time, so the title and the saved
        // result ask the same question.
        get { try { return _draft.Answered && _isNewSlip(_draft.Answer); } catch { return false; } }
    }

    private void Refresh(bool noteChanged = true, bool motion = false)
    {
        // Syncing the box first means a DrawNote below puts the current text into the new box.
        if (_noteBox != null) _draft.SetNote(_noteBox.Text);
        bool answered = _draft.Answered;
        // Each card learns whether it is the chosen one; Answer.Set celebrates only a card that
        // was not picked before, and only when motion is asked.
        _cleanCard.Set(_draft.Clean == true, motion);
        _slipCard.Set(_draft.Clean == false, motion);

        // The hint fades out once answered (no layout shift).
        _noWrong.Opacity = answered ? 0 : 1;
        // The hidden hint goes silent with it, so a screen reader does not read it.
        AutomationProperties.SetAccessibilityView(_noWrong, answered ? AccessibilityView.Raw : AccessibilityView.Content);
        // Details stay visible but faint and ignore the pointer until answered; the tiles' tab
        // stops below follow the same rule.
        _details.Opacity = answered ? 1 : 0.35;
        _details.IsHitTestVisible = answered;

        for (int i = 0; i < _moodTiles.Count; i++)
        {
            bool on = _draft.Mood == i;
            (Button button, Border face, TextBlock text) = _moodTiles[i];
            face.Background = JourneyColors.B(on ? "SXBrandWashBrush" : "SXSurfaceBrush");
            face.BorderBrush = on ? JourneyColors.P(0xA08CF3, 1) : JourneyColors.B("SXLineBrush");
            text.Foreground = JourneyColors.B(on ? "SXBrandInkBrush" : "SXText3Brush");
            button.IsTabStop = answered;
            // The chosen tile reports the localized Selected status; the others report an empty
            // status.
            AutomationProperties.SetItemStatus(button, on ? Lang.T("Selected") : "");
        }

        _urgesCount.Text = CheckInWords.UrgesShown(_draft.Urges);
        // The line depends on both the count and whether the answer is a slip.
        _urgesLine.Text = CheckInWords.UrgesLine(_draft.Urges, _draft.Clean == false);
        // The keys stay disabled until an answer is picked, and at either end of the range the
        // draft allows.
        LookStep(_fewer, answered && _draft.CanFewer);
        LookStep(_more, answered && _draft.CanMore);
        // Each name joins the key's action, the urges label and the count on screen, since the
        // number itself is hidden from automation.
        AutomationProperties.SetName(_fewer, $"{CheckInWords.Fewer}, {CheckInWords.Urges} {_urgesCount.Text}");
        AutomationProperties.SetName(_more, $"{CheckInWords.More}, {CheckInWords.Urges} {_urgesCount.Text}");

        if (noteChanged) DrawNote(); // not on every refresh, or the text box would lose its focus
        _failedRow.Visibility = _draft.Failed ? Visibility.Visible : Visibility.Collapsed;
        // Save stays off until an answer is picked and again once the draft is saved.
        _saveButton.IsEnabled = answered && !_draft.Saved;
        // The title comes from the draft and changes with whether the answer counts as a new slip.
        _saveButton.Content = _draft.SaveTitle(NewSlip);
    }

    /// <summary>
    /// Rebuilds the note area from scratch: a slip shows the encouraging notice with no note box;
    /// any other state, clean or not yet answered, shows the note box filled from the draft.
    /// </summary>
    private void DrawNote()
    {
        _noteRoom.Children.Clear();
        // Cleared first, so nothing goes on reading a box that is no longer on screen.
        _noteBox = null;
        if (_draft.Clean == false)
        {
            Grid notice = new()
            {
                ColumnSpacing = 12,
                Padding = new Thickness(14, 12, 14, 12),
                CornerRadius = new CornerRadius(20),
                Background = JourneyColors.B("SXBrandWashBrush"),
                VerticalAlignment = VerticalAlignment.Top,
            };
            notice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            notice.ColumnDefinitions.Add(new ColumnDefinition());
            Grid emberFrame = new() { Width = 52, Height = 52, CornerRadius = new CornerRadius(16), Background = JourneyColors.B("SXBrandTintBrush"), VerticalAlignment = VerticalAlignment.Center };
            EmberView emberCheer = new(46, EmberMood.Hopeful, _stage, EmberPose.Idle, EmberWear.None, false, 1, false) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            emberFrame.Children.Add(emberCheer);
            // The clip keeps the 46-unit ember inside the 52 by 52 frame.
            emberFrame.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Rect(0, 0, 52, 52) };
            notice.Children.Add(emberFrame);
            StackPanel noticeWords = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            noticeWords.Children.Add(SheetKit.Words(CheckInWords.SlipTitle, 15, FontWeights.Black, "SXTextBrush", true));
            TextBlock noticeLine = SheetKit.Words(CheckInWords.SlipLine, 14, FontWeights.Bold, "SXText2Brush", true);
            noticeLine.LineHeight = 20; // wording rarely breaks, but when it does the lines sit close
            noticeWords.Children.Add(noticeLine);
            Grid.SetColumn(noticeWords, 1);
            notice.Children.Add(noticeWords);
            // The notice is read as one name, title first and then the line.
            AutomationProperties.SetName(notice, CheckInWords.SlipTitle + " " + CheckInWords.SlipLine);
            _noteRoom.Children.Add(notice);
        }
        else
        {
            StackPanel note = new() { Spacing = 8 };
            _noteBox = Kit.Field(new TextBox
            {
                Text = _draft.Note,
                PlaceholderText = CheckInWords.NotePrompt,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MaxLength = 500,
                MinHeight = 64,
                MaxHeight = 104, // longer text scrolls
                FontSize = 15,
            });
            // The scroll bar appears only when the text overflows.
            ScrollViewer.SetVerticalScrollBarVisibility(_noteBox, ScrollBarVisibility.Auto);
            AutomationProperties.SetName(_noteBox, Lang.T("Note, optional"));
            // Each edit goes to the draft, so switching to slip and back restores the text through
            // Text = _draft.Note.
            _noteBox.TextChanged += (_, _) => { if (_noteBox != null) _draft.SetNote(_noteBox.Text); }; // remembered for redraws
            note.Children.Add(_noteBox);
            StackPanel privacy = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            FrameworkElement padlock = Art.Glyph(TrailIcon.Lock, 13, 2.2, JourneyColors.B("SXText3Brush"));
            padlock.VerticalAlignment = VerticalAlignment.Center;
            privacy.Children.Add(padlock);
            TextBlock lockText = SheetKit.Words(CheckInWords.OnlyYou, 12.5, FontWeights.Bold, "SXText3Brush", false);
            lockText.VerticalAlignment = VerticalAlignment.Center;
            privacy.Children.Add(lockText);
            note.Children.Add(privacy);
            _noteRoom.Children.Add(note);
        }
    }

    /// <summary>
    /// One answer card, painted from its picked and hover state: an ellipse with a glyph, the
    /// answer words and a corner tick; pick runs on press.
    /// </summary>
    private sealed class Answer
    {
        private readonly bool _clean;
        private readonly Border _face;
        private readonly Ellipse _tile;
        private readonly Grid _glyphs;
        private readonly TextBlock _words;
        private readonly Grid _tick;
        /// <summary>
        /// _hop moves and squashes the glyph and _pop scales the tick; only Celebrate animates
        /// them.
        /// </summary>
        private readonly CompositeTransform _hop = new();
        private readonly CompositeTransform _pop = new();
        /// <summary>
        /// _picked comes from Set and _hover from the pointer; Look paints from both.
        /// </summary>
        private bool _picked, _hover;

        public Button Button { get; }

        public Answer(string text, bool clean, Action pick)
        {
            _clean = clean;
            Grid content = new() { ColumnSpacing = 14, Padding = new Thickness(18, 0, 18, 0), MinHeight = 92 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid glyph = new() { Width = 46, Height = 46, VerticalAlignment = VerticalAlignment.Center, RenderTransform = _hop, RenderTransformOrigin = new Point(.5, .5) };
            _tile = new Ellipse();
            glyph.Children.Add(_tile);
            _glyphs = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            glyph.Children.Add(_glyphs);
            content.Children.Add(glyph);
            _words = SheetKit.Words(text, 16.5, FontWeights.Black, "SXTextBrush", true);
            _words.VerticalAlignment = VerticalAlignment.Center;
            _words.Margin = new Thickness(0, 0, 30, 0); // clear of the tick, so the words never rest behind it
            Grid.SetColumn(_words, 1);
            content.Children.Add(_words);

            // The tick sits in the top corner and pops in when the card is picked.
            Grid tickFrame = new() { Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12), IsHitTestVisible = false };
            tickFrame.Children.Add(new Ellipse { Stroke = JourneyColors.P(0x8E8A9C, 0x6E6B78), StrokeThickness = 2 });
            _tick = new Grid { RenderTransform = _pop, RenderTransformOrigin = new Point(.5, .5) };
            _tick.Children.Add(new Ellipse { Fill = JourneyColors.P(Solid) });
            FrameworkElement check = Art.Glyph(TrailIcon.Check, 15, 3.2, OnSolid);
            check.HorizontalAlignment = HorizontalAlignment.Center;
            check.VerticalAlignment = VerticalAlignment.Center;
            _tick.Children.Add(check);
            tickFrame.Children.Add(_tick);

            Grid contentFrame = new();
            contentFrame.Children.Add(content);
            contentFrame.Children.Add(tickFrame);
            _face = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1.5), Child = contentFrame };
            Button = Art.Pressable(_face, pick, text);
            Button.HorizontalAlignment = HorizontalAlignment.Stretch;
            Button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // The hover outline leaves with the pointer, restoring whichever card is actually chosen.
            Button.PointerEntered += (_, _) => { _hover = true; Look(); };
            Button.PointerExited += (_, _) => { _hover = false; Look(); };
            // A press dims the face; HandledEventsToo covers a release Button would otherwise consume, clearing the dim.
            Button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => _face.Opacity = 0.85), true);
            Button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => _face.Opacity = 1d), true);
            // Losing capture also ends a press, so it undims the face too instead of leaving it at
            // 0.85.
            Button.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler((_, _) => _face.Opacity = 1d), true);
            Look();
        }

        /// <summary>
        /// Fill for the chosen card's ellipse, border and tick, one colour per card.
        /// </summary>
        private uint Solid => _clean ? 0x6A9E25u : 0xA08CF3u;
        /// <summary>
        /// Ink for glyphs drawn on that fill.
        /// </summary>
        private Brush OnSolid => _clean ? new SolidColorBrush(Colors.White) : JourneyColors.B("SXOnBrandBrush");

        public void Set(bool picked, bool motion)
        {
            // fresh is true only on the change from unpicked to picked; calling Set(true) twice
            // celebrates at most once.
            bool fresh = picked && !_picked;
            _picked = picked;
            Look();
            AutomationProperties.SetItemStatus(Button, picked ? Lang.T("Selected") : "");
            // With motion off or EmberView.ReduceMotion set, the tick simply appears.
            if (fresh && motion && !EmberView.ReduceMotion) Celebrate();
        }

        private void Look()
        {
            _face.Background = _picked ? (_clean ? JourneyColors.P(0xF3FAE6, 0x2A3A1A) : JourneyColors.B("SXBrandWashBrush")) : JourneyColors.B("SXSurfaceBrush");
            // When picked, the card's solid colour wins over hover; otherwise hover only changes
            // the border.
            _face.BorderBrush = _picked ? JourneyColors.P(Solid) : (_hover ? JourneyColors.P(0xA08CF3, 0.5) : JourneyColors.B("SXLineBrush"));
            _tile.Fill = _picked ? JourneyColors.P(Solid) : JourneyColors.B(_clean ? "SXLeafTintBrush" : "SXBrandTintBrush");
            Brush ink = _picked ? OnSolid : JourneyColors.B(_clean ? "SXLeafInkBrush" : "SXBrandInkBrush");
            // The glyph is rebuilt on every Look so it takes the current ink.
            _glyphs.Children.Clear();
            _glyphs.Children.Add(Art.GlyphOf(_clean ? LeafPaths : SproutPaths, 24, 2.4, ink));
            _words.Foreground = _picked ? JourneyColors.B(_clean ? "SXLeafInkBrush" : "SXBrandInkBrush") : JourneyColors.B("SXTextBrush");
            _tick.Visibility = _picked ? Visibility.Visible : Visibility.Collapsed;
            if (!_picked) _pop.ScaleX = _pop.ScaleY = 1;
        }

        private static readonly string[] LeafPaths = ["M5 19c0-8 5-13 14-14 0 9-5 14-13 14z", "M5 19c3-4 6-7 10-9"];
        private static readonly string[] SproutPaths = ["M12 21v-9", "M12 12c0-3.5-2.5-6-7-6 0 4 2.6 6 7 6z", "M12 14c0-4 2.6-7 7.5-7 0 4.6-2.8 7-7.5 7z"];

        private void Celebrate()
        {
            // A new storyboard for each celebration, aimed at this card's transforms and tick.
            Storyboard board = new();
            // Adds one key-framed animation of property on target; each key eases out
            // quadratically to its value at its time in milliseconds.
            static void Keys(DependencyObject target, string property, (double At, double Value)[] keys, ref Storyboard board)
            {
                DoubleAnimationUsingKeyFrames anim = new();
                foreach ((double at, double value) in keys)
                    anim.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(at), Value = value, EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
                Storyboard.SetTarget(anim, target);
                Storyboard.SetTargetProperty(anim, property);
                board.Children.Add(anim);
            }
            // The glyph rises 14 units by 245 ms, lands at 455 ms and rests until 700 ms,
            // stretching then squashing on the way.
            Keys(_hop, "TranslateY", [(0, 0), (245, -14), (455, 0), (700, 0)], ref board);
            Keys(_hop, "ScaleX", [(0, 1), (245, .97), (455, 1.04), (700, 1)], ref board);
            Keys(_hop, "ScaleY", [(0, 1), (245, 1.03), (455, .96), (700, 1)], ref board);
            // The tick grows from 0.4 to 1.12 by 252 ms and settles at 1 by 420 ms, fading in over
            // the first 252 ms.
            Keys(_pop, "ScaleX", [(0, .4), (252, 1.12), (420, 1)], ref board);
            Keys(_pop, "ScaleY", [(0, .4), (252, 1.12), (420, 1)], ref board);
            Keys(_tick, "Opacity", [(0, 0), (252, 1)], ref board);
            board.Begin();
        }
    }
}
