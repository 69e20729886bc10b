/*
 * Shows one scene view as a still frame from the GPU instead of live geometry. Every resize of the
 * panel asks RigView.StillAsync for BGRA pixels at the new size, and RigView.PictureAsync turns
 * them into the bitmap shown by _image. _asked is the only state shared by draws that overlap: it
 * skips repeat requests and lets a late reply see that a newer request has overtaken it. When no
 * bitmap comes back, an EmberStill built from the same still's Stage and View is added on top.
 */
using Windows.Foundation;
using Windows.Storage.Streams;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using CalneTo.App.Shop;


namespace CalneTo.App.Shell;


/// <summary>
/// A scene as a still GPU frame rather than as geometry: the rig renders it at the panel's pixel
/// size and hands it over as an image. Where no image can be had, a drawn stand-in is laid over
/// the empty picture instead.
/// </summary>
sealed class RigStill : Grid
{


	readonly RigView _rig;


	readonly RigView.Still _still;


	/// <summary>
	/// Transparent until the first bitmap is set, so nothing shows before then; Fill stretches a
	/// bitmap that is already at the panel's pixel size, rounded up to whole blocks of four.
	/// </summary>
	readonly Image _image = new() { Stretch = Stretch.Fill, Opacity = 0 };


	/// <remarks>
	/// The pixel size last asked of the GPU. A resize to the same size asks nothing, and an answer
	/// that comes back after a newer request is dropped.
	/// </remarks>
	(int Width, int Height) _asked;


	public RigStill(RigView rig, RigView.Still still)
	{
		_rig = rig;
		_still = still;

		// The panel is only a picture: pointer input passes through it, and UI Automation sees it
		// only in the raw view.
		IsHitTestVisible = false;
		AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

		Children.Add(_image);

		SizeChanged += (_, e) => DrawAsync(e.NewSize.Width, e.NewSize.Height);
	}


	/// <remarks>
	/// Started on every resize and not awaited; sizes are rounded up to whole blocks of four
	/// pixels so that small resizes don't ask for a new picture each time.
	/// </remarks>
	async Task DrawAsync(double width, double height)
	{
		double scale = XamlRoot?.RasterizationScale ?? 1;

		// Example: 301 by 200 at scale 1.5 gives 451.5, rounded up to 452, and 300, which stays
		// 300.
		int pixelWidth = (int)Math.Ceiling(width  * scale / 4) * 4;
		int pixelHeight = (int)Math.Ceiling(height * scale / 4) * 4;

		if (pixelWidth <= 0 || pixelHeight <= 0 || (pixelWidth, pixelHeight) == _asked)
			return;

		_asked = (pixelWidth, pixelHeight);

		/// <remarks>
		/// When <see cref="RigView.StillAsync"/> returns nothing, the picture already here is left
		/// to stand.
		/// </remarks>
		byte[]? bgra = await _rig.StillAsync(_still, pixelWidth, pixelHeight);

		/// <remarks>
		/// The panel may have been asked for a new size while the GPU was still painting this one.
		/// </remarks>
		if (_asked != (pixelWidth, pixelHeight))
			return;

		if (bgra != null && await RigView.PictureAsync(bgra) is { } bitmap)
		{
			_image.Source = bitmap;
			_image.Opacity = 1;
			return;
		}


		// No picture: a drawn stand-in goes over the empty image, once.
		if (Children.Count is 1)
			Children.Add(new EmberStill(_still.Stage, _still.View));
	}


}
