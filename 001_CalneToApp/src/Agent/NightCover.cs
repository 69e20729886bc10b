/*
 * Turns enforced rest into one cover window per display and reports the user's choices through two
 * events. CloseApp fires for the close button, for Enter, and for any close that Hide did not
 * start. Help fires for the help button. Show remembers the covered process and reason, so a
 * repeat call only re-raises the windows. Only Hide really closes them: _letGo is true around its
 * closes, so the Closing handlers let those through.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalneTo.App.Shell;
using CalneTo.Core.Guard;
using CalneTo.Core.Languages;
using Windows.System;

namespace CalneTo.App.Agent;

// A rest cover: one topmost window on every display, kept out of the task switcher.
// Closing it from outside asks to close the covered app instead; only Hide lets it go.
internal sealed class NightCover
{
	private static readonly Windows.UI.Color Page = Windows.UI.Color.FromArgb(0xFF, 0x1c, 0x1c, 0x1f);
	private static readonly Windows.UI.Color Wash = Windows.UI.Color.FromArgb(0xFF, 0x2b, 0x27, 0x40);
	private static readonly Windows.UI.Color Text = Windows.UI.Color.FromArgb(0xFF, 0xed, 0xeb, 0xf2);
	private static readonly Windows.UI.Color Text2 = Windows.UI.Color.FromArgb(0xFF, 0xc0, 0xbd, 0xcb);
	private static readonly Windows.UI.Color TagTint = Windows.UI.Color.FromArgb(0xFF, 0x30, 0x2a, 0x4b);
	private static readonly Windows.UI.Color TagInk = Windows.UI.Color.FromArgb(0xFF, 0xc8, 0xbb, 0xff);

	/// <summary>
	/// Every live cover window. A non-empty list is what Showing means.
	/// </summary>
	private readonly List<Window> _windows = [];
	/// <summary>
	/// The primary display's cover, or the last cover when no display is primary. It gets
	/// activation and keyboard focus.
	/// </summary>
	private Window? _main;
	private bool _letGo;   // set before closing our own cover windows

	public event Action? CloseApp;
	public event Action? Help;

	public bool Showing => _windows.Count > 0;
	/// <summary>
	/// 0 and null whenever no cover is up, because Hide resets both.
	/// </summary>
	public uint Covered { get; private set; }
	public RestReason? Reason { get; private set; }

	// One full-screen cover per display; the same process and reason again only raises it.
	public void Show(uint process, RestReason reason)
	{
		// Calling Show(42, r) twice raises the covers on the second call. Any other process or
		// reason tears every cover down and rebuilds them.
		if (Showing && Covered == process && Reason == reason) { Raise(); return; }

		Hide();
		Covered = process;
		Reason = reason;

		var displays = AgentNative.Displays();
		// With no displays reported, one 1920×1080 primary display at the origin is covered.
		if (displays.Count == 0) displays.Add(new AgentNative.Display(0, 0, 1920, 1080, true));
		Window? main = null;
		foreach (var display in displays)
		{
			// A XAML element can have only one parent, so each display gets its own face tree with
			// its own buttons.
			var window = new Window { Content = Face(reason), Title = "CalneTo" };
			var app = window.AppWindow;
			app.IsShownInSwitchers = false;
			AgentFrame.Keep(window, false);  // square corners: the cover fills the display
			if (app.Presenter is OverlappedPresenter p) p.IsAlwaysOnTop = true;
			app.MoveAndResize(new Windows.Graphics.RectInt32(display.X, display.Y, display.Width, display.Height));

			// Closing the cover from outside (Alt+F4) asks to close the app instead
			app.Closing += (_, e) =>
			{
				// While _letGo is false the close is cancelled, so the covers stay up. If nobody
				// subscribes to CloseApp, an outside close then does nothing.
				if (_letGo) return;
				e.Cancel = true;
				CloseApp?.Invoke();
			};
			_windows.Add(window);
			// Other displays' covers are shown without activation. The primary cover is activated
			// after the loop, so only one window takes focus.
			if (display.Primary) main = window; else app.Show(false);
		}
		_main = main ?? _windows.LastOrDefault();
		_main?.Activate();   // the face + keyboard: Enter closes the app, Escape does nothing
	}

	// Bring every cover back to the top.
	public void Raise()
	{
		foreach (var window in _windows)
			if (window.AppWindow.Presenter is OverlappedPresenter p)
			{
				// Turning topmost off and back on re-applies it, placing each cover above windows
				// that went topmost since it was shown.
				p.IsAlwaysOnTop = false;
				p.IsAlwaysOnTop = true;
			}
		_main?.Activate();
	}

	public void Hide()
	{
		// Set only while this loop closes the covers, so every Closing handler lets its window go.
		// It is reset before the fields so the next Show starts with closes blocked.
		_letGo = true;
		foreach (var window in _windows) window.Close();
		_windows.Clear();
		_main = null;
		_letGo = false;
		Covered = 0;
		Reason = null;
	}

	private UIElement Face(RestReason reason)
	{
		var root = new Grid { RequestedTheme = ElementTheme.Dark };
		root.Background = new LinearGradientBrush
		{
			StartPoint = new Windows.Foundation.Point(0.5, 0),
			EndPoint = new Windows.Foundation.Point(0.5, 1),
			GradientStops =
			{
				new GradientStop { Color = Wash, Offset = 0 },
				new GradientStop { Color = Page, Offset = 0.75 },
			},
		};

		var image = new Microsoft.UI.Xaml.Controls.Image
		{
			Source = new BitmapImage(new Uri("ms-appx:///Assets/Ember/EmberStage2.png")),
			Width = 150,
			Height = 150,
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);

		var stack = new StackPanel
		{
			Spacing = 14,
			MaxWidth = 520,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		stack.Children.Add(image);
		// The reason's holder first, when it has one
		var holder = RestWords.Holder(reason.Kind);
		// A kind with no holder gets no tag.
		if (holder is not null) stack.Children.Add(Tag(holder, reason.Kind));
		var title = Kit.Fredoka(RestWords.Title(reason.Kind), 34, "SXTextBrush");
		title.Foreground = new SolidColorBrush(Text);
		title.HorizontalAlignment = HorizontalAlignment.Center;
		title.TextAlignment = TextAlignment.Center;
		stack.Children.Add(title);
		var line = Kit.Nunito(RestWords.Line(reason), 17, FontWeights.Bold, "SXText2Brush", wrap: true);
		line.Foreground = new SolidColorBrush(Text2);
		line.TextAlignment = TextAlignment.Center;
		line.HorizontalAlignment = HorizontalAlignment.Center;
		stack.Children.Add(line);

		var close = Kit.Primary(Lang.T("Close the app"), (_, _) => CloseApp?.Invoke());
		var help = Kit.Secondary(Lang.T("I need help"), (_, _) => Help?.Invoke());
		// Both share one minimum width, so the pair reads as one stack.
		close.MinWidth = help.MinWidth = 220;
		close.HorizontalAlignment = help.HorizontalAlignment = HorizontalAlignment.Center;
		var buttons = new StackPanel
		{
			Spacing = 10,
			Margin = new Thickness(0, 14, 0, 0),
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		buttons.Children.Add(close);
		buttons.Children.Add(help);
		stack.Children.Add(buttons);

		root.Children.Add(stack);
		root.KeyDown += (_, e) =>
		{
			// Enter closes the app; Escape does nothing.
			if (e.Key == VirtualKey.Enter && e.OriginalSource is not Button) { e.Handled = true; CloseApp?.Invoke(); }
		};
		// Focus starts on the close button, so keyboard use begins at the main choice.
		root.Loaded += (_, _) => close.Focus(FocusState.Programmatic);
		return root;
	}

	// The reason's holder as a tag: an icon and the holder's word.
	private static Border Tag(string holder, RestKind kind)
	{
		// Two kinds get their own icon. Every other kind shares the last glyph.
		var glyph = kind switch
		{
			RestKind.Sleep => "\uE708",
			RestKind.NewApp => "\uE710",
			_ => "\uE916",
		};
		var icon = new FontIcon { Glyph = glyph, FontSize = 14, Foreground = new SolidColorBrush(TagInk) };
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		row.Children.Add(icon);
		var text = Kit.Nunito(holder, 14, FontWeights.ExtraBold, "SXTextBrush");
		text.Foreground = new SolidColorBrush(TagInk);
		row.Children.Add(text);
		return new Border
		{
			Child = row,
			Background = new SolidColorBrush(TagTint),
			CornerRadius = new CornerRadius(999),
			Padding = new Thickness(14, 6, 14, 6),
			HorizontalAlignment = HorizontalAlignment.Center,
		};
	}
}
