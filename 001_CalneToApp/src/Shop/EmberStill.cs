/*
 * Shows one stage's ember image as pure decoration, invisible to hit testing and raw in the
 * automation tree. The constructor picks the PNG, nests the image in the frame and the frame in
 * this grid, then leaves layout to Lay on every size change. Lay scales the frame to fit the view
 * box, offsets it so the view box is centred, and sizes and shifts the image from the per-stage
 * tables.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalneTo.Core.Journey;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI;
using UIColor = global::Windows.UI.Color;
namespace CalneTo.App.Shop;

// One still ember: the PNG for its stage, set in a 260×270 frame that
// is placed inside the given view box.
//
// This must stay decoration.
sealed class EmberStill : Grid
{
    readonly int _stage;
    readonly (double Left, double Top, double Width, double Height) _view;

    public EmberStill(EmberStage stage, (double Left, double Top, double Width, double Height) view)
    {
        // Clamping to 0–8 keeps both tables in range, so an out-of-range stage shows the nearest
        // end stage.
        _stage = Math.Clamp((int)stage, 0, Heights.Length - 1);
        _view = view;
        _image.Source = new BitmapImage(new Uri($"ms-appx:///Assets/Ember/EmberStage{_stage}.png"));
        _frame.Children.Add(_image);
        Children.Add(_frame);
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        // No layout runs before the first SizeChanged.
        SizeChanged += (_, e) => Lay(e.NewSize.Width, e.NewSize.Height);
    }

    void Lay(double w, double h)
    {
        // A zero-size grid keeps its previous layout.
        if (w <= 0 || h <= 0)
            return;

        // Fits, never stretches.
        double scale = Math.Min(w / _view.Width, h / _view.Height);
        // Table entries are measured in u, a fixed fraction of the scaled frame width.
        double u = Unit * 260.0 * scale;
        _frame.Width = 260.0 * scale;
        _frame.Height = 270.0 * scale;

        // The frame takes its place on the canvas as the stage does in
        // the viewport.
        double s = System.Math.Min(w / _view.Width, h / _view.Height);
        // With w 400, h 300 and view (0, 0, 200, 100): s is 2, left is 0 and top is 50, centring
        // the view box vertically.
        double left = (w - _view.Width * s) / 2.0 - _view.Left * s;
        double top = (h - _view.Height * s) / 2.0 - _view.Top * s;
        _frame.Margin = new Thickness(left, top, 0, 0);

        _image.Height = Heights[_stage] * u;
        _image.Margin = new Thickness(0, 0, 0, Foot * 260.0 * scale);
        // The render transform shifts the image without changing its layout slot.
        _image.RenderTransform = new TranslateTransform { X = Middles[_stage] * u };
    }

    static double Unit { get { return 0.004276018099547511; } }
    static double Foot { get { return 0.05 - 1.645 * Unit; } }

    readonly Image _image = new()
    {
        Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Bottom,
        HorizontalAlignment = HorizontalAlignment.Center
    };
    readonly Grid _frame = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top
    };
    static readonly double[] Middles = new double[] { 2, 2, 2, 0, 0, 0, 0, 0, 4 };
    static readonly double[] Heights =
        { 208.1, 208.1, 210.7, 225.9, 230.1, 234.4, 238.7, 242.3, 246.3 };
}
