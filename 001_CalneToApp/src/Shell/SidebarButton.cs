/*
 * Base for sidebar buttons whose look is drawn in code. It tracks whether the pointer is over the
 * button and calls the subclass's Paint whenever hover, the theme or the window's front state
 * changes, and once on every load. Words builds a single-line label from a font resource key and a
 * size.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Windows.UI.Text;


namespace CalneTo.App.Shell;


/// <summary>
/// A sidebar button that repaints itself on hover, on theme changes and when the window comes to
/// or leaves the front.
/// </summary>
public abstract class SidebarButton : Button
{
	protected bool Hovering { get; private set; }


	protected SidebarButton()
	{
		Style = (Style)Application.Current.Resources["SXPlainButton"];
		HorizontalAlignment = HorizontalAlignment.Stretch;

		PointerEntered += (_, _) => { Hovering = true;  Paint(); };
		PointerExited += (_, _) => { Hovering = false; Paint(); };
		// A cancelled pointer clears hover too, so the button is not left painted as hovered.
		PointerCanceled += (_, _) => { Hovering = false; Paint(); };
		ActualThemeChanged += (_, _) => Paint();

		// Subscribed on Loaded and removed on Unloaded, so only buttons in the tree repaint when
		// the window comes to or leaves the front.
		Loaded += (_, _) => { WindowFront.Changed += Paint; Paint(); };
		Unloaded += (_, _) => WindowFront.Changed -= Paint;
	}


	protected abstract void Paint();


	/// <summary>
	/// The weight follows the font key, and any key other than the two named gets Bold; long text
	/// is cut with an ellipsis on one line.
	/// </summary>
	protected static Microsoft.UI.Xaml.Controls.TextBlock Words(string text, string font, double size)
		=> new()
		{
			Text = text,
			FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources[font],
			FontWeight = font switch
			{
				"SXTextBlackFont" => Microsoft.UI.Text.FontWeights.Black,
				"SXTextHeavyFont" => Microsoft.UI.Text.FontWeights.ExtraBold,
				_ => Microsoft.UI.Text.FontWeights.Bold,
			},
			FontSize = size,
			TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
			TextWrapping = Microsoft.UI.Xaml.TextWrapping.NoWrap,
			VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
		};
}
