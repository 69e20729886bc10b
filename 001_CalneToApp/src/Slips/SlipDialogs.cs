/*
 * Builds the sheets for logging or editing a slip, confirming its deletion and asking whether to
 * reset the streak. Form, Delete and Reset each pass their content and buttons to a shared
 * builder, which stacks a heading, an optional line and the content above a right-aligned button
 * row. Field and Dress give text boxes and date or time pickers the same sunk, rounded, bold look.
 * In Form, a clamp step runs after every date or time change so the chosen moment is never later
 * than SlipTrackerLogic allows, and a one-shot flag lets the save button and Ctrl+Enter share one
 * save action.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.Core.Journey;
using CalneTo.Core.Slips;
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.App.Today;
using Windows.Foundation;
using Windows.System;

namespace CalneTo.App.Slips;

/// <summary>The slip sheets.</summary>
static class SlipDialogs
{
	const double FieldHeight = 48;

	/// <summary>
	/// Wraps the text and buttons in a JourneySheet. The close action is also given to the sheet,
	/// so dismissing the sheet and pressing the cancel button run the same code. The body has no
	/// bottom padding because the button row below adds its own 24 margin.
	/// </summary>
	static FrameworkElement Dialog(string title, string? line,
		UIElement? content, double width, Action close, params Button[] buttons)
	{
		var body = new StackPanel { Spacing = 16, Padding = new(24, 24, 24, 0) };
		var texts = new StackPanel { Spacing = 8 };
		var head = Kit.Text(title, "SXTitle", "SXTextBrush");
		// Marks the title as a level-one heading, so screen readers can jump straight to it.
		AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level1);
		texts.Children.Add(head);
		if (line != null) texts.Children.Add(Kit.Text(line, "SXBody", "SXText2Brush"));
		body.Children.Add(texts);
		if (content != null) body.Children.Add(content);

		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal, Spacing = 12,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new(24, 24, 24, 24),
		};
		// Buttons appear left to right in the order given, so callers pass the secondary button
		// first and the main action last.
		foreach (var button in buttons) row.Children.Add(button);

		var column = new StackPanel();
		column.Children.Add(body);
		column.Children.Add(row);
		return new JourneySheet(column, close, width, null, Theme.Get("SXSurfaceBrush"), null, title, true, true, null);
	}

	static Button Small(string text, ShopKit.Look look, Action action, string? glyph = null)
		=> ShopKit.Sx(text, look, action, true, true, glyph, false);

	/// <summary>A text field, dressed in the app's look.</summary>
	static TextBox Field(string text, string hint, string name, bool lines)
	{
		// The lines flag switches between a single-line field with no wrap and no height cap, and
		// a notes box that wraps, accepts Return, and grows from 92 to at most 150 pixels.
		var box = Kit.Field(new TextBox
		{
			Text = text, PlaceholderText = hint,
			FontSize = 17, FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXTextFont"],
			FontWeight = FontWeights.Bold,
			Padding = new(12, 10, 12, 10), CornerRadius = new(14),
			Background = Theme.Get("SXSunkBrush"),
			BorderBrush = Theme.Get("SXLineBrush"), BorderThickness = new(1.5),
			TextWrapping = lines ? TextWrapping.Wrap : TextWrapping.NoWrap,
			AcceptsReturn = lines, MinHeight = lines ? 92 : 0,
			MaxHeight = lines ? 150 : double.PositiveInfinity,
		}, Theme.Get("SXSunkBrush"));
		// Overrides the TextBox's pointer-over and focused theme resources, so hovering keeps the
		// sunk background and focus shows the brand-colored border at the same 1.5 thickness.
		Kit.State(box, "TextControlBackgroundPointerOver", Theme.Get("SXSunkBrush"));
		Kit.State(box, "TextControlBorderBrushFocused", Theme.Get("SXBrandBrush"));
		Kit.State(box, "TextControlBorderBrushPointerOver", Theme.Get("SXLineBrush"));
		Kit.State(box, "TextControlBorderThemeThicknessFocused", new Thickness(1.5));
		Kit.State(box, "TextControlForegroundFocused", Theme.Get("SXTextBrush"));
		Kit.State(box, "TextControlForegroundPointerOver", Theme.Get("SXTextBrush"));
		AutomationProperties.SetName(box, name);
		return box;
	}

	/// <summary>The date and time pickers, dressed the same as the other fields.</summary>
	static void Dress(Control picker)
	{
		picker.Background = Theme.Get("SXSunkBrush");
		picker.BorderBrush = Theme.Get("SXLineBrush");
		picker.BorderThickness = new(1.5);
		picker.CornerRadius = new(14);
		picker.FontSize = 17;
		picker.FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXTextFont"];
		picker.FontWeight = FontWeights.Bold;
		picker.Foreground = Theme.Get("SXTextBrush");
		// One list holds keys for both CalendarDatePicker and TimePicker, so the same helper
		// serves both controls; keys that one control does not use have no effect on it.
		foreach (var key in new[]
		{
			"CalendarDatePickerBackgroundPointerOver", "CalendarDatePickerBackgroundPressed", "CalendarDatePickerBackgroundFocused",
			"TimePickerButtonBackgroundPointerOver", "TimePickerButtonBackgroundPressed", "TimePickerButtonBackgroundFocused",
		})
			picker.Resources[key] = Theme.Get("SXSunkBrush");
		foreach (var key in new[]
		{
			"CalendarDatePickerBorderBrushPointerOver", "CalendarDatePickerBorderBrushPressed",
			"TimePickerButtonBorderBrushPointerOver", "TimePickerButtonBorderBrushPressed",
		})
			picker.Resources[key] = Theme.Get("SXBrandBrush");
		foreach (var key in new[]
		{
			"CalendarDatePickerTextForeground", "CalendarDatePickerTextForegroundSelected",
			"TimePickerButtonForeground", "TimePickerButtonForegroundPointerOver", "TimePickerButtonForegroundPressed",
		})
			picker.Resources[key] = Theme.Get("SXTextBrush");
	}

	/// <summary>Log or edit a slip: when, trigger, notes.</summary>
	public static FrameworkElement Form(string title, string? line, string button,
		Slip? initial, Action<DateTimeOffset, string, string> onSave, Action onCancel)
	{
		// An existing slip stores Unix milliseconds. These are converted to local time, so the
		// pickers show the slip in the user's own zone. A new slip starts at the current moment.
		var at = initial == null ? DateTimeOffset.Now
			: DateTimeOffset.FromUnixTimeMilliseconds(initial.AtMs).ToLocalTime();
		var body = new StackPanel { Spacing = 8 };

		body.Children.Add(Kit.Text(SlipWords.When.ToUpperInvariant(), "SXOverline", "SXText2Brush"));
		var when = new Grid { ColumnSpacing = 10, Margin = new(0, 0, 0, 8) };
		when.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
		when.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// The star column gives the date picker the spare width, and the auto column sizes the
		// time picker to its content. MaxDate stops any later day from being chosen.
		var day = new CalendarDatePicker
		{
			Date = at.Date, MaxDate = DateTime.Now.Date,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Center,
			IsTodayHighlighted = true,
			DateFormat = "{month.abbreviated} {day.integer}, {year.full}",
			Height = FieldHeight,
		};
		Dress(day);
		AutomationProperties.SetName(day, SlipWords.When);
		when.Children.Add(day);
		var time = new TimePicker
		{
			Time = new(at.Hour, at.Minute, 0),
			HorizontalAlignment = HorizontalAlignment.Stretch,
			VerticalAlignment = VerticalAlignment.Center,
			MinWidth = 0,
		};
		Dress(time);
		// Unlike the date picker, the time picker gets no Height. Its inner padding is set
		// instead.
		time.Resources["TimePickerHostPadding"] = new Thickness(0, 12, 0, 13);
		AutomationProperties.SetName(time, SlipWords.When);
		Grid.SetColumn(time, 1);
		when.Children.Add(time);
		body.Children.Add(when);

		void clamp()
		{
			// A cleared date counts as today here, matching the fallback used when saving.
			var picked = day.Date?.Date ?? DateTime.Now.Date;
			var limit = SlipTrackerLogic.LatestTime(picked, DateTimeOffset.Now, TimeZoneInfo.Local);
			// LatestTime may return null, which leaves any time allowed. When it returns a limit,
			// for example 14:30 on today's date, a picked 16:00 is pulled back to 14:30.
			if (limit is { } latest && time.Time > latest) time.Time = latest;
		}
		// Today keeps the future out of reach.
		day.DateChanged += (_, _) => { day.Date ??= at.Date; clamp(); };
		time.TimeChanged += (_, _) => clamp();

		body.Children.Add(Kit.Text(SlipWords.Triggered, "SXLabel", "SXText2Brush"));
		var trigger = Field(initial?.Trigger ?? "", SlipWords.TriggerHint, SlipWords.Triggered, false);
		body.Children.Add(trigger);

		var notesLabel = Kit.Text(SlipWords.NotesLabel, "SXLabel", "SXText2Brush");
		notesLabel.Margin = new(0, 8, 0, 0);
		body.Children.Add(notesLabel);
		var notes = Field(initial?.Notes ?? "", SlipWords.NotesHint, SlipWords.NotesLabel, true);
		body.Children.Add(notes);

		// The button and Ctrl+Enter can both fire; the slip is saved only once.
		bool saved = false;
		Action save = () =>
		{
			if (saved) return;
			// The flag is never reset, so this sheet calls onSave at most once, even after
			// repeated clicks.
			saved = true;
			// The field texts are passed to onSave exactly as typed.
			var moment = SlipTrackerLogic.Moment(day.Date?.Date ?? DateTime.Now.Date, time.Time,
				DateTimeOffset.Now, TimeZoneInfo.Local);
			onSave(moment, trigger.Text, notes.Text);
		};
		// Enter in the trigger field moves on to the notes.
		trigger.KeyDown += (_, e) =>
		{
			if (e.Key != VirtualKey.Enter) return;
			// Marking Enter handled keeps the single-line trigger field from passing the key on.
			// Focus then moves forward, as Tab would.
			e.Handled = true;
			notes.Focus(FocusState.Keyboard);
		};
		var confirm = Small(button, ShopKit.Look.Primary, save);
		ToolTipService.SetToolTip(confirm, button + " (Ctrl+Enter)");
		var sheet = Dialog(title, line, body, 520, onCancel, Small(SlipWords.Cancel,
			ShopKit.Look.Secondary, onCancel), confirm);
		// The accelerator sits on the whole sheet, so Ctrl+Enter saves from any field, including
		// the multi-line notes box where Enter alone adds a new line.
		var accelerator = new KeyboardAccelerator { Key = VirtualKey.Enter, Modifiers = VirtualKeyModifiers.Control };
		accelerator.Invoked += (_, e) => { e.Handled = true; save(); };
		sheet.KeyboardAccelerators.Add(accelerator);
		// Focus waits for Loaded, because the field cannot take focus before it is in the visual
		// tree.
		sheet.Loaded += (_, _) => trigger.Focus(FocusState.Programmatic);
		return sheet;
	}

	/// <summary>Delete a slip.</summary>
	public static FrameworkElement Delete(Action delete, Action cancel)
		=> Dialog(SlipWords.DeleteTitle, SlipWords.DeleteLine, null, 420, cancel,
			Small(SlipWords.Cancel, ShopKit.Look.Secondary, cancel),
			Small(SlipWords.Delete, ShopKit.Look.Danger, delete, glyph: "\uE74D"));

	/// <summary>Reset the streak too, with Ember sitting beside the dialog.</summary>
	public static FrameworkElement Reset(int day, Action reset, Action keep)
	{
		// The companion is sized and staged by the streak day count passed in, and sits at rest
		// beside the question.
		var ember = new EmberView(124, EmberMood.Calm, EmberStages.ForDay(day),
			EmberPose.Idle, EmberWear.None, false, 1, false);
		// Keep doubles as the close action, so dismissing the sheet without choosing leaves the
		// streak untouched.
		return SideDialog.Build(SlipWords.ResetTitle, SlipWords.ResetLine(day),
			SideDialog.EmberGlow(160, ember), null, keep, 640, 200,
			ShopKit.Sx(SlipWords.ResetKeep, ShopKit.Look.Secondary, keep, false, true, null, true),
			ShopKit.Sx(SlipWords.ResetConfirm, ShopKit.Look.Primary, reset, false, true, null, true));
	}
}
