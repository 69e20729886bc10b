/*
 * Shows a short limit warning in its own window, raised above other windows and sized from logical
 * pixels to the window's DPI. Show always hides any earlier warning first, then builds the face,
 * places the window and starts a one-shot timer. The close button, Escape and the timer all end in
 * Hide. _window is the state that Showing reports, and the window's Closed handler also clears it.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalneTo.App.Shell;
using CalneTo.Core.Languages;
using Windows.System;
using WinRT.Interop;

namespace CalneTo.App.Agent;

// A small always-on-top heads-up in the primary screen's bottom-right corner, kept out of
// the task switcher; it hides itself after a short while.
internal sealed class HeadsUp
{
	private const double Width = 380;
	private const double Height = 96;   // logical px
	private const double Margin = 16;
	/// <summary>
	/// How long a warning stays up before the timer calls Hide. Each Show starts a fresh timer, so
	/// the full time counts again from the newest warning.
	/// </summary>
	private static readonly TimeSpan Shown = TimeSpan.FromSeconds(10);

	private static readonly Windows.UI.Color Page = Windows.UI.Color.FromArgb(0xFF, 0x26, 0x24, 0x2c);
	private static readonly Windows.UI.Color Line = Windows.UI.Color.FromArgb(0xFF, 0x3a, 0x36, 0x48);
	private static readonly Windows.UI.Color Text = Windows.UI.Color.FromArgb(0xFF, 0xed, 0xeb, 0xf2);
	private static readonly Windows.UI.Color Text2 = Windows.UI.Color.FromArgb(0xFF, 0xc0, 0xbd, 0xcb);

	/// <summary>
	/// Non-null exactly while a warning is up.
	/// </summary>
	private Window? _window;
	private DispatcherQueueTimer? _timer;

	public bool Showing => _window is not null;

	public void Show()
	{
		// Hide stops the old timer and closes the old window, so a second Show replaces the
		// warning and never stacks two.
		Hide();
		var window = new Window { Content = Face(), Title = "CalneTo" };
		var app = window.AppWindow;
		app.IsShownInSwitchers = false;
		AgentFrame.Keep(window, true);
		if (app.Presenter is OverlappedPresenter p) p.IsAlwaysOnTop = true;

		// bottom-right of the primary work area; the logical sizes scale to the window's DPI
		var hwnd = WindowNative.GetWindowHandle(window);
		var scale = AgentNative.Scale(hwnd);
		// Falls back to a 1920×1040 area at the origin when no work area is reported. At scale 1.5
		// the window is 570×144 with a 24 margin, so it lands at (1326, 872).
		var screen = AgentNative.PrimaryWorkArea() ?? new AgentNative.Display(0, 0, 1920, 1040, true);
		var w = (int)Math.Round(Width * scale);
		var h = (int)Math.Round(Height * scale);
		var margin = (int)Math.Round(Margin * scale);
		app.MoveAndResize(new Windows.Graphics.RectInt32(
			screen.X + screen.Width - w - margin, screen.Y + screen.Height - h - margin, w, h));

		// The identity check lets only this window clear the field. Hide nulls _window before it
		// closes the window, so that close leaves state alone, and a late Closed from an older
		// warning cannot erase a newer one.
		window.Closed += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
		_window = window;
		app.Show(false);

		// The timer uses the calling thread's dispatcher queue, so Show must run on a UI thread.
		// The tick runs there too, which is where Hide may touch the window.
		_timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
		_timer.Interval = Shown;
		_timer.IsRepeating = false;
		_timer.Tick += (_, _) => Hide();
		_timer.Start();
	}

	public void Hide()
	{
		_timer?.Stop();
		_timer = null;
		var window = _window;
		// The field is cleared before Close so the Closed handler sees a different window. With
		// nothing shown, both steps do nothing.
		_window = null;
		window?.Close();
	}

	private UIElement Face()
	{
		var root = new Grid
		{
			RequestedTheme = ElementTheme.Dark,
			Background = new SolidColorBrush(Page),
			BorderBrush = new SolidColorBrush(Line),
			BorderThickness = new Thickness(1),
			Padding = new Thickness(16, 14, 10, 14),
			ColumnSpacing = 14,
		};
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var image = new Microsoft.UI.Xaml.Controls.Image
		{
			Source = new BitmapImage(new Uri("ms-appx:///Assets/Ember/EmberStage2.png")),
			Width = 48,
			Height = 48,
			VerticalAlignment = VerticalAlignment.Center,
		};
		// Screen readers skip the picture, because the root's name already carries the whole
		// message.
		AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
		root.Children.Add(image);

		var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
		var title = Kit.Fredoka(global::CalneTo.Core.Guard.LimitWarning.Title, 19, "SXTextBrush");
		title.Foreground = new SolidColorBrush(Text);
		text.Children.Add(title);
		var body = Kit.Nunito(global::CalneTo.Core.Guard.LimitWarning.Body, 13, FontWeights.Bold, "SXText2Brush",
			wrap: true);
		body.Foreground = new SolidColorBrush(Text2);
		text.Children.Add(body);
		Grid.SetColumn(text, 1);
		root.Children.Add(text);

		var close = new Button
		{
			Width = 28, Height = 28, Padding = new Thickness(0), CornerRadius = new CornerRadius(14),
			Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
			VerticalAlignment = VerticalAlignment.Top,
			Content = new FontIcon { Glyph = "\uE711", FontSize = 10,  // Close
				Foreground = new SolidColorBrush(Text2) },
		};
		AutomationProperties.SetName(close, Lang.T("Close"));
		ToolTipService.SetToolTip(close, Lang.T("Close"));
		close.Click += (_, _) => Hide();
		Grid.SetColumn(close, 2);
		root.Children.Add(close);

		// The accessible name is the heads-up's spoken line.
		AutomationProperties.SetName(
			root, global::CalneTo.Core.Guard.LimitWarning.Title + ". " + global::CalneTo.Core.Guard.LimitWarning.Body);
		AutomationProperties.SetLiveSetting(root, AutomationLiveSetting.Polite);
		// Raising LiveRegionChanged after load makes the polite live region read the root's name
		// once. The code reuses an existing automation peer or creates one.
		root.Loaded += (_, _) =>  // announce it once it is on screen
			(FrameworkElementAutomationPeer.FromElement(root) ?? FrameworkElementAutomationPeer.CreatePeerForElement(root))
				?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
		root.KeyDown += (_, e) =>
		{
			if (e.Key == VirtualKey.Escape) { e.Handled = true; Hide(); }
		};
		return root;
	}
}
