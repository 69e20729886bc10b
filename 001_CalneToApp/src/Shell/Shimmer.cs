/*
 * Makes placeholder shapes for loading rows and sweeps one light band across all of them. Shape
 * gives each Border its own gradient brush and records that brush's translate. While Wanted holds,
 * Frame runs on every render, asks ShimmerClock for the band's page position from a process-wide
 * stopwatch, and shifts each translate so the gradients line up in window space. Follow starts or
 * stops that loop whenever those conditions change. AppearAfter and CrossFade are separate helpers
 * for delaying a placeholder and swapping it for content.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Diagnostics;
using Windows.Foundation;
using Windows.UI;

using CalneTo.Core.Community;


namespace CalneTo.App.Shell;


/// <summary>
/// Placeholders for rows that are on their way, with a light band sweeping across them.
///
/// Each placeholder carries its own <see cref="LinearGradientBrush"/>; what moves is the brush's
/// <see cref="TranslateTransform"/>. One band position per frame drives every shape on the page,
/// each offset by its own place in the window, so the band lines up across all of them.
/// </summary>
sealed class Shimmer
{
	/// <summary>Width of the gradient the band is drawn in.</summary>
	const double Band = 700;


	/// <summary>
	/// Every shape made by Shape, paired with the translate inside its brush; Frame and Stop write
	/// only to these translates.
	/// </summary>
	readonly System.Collections.Generic.List<(Border Shape, Microsoft.UI.Xaml.Media.TranslateTransform Offset)> _shapes = new();


	readonly FrameworkElement _root;


	bool _running;


	const bool ShotsInBackground = false;


	public Shimmer(FrameworkElement root)
	{
		_root = root;
		// Removing each handler before adding it keeps a single subscription when Loaded fires
		// more than once.
		root.Loaded += (_, _) => { WindowFront.Changed -= Follow; WindowFront.Changed += Follow; EmberView.AwakeChanged -= Follow; EmberView.AwakeChanged += Follow; Follow(); };
		root.Unloaded += (_, _) => { WindowFront.Changed -= Follow; EmberView.AwakeChanged -= Follow; Stop(); };
	}


	/// <summary>
	/// The resting colour of a placeholder; in the dark theme <paramref name="own"/> picks a
	/// second tint.
	/// </summary>
	public static Windows.UI.Color Fill(bool own = false)
	{
		return Rgb(Theme.Current == ElementTheme.Dark
			? own ? 0x2C2B30u : 0x2A292Eu
			: 0xE8E6F0u);
	}


	public Border Shape(double? width, double height, CornerRadius corners, bool own = false)
	{
		var rest = Fill(own);
		// The band colour is the rest colour moved toward white: 7.5% of the way in the dark
		// theme, 75% in the light theme.
		var lit = Mix(rest, Theme.Current == ElementTheme.Dark ? 0.075 : 0.75);

		// Parked far to the left, so the shape shows only its rest colour until the first frame
		// places it.
		var offset = new TranslateTransform { X = -10000 };

		// With absolute mapping the gradient spans 0 to Band pixels of brush space: plain up to
		// 266, brightest at 350, and plain again from 434.
		var brush = new LinearGradientBrush
		{
			MappingMode = BrushMappingMode.Absolute,
			StartPoint = new(0, 0),
			EndPoint = new(Band, 0),
			Transform = offset,

			GradientStops =
			{
				new GradientStop { Color = rest, Offset = 0.0 },
				new GradientStop { Color = rest, Offset = 0.38 },
				new GradientStop { Color = lit,  Offset = 0.50 },
				new GradientStop { Color = rest, Offset = 0.62 },
				new GradientStop { Color = rest, Offset = 1.0 },
			},
		};

		var shape = new Border { Height = height, CornerRadius = corners, Background = brush };

		if (width is { } fixedWidth)
			shape.Width = fixedWidth;

		_shapes.Add((shape, offset));

		return shape;
	}


	/// <summary>
	/// A radius of half the height rounds the ends fully: a bar 12 high gets corners of 6.
	/// </summary>
	public Border Bar(double? width, double height, bool own = false)
		=> Shape(width, height, new(height / 2), own);


	/// <summary>
	/// Whether the sweep should be running at all: the page has to be loaded, the window in
	/// front, the view awake, and the user not asking for reduced motion.
	/// </summary>
	bool Wanted => _root.IsLoaded && WindowFront.Active && EmberView.Awake && !EmberView.ReduceMotion;


	static readonly Stopwatch s_clock = Stopwatch.StartNew();


	/// <remarks>
	/// The sweep's position is read off this clock rather than added up from frame to frame, so
	/// it does not depend on when the loop was running.
	/// </remarks>
	static double Seconds => s_clock.Elapsed.TotalSeconds;


	void Follow()
	{
		if (Wanted)
			Start();
		else
			Stop();
	}


	void Start()
	{
		// The _running flag keeps Frame from being subscribed to Rendering twice, which would run
		// it twice per frame.
		if (_running)
			return;

		_running = true;
		CompositionTarget.Rendering += Frame;
	}


	void Stop()
	{
		if (!_running)
			return;

		_running = false;
		CompositionTarget.Rendering -= Frame;

		/// <remarks>A surface waking up should not meet a bar frozen mid-band.</remarks>
		foreach (var (_, offset) in _shapes)
			offset.X = -10000;
	}


	void Frame(object? sender, object e)
	{
		var xaml = _root.XamlRoot;

		if (xaml is null)
			return;

		// Kept at least 1, so a window that has no size yet still gives a usable width.
		double pageWidth = Math.Max(xaml.Size.Width, 1);
		double headX = ShimmerClock.BandX(Seconds, pageWidth);

		foreach (var (shape, offset) in _shapes)
		{
			if (!shape.IsLoaded)
				continue;

			double left;

			try
			{
				// The shape's left edge in window coordinates; a shape whose transform cannot be
				// computed keeps the offset from the last frame.
				left = shape.TransformToVisual(null).TransformPoint(default).X;
			}
			catch (ArgumentException)
			{
				continue;
			}

			// Shifting each brush by the band position minus the shape's own left edge puts every
			// gradient's origin at the same page x: with headX 500, a shape whose left edge is at
			// 200 gets 300.
			offset.X = headX - left;
		}
	}


	/// <summary>
	/// Takes the low 24 bits as red, green and blue, always fully opaque: 0x102030 gives 16, 32 and
	/// 48.
	/// </summary>
	static Windows.UI.Color Rgb(uint rgb) => Color.FromArgb(255,
		(byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);


	/// <summary>
	/// Moves each channel toward 255 by alpha: a channel of 40 at 0.075 becomes 40 + 215 × 0.075 =
	/// 56.125, rounded to 56.
	/// </summary>
	static Windows.UI.Color Mix(Windows.UI.Color under, double alpha) => Color.FromArgb(255,
		(byte)Math.Round(under.R + (255 - under.R) * alpha),
		(byte)Math.Round(under.G + (255 - under.G) * alpha),
		(byte)Math.Round(under.B + (255 - under.B) * alpha));


	/// <summary>Hides an element at once and shows it again after the given delay, so that content
	/// arriving quickly never shows its placeholder at all.</summary>
	public static void AppearAfter(UIElement skeleton, int milliseconds = 250)
	{
		skeleton.Opacity = 0;

		// A one-shot timer on the element's dispatcher queue; its tick sets Opacity to 1 whatever
		// state the element is in by then.
		var timer = skeleton.DispatcherQueue.CreateTimer();
		timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
		timer.IsRepeating = false;
		timer.Tick += (_, _) => { skeleton.Opacity = 1; };
		timer.Start();
	}


	/// <summary>
	/// Cross-dissolves one element into the next within the same panel.
	///
	/// <paramref name="next"/> is inserted at <paramref name="insertAt"/> if it is not there yet;
	/// <paramref name="was"/> is taken out of the panel once the dissolve completes.
	/// </summary>
	public static void CrossFade(Panel host, UIElement? was, UIElement next, int insertAt = 0)
	{
		if (!host.Children.Contains(next))
			host.Children.Insert(Math.Min(insertAt, host.Children.Count), next);

		/// <remarks>
		/// With reduced motion, or nothing to fade from, the swap is immediate.
		/// </remarks>
		if (EmberView.ReduceMotion || was is null || !host.Children.Contains(was))
		{
			if (was is not null)
				host.Children.Remove(was);

			next.Opacity = 1;
			return;
		}

		/// <remarks>
		/// The outgoing element fades from where it is right now, so a swap landing mid-dissolve
		/// continues rather than snapping back.
		/// </remarks>
		was.IsHitTestVisible = false;
		double from = was.Opacity;

		var story = new Storyboard();
		story.Children.Add(Fade(next, from: 0, to: 1));
		story.Children.Add(Fade(was, from: from, to: 0));

		/// <remarks>
		/// The outgoing element comes off the panel entirely when the animation completes, rather
		/// than being left at Opacity 0 and still taking up room.
		/// </remarks>
		story.Completed += (_, _) =>
		{
			story.Stop();
			host.Children.Remove(was);
			// Hit testing and opacity are restored on the removed element, so it can be shown
			// again later as it was.
			was.IsHitTestVisible = true;
			was.Opacity = 1;
			next.Opacity = 1;
		};

		next.Opacity = 0;
		story.Begin();
	}


	static Microsoft.UI.Xaml.Media.Animation.DoubleAnimation Fade(
		UIElement target,
		double from,
		double to)
	{
		// Runs 180 ms with ease-out, the same length as the scroll bar fade.
		var animation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
		{
			From = from,
			To = to,
			Duration = TimeSpan.FromMilliseconds(180),
			EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
		};

		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, target);
		Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, "Opacity");

		return animation;
	}


}
