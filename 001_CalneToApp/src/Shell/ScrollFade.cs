/*
 * Lets a ScrollViewer hide its scroll bars by opacity until they are wanted. Setting the attached
 * Enabled property creates one Fader per viewer and stores it in a second attached property. The
 * Fader finds the viewer's vertical and horizontal bars in its template and hooks pointer and
 * view-change events. A pointer near an edge or over a bar, or content that moves, calls Wake,
 * which shows the bars and re-arms a one-shot timer. When the timer ticks, Fade hides the bars
 * unless the pointer is still near or over one, or Hold keeps them shown.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI.ViewManagement;


namespace CalneTo.App.Shell;


/// <summary>
/// An attached property for scroll viewers whose bars should stay out of sight until wanted.
///
/// The bar appears as the pointer nears it or the content moves, and goes again a moment after
/// that stops. It fades rather than collapsing, so the layout does not move. Where the user has
/// turned off auto-hiding scroll bars in Windows, or the property is switched off, the bars stay.
/// </summary>
public static class ScrollFade
{
	/// <summary>How close to a scroll viewer's own right or bottom edge the pointer comes before its
	/// bar is worth waiting for.</summary>
	const double Reach = 18;


	/// <summary>What a bar that has been wanted is still shown for once it is not — comfortably past
	/// the 180ms the fade itself takes, so the eye is not chasing it out.</summary>
	static readonly TimeSpan Linger = TimeSpan.FromMilliseconds(900);


	/// <remarks>
	/// One instance for the process, read each time the setting is needed.
	/// </remarks>
	static readonly UISettings Settings = new();


	/// <summary>
	/// The setting is read fresh on every call, so a change in Windows takes effect at the next
	/// Find or Fade.
	/// </summary>
	static bool AutoHide
	{
		get
		{
			try
			{
				return Settings.AutoHideScrollBars;
			}
			catch (System.Runtime.InteropServices.COMException)
			{
				// Where the setting cannot be read, the bar fades.
				return true;
			}
		}
	}


	/// <summary>
	/// Off by default, and only a ScrollViewer reacts to it.
	/// </summary>
	public static readonly DependencyProperty EnabledProperty =
		DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ScrollFade),
			new PropertyMetadata(false, OnEnabledChanged));


	public static bool GetEnabled(DependencyObject element)
	{
		ArgumentNullException.ThrowIfNull(element);

		return (bool)element.GetValue(EnabledProperty);
	}


	public static void SetEnabled(DependencyObject element, bool value)
	{
		ArgumentNullException.ThrowIfNull(element);

		element.SetValue(EnabledProperty, value);
	}


	/// <summary>
	/// The fader is made the first time the property turns on and kept on the element from then
	/// on; later changes only switch it on or off.
	/// </summary>
	static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		// On any other element the value is stored but has no effect.
		if (d is not ScrollViewer scroll)
			return;

		if (scroll.GetValue(FaderProperty) is Fader fader)
		{
			fader.On = (bool)e.NewValue;
			return;
		}

		// Turning the property off before any fader exists does nothing, because the bars were
		// never touched.
		if ((bool)e.NewValue)
			scroll.SetValue(FaderProperty, new Fader(scroll));
	}


	/// <summary>
	/// Key into the scroll viewer for its fader, so that flipping the property again reaches the
	/// instance already wired rather than wiring a second over the first.
	/// </summary>
	static readonly DependencyProperty FaderProperty =
		DependencyProperty.RegisterAttached("Fader", typeof(object), typeof(ScrollFade), new PropertyMetadata(null));


	sealed class Fader
	{
		readonly ScrollViewer _scroll;

		/// <summary>
		/// Single-shot and re-armed by Rest, so it fires once, Linger after the last sign that a
		/// bar was wanted.
		/// </summary>
		readonly DispatcherQueueTimer _timer;


		ScrollBar? _vertical;


		ScrollBar? _horizontal;


		/// <summary>
		/// True while the pointer is within Reach of the edge of a visible bar; Fade leaves the
		/// bars alone while this or _overBar holds.
		/// </summary>
		bool _near;


		/// <remarks>
		/// The pointer over the bar itself counts as wanted, not only near the edge: a bar that is
		/// being used does not fade out from under the hand.
		/// </remarks>
		bool _overBar;


		bool _on = true;


		public Fader(ScrollViewer scroll)
		{
			_scroll = scroll;
			_timer = scroll.DispatcherQueue.CreateTimer();
			_timer.IsRepeating = false;
			_timer.Interval = Linger;
			_timer.Tick += (_, _) => Fade();

			scroll.Loaded += (_, _) => Find();
			// Clearing both flags here means a viewer that loads again starts at rest instead of
			// believing the pointer is still near or over it.
			scroll.Unloaded += (_, _) => { _timer.Stop(); _near = _overBar = false; };

			/// <remarks>
			/// Waking on both events keeps the bar shown for as long as the content is moving.
			/// </remarks>
			scroll.ViewChanging += (_, _) => Wake();
			scroll.ViewChanged += (_, _) => Wake();

			// Registered with handledEventsToo, so moves and exits that the content marks as
			// handled still reach the fader.
			scroll.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(Moved), true);
			scroll.AddHandler(UIElement.PointerExitedEvent, new PointerEventHandler((_, _) =>
			{
				_near = false;
				Rest();
			}), true);

			// Loaded has already fired for a viewer that is loaded when the property turns on, so
			// the bars are looked up now.
			if (scroll.IsLoaded)
				Find();
		}


		/// <remarks>
		/// The fader is never unhooked once wired, so this is what turns the fade off again:
		/// switched off, the bars are shown at once and stay.
		/// </remarks>
		public bool On
		{
			set
			{
				_on = value;

				if (!value)
				{
					_timer.Stop();
					Show(_vertical, shown: true, animate: false);
					Show(_horizontal, shown: true, animate: false);
				}
				else
					Fade();
			}
		}


		void Find()
		{
			if (_vertical is null || _horizontal is null)
			{
				// Applying the template first puts the named bars into the visual tree before Part
				// searches for them.
				_scroll.ApplyTemplate();

				_vertical = Part(_scroll, "VerticalScrollBar");
				_horizontal = Part(_scroll, "HorizontalScrollBar");

				foreach (var bar in new[] { _vertical, _horizontal })
				{
					if (bar is null)
						continue;

					/// <remarks>
					/// A short fade, so the bar does not read as lagging the wheel.
					/// </remarks>
					bar.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };

					bar.PointerEntered += (_, _) => { _overBar = true; Wake(); };
					bar.PointerExited += (_, _) => { _overBar = false; Rest(); };
					bar.PointerCaptureLost += (_, _) => { _overBar = false; Rest(); };
				}
			}


			if (_near || _overBar)
				return;

			/// <remarks>
			/// The bars start out as they should rest: shown where they are held, hidden otherwise.
			/// </remarks>
			Show(_vertical, Hold, animate: false);
			Show(_horizontal, Hold, animate: false);
		}


		/// <remarks>
		/// What keeps the bars shown at rest: the fading is switched off, or the user asked
		/// Windows not to hide scroll bars.
		/// </remarks>
		bool Hold => !_on || !AutoHide;


		void Moved(object sender, PointerRoutedEventArgs e)
		{
			var point = e.GetCurrentPoint(_scroll).Position;

			// Example: with the vertical bar visible and ActualWidth 400, any X from 382 onward
			// counts as near.
			bool near =
				(_scroll.ComputedVerticalScrollBarVisibility == Visibility.Visible
					&& point.X >= _scroll.ActualWidth - Reach) ||

				(_scroll.ComputedHorizontalScrollBarVisibility == Visibility.Visible
					&& point.Y >= _scroll.ActualHeight - Reach);

			// Only moves into or out of the edge zone act, so ordinary pointer movement does not
			// keep re-arming the timer.
			if (near == _near)
				return;

			_near = near;

			if (near)
				Wake();
			else
				Rest();
		}


		void Wake()
		{
			/// <remarks>
			/// The bars may not have been found yet; look for them before showing them.
			/// </remarks>
			if (_vertical is null && _horizontal is null)
				Find();

			Show(_vertical, shown: true, animate: true);
			Show(_horizontal, shown: true, animate: true);

			// Arming the timer here means the bars fade Linger after the last wake, unless
			// something holds them by then.
			Rest();
		}


		void Rest()
		{
			// Stopping before starting restarts the countdown from zero.
			_timer.Stop();
			_timer.Start();
		}


		void Fade()
		{
			if (_near || _overBar)
				return;

			// With Hold true the bars settle as shown; otherwise they fade out over the bar's
			// transition.
			bool hold = Hold;

			Show(_vertical, hold, animate: true);
			Show(_horizontal, hold, animate: true);
		}


		static void Show(ScrollBar? bar, bool shown, bool animate)
		{
			if (bar is null)
				return;

			double opacity = shown ? 1 : 0;

			if (bar.Opacity == opacity)
				return;

			if (!animate)
			{
				/// <remarks>
				/// The transition comes off the bar for the jump and goes back on after it.
				/// </remarks>
				var held = bar.OpacityTransition;
				bar.OpacityTransition = null;
				bar.Opacity = opacity;
				bar.OpacityTransition = held;
				return;
			}

			bar.Opacity = opacity;
		}


		/// <summary>
		/// The visual tree under a scroll viewer, searched depth-first for a scroll bar of the
		/// given name.
		/// </summary>
		static ScrollBar? Part(DependencyObject root, string name)
		{
			// Returns the first match in depth-first order, or null when the template has no bar
			// of that name.
			int count = VisualTreeHelper.GetChildrenCount(root);

			for (int i = 0; i < count; i++)
			{
				var child = VisualTreeHelper.GetChild(root, i);

				if (child is ScrollBar bar && bar.Name == name)
					return bar;

				/// <remarks>
				/// The content and any nested scroll viewer are skipped: a bar found in there
				/// would belong to another viewer.
				/// </remarks>
				if (child is ScrollContentPresenter or ScrollViewer)
					continue;

				if (Part(child, name) is { } found)
					return found;
			}

			return null;
		}


	}
}
