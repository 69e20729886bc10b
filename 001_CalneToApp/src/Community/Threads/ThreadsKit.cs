/*
 * Builds the forum's shared WinUI elements in code: vector glyphs, themed text, pill and chip
 * buttons, feed rows with counts and an overflow menu, loading placeholders, notices, banners and
 * menu items, plus system share and clipboard helpers. Everything is static and stateless except
 * s_chosen, which links consecutive Share calls so only the latest picker callback survives. Icons
 * are path strings that Parts splits into stroke and fill layers and Glyph draws in a 24-unit box.
 * The button builders wrap their faces in Plain and, where the face changes under the pointer, in
 * Hover. Row composes Glyph, AliasMark, T, Pill and Stat into one card, and RowSkeleton mirrors
 * its shape with Bar lines.
 */
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;

using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

using System.Runtime.InteropServices;

using WinRT.Interop;

using CommunityLogic = CalneTo.Core.Community.CommunityLogic;

namespace CalneTo.App.Community.Threads;

/// <summary>
/// Reusable brand components for Threads (Community).
/// </summary>
internal static class ThreadsKit {

	/// <summary>
	/// Ring is the base outline that Globe, Clock, Question and Info each extend with their own
	/// subpaths in Parts.
	/// </summary>
	private const string Ring        = "M3 12a9 9 0 1 0 18 0a9 9 0 1 0 -18 0Z";
	/// <summary>
	/// Heart is stroked for Helpful and filled for HelpfulOn, so the two states share one outline
	/// and line up exactly.
	/// </summary>
	private const string Heart       = "M12 20s-7-4.4-7-10a4 4 0 0 1 7-2.6A4 4 0 0 1 19 10c0 5.6-7 10-7 10z";
	/// <summary>
	/// BellBody is the same outline that opens the Bell path; BellOn fills it and strokes only
	/// Bell's second subpath, so the outlined and filled bells match.
	/// </summary>
	private const string BellBody    = "M6 16v-5a6 6 0 0 1 12 0v5l1.5 2h-15L6 16z";
	/// <summary>
	/// Ember is drawn filled by AliasMark in the same 24-unit box as every other glyph.
	/// </summary>
	private const string Ember       = "M11 1.2c.4 3.2 2.6 4.6 4.6 6.6.5-1 .8-2 .8-3.1 2.8 2.3 4.6 5.6 4.6 9.1 0 4.9-4 8.6-9 8.6s-9-3.7-9-8.6c0-3.2 1.6-5.6 3.6-7.4.2 1.1.6 2 1.3 2.7C7.7 6.3 8.6 3.4 11 1.2z";

	/// <summary>
	/// Per-click handler fired by the system share picker after the user picks a target. Subscribed
	/// in <see cref="Share"/> and unsubscribed at the start of the next call so a freshly-shared
	/// link always wins over a stale one.
	/// </summary>
	private static TypedEventHandler<DataTransferManager, TargetApplicationChosenEventArgs> s_chosen;

	/// <summary>Brushes always come from the theme, never from literals.</summary>
	public static Brush B( string key ) => Theme.Get( key );

	/// <summary>The path an icon is stroked with and the path it is filled with; either may be missing.</summary>
	private static (string Stroke, string Fill) Parts( Icon icon ) => icon switch {
		Icon.Helpful    => (Heart, null),
		Icon.HelpfulOn  => (null, Heart),
		Icon.Replies    => ("M5 5h14a1 1 0 0 1 1 1v9a1 1 0 0 1-1 1h-9l-5 4V6a1 1 0 0 1 1-1z", null),
		Icon.Globe      => (Ring + " M3 12h18M12 3a14 14 0 0 1 0 18M12 3a14 14 0 0 0 0 18", null),
		Icon.Reply      => ("M9 14l-5-5 5-5M4 9h10a6 6 0 0 1 6 6v4", null),
		Icon.Share      => ("M12 3v12M7 8l5-5 5 5 M5 13v5a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2v-5", null),
		Icon.Report     => ("M5 21V4M5 4h11l-2 4 2 4H5", null),
		Icon.More       => (null, "M3.4 12a1.6 1.6 0 1 0 3.2 0a1.6 1.6 0 1 0 -3.2 0Z M10.4 12a1.6 1.6 0 1 0 3.2 0a1.6 1.6 0 1 0 -3.2 0Z M17.4 12a1.6 1.6 0 1 0 3.2 0a1.6 1.6 0 1 0 -3.2 0Z"),
		Icon.Lock       => ("M7 11h10a2 2 0 0 1 2 2v6a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2v-6a2 2 0 0 1 2-2z M8 11V8a4 4 0 0 1 8 0v3", null),
		Icon.ChevronDown    => ("M6 9l6 6 6-6", null),
		Icon.ChevronForward => ("M9 6l6 6-6 6", null),
		Icon.Check      => ("M5 12l5 5 9-10", null),
		Icon.Plus       => ("M12 5v14M5 12h14", null),
		Icon.Bell       => ("M6 16v-5a6 6 0 0 1 12 0v5l1.5 2h-15L6 16z M10 20a2 2 0 0 0 4 0", null),
		Icon.BellOn     => ("M10 20a2 2 0 0 0 4 0", BellBody),
		Icon.Send       => ("M12 19V5M6 11l6-6 6 6", null),
		Icon.Clock      => (Ring + " M12 7v5l3 2", null),
		Icon.Pencil     => ("M4 20h4L19 9l-4-4L4 16v4zM13 7l4 4", null),
		Icon.Close      => ("M6 6l12 12M18 6L6 18", null),
		Icon.Grid       => ("M5.8 4h2.9a1.8 1.8 0 0 1 1.8 1.8v2.9a1.8 1.8 0 0 1-1.8 1.8H5.8A1.8 1.8 0 0 1 4 8.7V5.8A1.8 1.8 0 0 1 5.8 4z M15.3 4h2.9a1.8 1.8 0 0 1 1.8 1.8v2.9a1.8 1.8 0 0 1-1.8 1.8h-2.9a1.8 1.8 0 0 1-1.8-1.8V5.8A1.8 1.8 0 0 1 15.3 4z M5.8 13.5h2.9a1.8 1.8 0 0 1 1.8 1.8v2.9a1.8 1.8 0 0 1-1.8 1.8H5.8A1.8 1.8 0 0 1 4 18.2v-2.9a1.8 1.8 0 0 1 1.8-1.8z M15.3 13.5h2.9a1.8 1.8 0 0 1 1.8 1.8v2.9a1.8 1.8 0 0 1-1.8 1.8h-2.9a1.8 1.8 0 0 1-1.8-1.8v-2.9a1.8 1.8 0 0 1 1.8-1.8z", null),
		Icon.Document   => ("M7 3h7l5 5v13H7a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2z M14 3v5h5M9 13h6M9 17h4", null),
		Icon.Chat       => ("M5 4h14a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1h-8l-5 4v-4H5a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1zM8 8.5h8M8 12h5", null),
		Icon.Sliders    => ("M4 7h9M17 7h3M4 17h3M11 17h9 M13 7a2 2 0 1 0 4 0a2 2 0 1 0 -4 0Z M7 17a2 2 0 1 0 4 0a2 2 0 1 0 -4 0Z", null),
		Icon.Trash      => ("M4 7h16M10 11v6M14 11v6M6 7l1 13h10l1-13M9 7V4h6v3", null),
		Icon.Copy       => ("M10.5 8h7a2.5 2.5 0 0 1 2.5 2.5v7a2.5 2.5 0 0 1-2.5 2.5h-7A2.5 2.5 0 0 1 8 17.5v-7A2.5 2.5 0 0 1 10.5 8z M16 8V6a2 2 0 0 0-2-2H6a2 2 0 0 0-2 2v8a2 2 0 0 0 2 2h2", null),
		Icon.Trophy     => ("M8 21h8M12 17v4M7 4h10v5a5 5 0 0 1-10 0V4z M17 5h3v2a3 3 0 0 1-3 3M7 5H4v2a3 3 0 0 0 3 3", null),
		Icon.Waves      => ("M3 9c3-3 6-3 9 0s6 3 9 0M3 15c3-3 6-3 9 0s6 3 9 0", null),
		Icon.Calendar   => ("M6.5 5h11a2.5 2.5 0 0 1 2.5 2.5v11a2.5 2.5 0 0 1-2.5 2.5h-11A2.5 2.5 0 0 1 4 18.5v-11A2.5 2.5 0 0 1 6.5 5z M4 10h16M9 3v4M15 3v4", null),
		Icon.Moon       => ("M20 14.5A8 8 0 1 1 9.5 4a6.5 6.5 0 0 0 10.5 10.5z", null),
		Icon.Sprout     => ("M12 21v-8M12 13c0-4 3-6 7-6 0 4-3 6-7 6zM12 15c0-3-2.5-5-6-5 0 3 2.5 5 6 5z", null),
		Icon.People     => ("M5.8 8a3.2 3.2 0 1 0 6.4 0a3.2 3.2 0 1 0 -6.4 0Z M3 20c0-3.3 2.7-6 6-6s6 2.7 6 6 M16 4.6a3.2 3.2 0 0 1 0 6.3M18 14.3c1.8.8 3 2.7 3 5.7", null),
		Icon.Wind       => ("M3 8h10a3 3 0 1 0-3-3M3 12h15a3 3 0 1 1-3 3M3 16h7", null),
		Icon.HeartBubble => ("M5 4h14a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1h-8l-5 4v-4H5a1 1 0 0 1-1-1V5a1 1 0 0 1 1-1z M12 13s-3-1.8-3-4a1.5 1.5 0 0 1 3-.6 1.5 1.5 0 0 1 3 .6c0 2.2-3 4-3 4z", null),
		Icon.Routine    => ("M17 2l3 3-3 3M4 11V9a4 4 0 0 1 4-4h12M7 22l-3-3 3-3M20 13v2a4 4 0 0 1-4 4H4", null),
		Icon.Device     => ("M9.5 2h5a2.5 2.5 0 0 1 2.5 2.5v15a2.5 2.5 0 0 1-2.5 2.5h-5A2.5 2.5 0 0 1 7 19.5v-15A2.5 2.5 0 0 1 9.5 2z M11 18h2", null),
		Icon.Summit     => ("M3 20l6-9 4 5 3-4 5 8H3zM15 12V4l4 2-4 2", null),
		Icon.Question   => (Ring + " M9.5 9.5a2.5 2.5 0 1 1 3.5 2.3c-.6.3-1 .8-1 1.5v.7M12 17h.01", null),
		Icon.Shield     => ("M12 3l7 3v5c0 4.6-3 8.4-7 10-4-1.6-7-5.4-7-10V6l7-3z", null),
		Icon.Info       => (Ring + " M12 11v5M12 8h.01", null),
		Icon.Flame      => ("M12 3c.4 3 2.6 4.4 4.3 6.3.4-.8.6-1.7.7-2.6C19 8.7 20 11.3 20 14c0 4-3.6 7-8 7s-8-3-8-7c0-2.6 1.4-4.7 3.2-6.3.2 1 .6 1.9 1.2 2.6C8.6 7.6 9.8 4.9 12 3z", null),
		Icon.Link       => ("M10 14a4 4 0 0 0 5.7 0l3-3a4 4 0 0 0-5.7-5.7l-1.2 1.2 M14 10a4 4 0 0 0-5.7 0l-3 3a4 4 0 0 0 5.7 5.7l1.2-1.2", null),
		Icon.ChevronUpDown => ("M8 9l4-4 4 4M8 15l4 4 4-4", null),
		_               => (null, null),
	};

	/// <summary>The mark a community surface is told apart by.</summary>
	public static Icon CommunityIcon( string slug ) => slug switch {
		"urges"                => Icon.Waves,
		"first-30-days"        => Icon.Calendar,
		"after-a-slip"         => Icon.Sprout,
		"relationships"        => Icon.People,
		"sleep"                => Icon.Moon,
		"stress-and-anxiety"   => Icon.Wind,
		"loneliness"           => Icon.HeartBubble,
		"habits-and-routines"  => Icon.Routine,
		"phones-and-screens"   => Icon.Device,
		"motivation"           => Icon.Summit,
		"wins"                 => Icon.Trophy,
		"ask-anything"         => Icon.Question,
		_                      => Icon.Grid,
	};

	/// <summary>Draw an icon, stroked or filled by what its path carries.</summary>
	public static FrameworkElement Glyph( Icon icon, double size, Brush ink, double stroke = 1.8 ) {
		( string stroking, string fill ) = Parts( icon );

		// Every path in Parts and AliasMark is written for this 24 by 24 box, and the Viewbox
		// below scales it to size. At a size of 16 the scale is 16/24, so a stroke of 1.8 shows
		// about 1.2 pixels wide.
		Grid mark = new() { Width = 24, Height = 24 };
		// The fill goes in first so any stroked path lands above it, as BellOn needs; an icon that
		// Parts maps to (null, null) yields an empty box of the requested size.
		if ( fill is not null ) mark.Children.Add( new Microsoft.UI.Xaml.Shapes.Path {
			Data = Pieces.Geometry( fill ), Fill = ink
		} );
		// Round joins and caps keep short segments and open ends soft at small sizes.
		if ( stroking is not null ) mark.Children.Add( new Microsoft.UI.Xaml.Shapes.Path {
			Data = Pieces.Geometry( stroking ), Stroke = ink,
			StrokeThickness = stroke, StrokeLineJoin = PenLineJoin.Round,
			StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
		} );

		// Not hit-testable, so a glyph placed inside a button never takes the pointer from it.
		Viewbox view = new() {
			Width = size, Height = size, Child = mark, IsHitTestVisible = false
		};
		// Raw keeps the glyph out of the automation tree; the button or text around it carries the
		// readable name.
		AutomationProperties.SetAccessibilityView( view, AccessibilityView.Raw );
		return view;
	}

	/// <summary>
	/// The community's ember, coloured by a hue derived from the alias, so an anonymous author
	/// is recognisable without there being an identity to show.
	/// </summary>
	public static FrameworkElement AliasMark( string alias, double size ) {
		// The hue and the blank check both use the trimmed alias, so an alias of only spaces
		// counts as blank and takes the muted text brush instead of a sender colour.
		int? hue = CommunityLogic.Hue( alias.Trim() );
		Brush ember = alias.Trim().Length is 0 ? B( "SXText3Brush" ) : ChatColor.Sender( hue );

		// Three layers in one 24-unit box, drawn in this order: the ember in the alias colour,
		// then two shapes in a fixed colour that does not follow the theme, then two smaller
		// shapes in the on-brand brush on top of them.
		Grid mark = new() { Width = 24, Height = 24 };
		mark.Children.Add( new Microsoft.UI.Xaml.Shapes.Path {
			Data = Pieces.Geometry( Ember ), Fill = ember
		} );
		mark.Children.Add( new Microsoft.UI.Xaml.Shapes.Path {
			Data = Pieces.Geometry( "M7.1 14.4a2.1 2.5 0 1 0 4.2 0a2.1 2.5 0 1 0 -4.2 0Z M12.7 14.4a2.1 2.5 0 1 0 4.2 0a2.1 2.5 0 1 0 -4.2 0Z" ),
			Fill = ShopKit.Fixed( 0xFFFFFFu )
		} );
		mark.Children.Add( new Microsoft.UI.Xaml.Shapes.Path {
			Data = Pieces.Geometry( "M8.15 14.9a1.35 1.35 0 1 0 2.7 0a1.35 1.35 0 1 0 -2.7 0Z M13.75 14.9a1.35 1.35 0 1 0 2.7 0a1.35 1.35 0 1 0 -2.7 0Z" ),
			Fill = B( "SXOnBrandBrush" )
		} );
		// Centred vertically so the mark lines up with the byline text beside it in Row, which
		// draws it at 18.
		Viewbox view = new() {
			Width = size, Height = size, Child = mark,
			IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center
		};
		AutomationProperties.SetAccessibilityView( view, AccessibilityView.Raw );
		return view;
	}

	/// <summary>
	/// A block of text in the community's type: semibold runs in the bold face, everything else
	/// in the body face, trimmed with an ellipsis, optionally wrapped, capped and line-spaced.
	/// </summary>
	public static TextBlock T( string text, double size, Weight weight, Brush ink, bool wrap = false, int lines = 0, double? lineHeight = null ) {
		// Semibold takes the bold face at ExtraBold, while Regular and Medium both take the body
		// face at Bold, so those two render alike here. Trimming is always on, so unwrapped text
		// ends in an ellipsis instead of spilling.
		TextBlock block = new() {
			Text = text,
			FontSize = size,
			FontFamily = weight is Weight.Semibold ? ChatType.Bold : ChatType.Body,
			FontWeight = weight is Weight.Semibold ? FontWeights.ExtraBold : FontWeights.Bold,
			Foreground = ink,
			TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};

		// Zero, the default, leaves the line count uncapped; Row passes 2, so a title or excerpt
		// stops at two lines with an ellipsis.
		if ( lines > 0 ) block.MaxLines = lines;
		// BlockLineHeight makes every line exactly this tall whatever the font's own metrics, so a
		// 17-point title at 22 and a 15-point excerpt at 21 keep a steady rhythm.
		if ( lineHeight is double height ) {
			block.LineHeight = height;
			block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
		}

		return block;
	}

	/// <summary>A button that draws nothing of its own until the pointer arrives.</summary>
	public static Button Plain( UIElement content, Action action, string name, string? help = null ) {
		// The style is read from application resources when the button is built, so SXPlainButton
		// must be loaded before any builder here runs. Stretching the content lets a face fill the
		// button's whole hit area.
		Button button = new() {
			Style = (Style)Application.Current.Resources[ "SXPlainButton" ],
			Content = content,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			VerticalContentAlignment = VerticalAlignment.Stretch,
		};
		// The automation name is set on every button, since most faces here are glyphs or pills
		// with no text a screen reader could use on its own.
		AutomationProperties.SetName( button, name );
		if ( help is not null ) ToolTipService.SetToolTip( button, help );
		button.Click += ( _, _ ) => action();
		return button;
	}

	/// <summary>Run <paramref name="hover"/> when the pointer arrives, <paramref name="rest"/> when it leaves or its capture is lost.</summary>
	private static void Hover( Button button, Action hover, Action rest ) {
		// Capture loss also restores the resting look, so pressing and dragging off a button does
		// not leave it drawn as hovered.
		button.PointerEntered += ( _, _ ) => hover();
		button.PointerExited += ( _, _ ) => rest();
		button.PointerCaptureLost += ( _, _ ) => rest();
	}

	/// <summary>A tight row of pill segments for scoped filters.</summary>
	public static FrameworkElement Segmented( IReadOnlyList<(string Id, string Title)> segments, string? selection, Action<string> pick, bool header = true ) {
		StackPanel row = new() { Orientation = Orientation.Horizontal };

		foreach ( (string id, string title) in segments ) {
			// Plain string equality: a null selection matches no segment, and two segments with
			// the same id would both show as selected.
			bool on = id == selection;
			// With header set, the words use Kit.Nunito at heavier weights with brush keys;
			// otherwise they use T at Medium with resolved brushes.
			TextBlock words = header
				? Kit.Nunito( title, 14, on ? FontWeights.Black : FontWeights.ExtraBold,
					on ? "SXTextBrush" : "SXText3Brush" )
				: T( title, 14, Weight.Medium, B( on ? "SXTextBrush" : "SXText3Brush" ) );
			words.VerticalAlignment = VerticalAlignment.Center;

			// Each segment is 28 tall with a corner radius of 14, a full pill; only the selected
			// one gets a surface fill and a 1-px ring.
			Button segment = Plain( new Border {
				Height = 28, Padding = new Thickness( 14, 0, 14, 0 ),
				CornerRadius = new CornerRadius( 14 ),
				Child = words,
				Background = on ? B( "SXSurfaceBrush" ) : Theme.Clear,
				BorderBrush = on ? B( "SXLineSoftBrush" ) : null,
				BorderThickness = new Thickness( on ? 1 : 0 ),
			}, () => pick( id ), title );
			// Screen readers hear the selected segment's status. It gets no hover handlers, since
			// its ink is already the full text brush.
			if ( on ) AutomationProperties.SetItemStatus( segment, Lang.T( "Selected" ) );

			if ( !on ) Hover( segment, () => words.Foreground = B( "SXTextBrush" ), () => words.Foreground = B( "SXText3Brush" ) );
			row.Children.Add( segment );
		}

		// The track adds 3 of padding round the 28-high segments, 34 in all, and its radius of 17
		// is half of that, so track and segments stay concentric pills.
		return new Border {
			Background = B( "SXSunkBrush" ), CornerRadius = new CornerRadius( 17 ),
			Padding = new Thickness( 3 ), Child = row,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
		};
	}

	/// <summary>A topic chip: filled when chosen, otherwise a soft 1-px ring.</summary>
	public static Button Chip( string title, bool picked, Action action, Icon? icon = null, string? name = null ) {
		StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
		// The optional glyph always uses the muted brush, whether the chip is picked or not.
		if ( icon is { } mark ) row.Children.Add( Glyph( mark, 15, B( "SXText3Brush" ) ) );

		TextBlock words = T( title, 14, Weight.Medium, B( picked ? "SXBrandInkBrush" : "SXText2Brush" ) );
		words.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add( words );

		// 34 high with a radius of 17 makes a full pill. The 1-px border is kept when picked but
		// painted in the fill colour, so picking a chip never changes its size.
		Border face = new() {
			Height = 34, Padding = new Thickness( 12, 0, 12, 0 ),
			CornerRadius = new CornerRadius( 17 ), Child = row,
			Background = picked ? B( "SXBrandTintBrush" ) : Theme.Clear,
			BorderBrush = picked ? B( "SXBrandTintBrush" ) : B( "SXLineBrush" ),
			BorderThickness = new Thickness( 1 ),
		};
		// The automation name falls back to the visible title when no name is given.
		Button chip = Plain( face, action, name ?? title );
		// A picked chip is announced as selected and gets no hover handlers, so only unpicked
		// chips respond to the pointer; leaving restores exactly the resting fill and ink.
		if ( picked ) AutomationProperties.SetItemStatus( chip, Lang.T( "Selected" ) );
		else Hover( chip, () => {
			face.Background = Theme.Wash( face, "SXSunk", 0.7 );
			words.Foreground = B( "SXTextBrush" );
		}, () => {
			face.Background = Theme.Clear;
			words.Foreground = B( "SXText2Brush" );
		} );
		return chip;
	}

	/// <summary>The "+" chip that opens another community.</summary>
	public static Button PlusChip( string label, Action action ) {
		// 34 by 34 with a radius of 17 makes a circle the same height as the topic chips beside
		// it.
		Border face = new() {
			Width = 34, Height = 34, CornerRadius = new CornerRadius( 17 ),
			BorderBrush = B( "SXLineBrush" ), BorderThickness = new Thickness( 1 ),
			Background = Theme.Clear,
			Child = Glyph( Icon.Plus, 16, B( "SXText2Brush" ), 2.2 ),
		};
		// The label is both the automation name and the tooltip, since the face shows only a
		// glyph.
		Button chip = Plain( face, action, label, label );
		Hover( chip, () => face.Background = Theme.Wash( face, "SXSunk", 0.7 ),
			() => face.Background = Theme.Clear );
		return chip;
	}

	/// <summary>
	/// A labelled control that opens a panel. Open reads as a pill wearing the brand tint,
	/// closed as a surface pill with a soft 1-px ring.
	/// </summary>
	public static Button PopUp( string title, Icon icon, string label, bool open, Action action ) {
		// Open or closed is fixed when the button is built and nothing here restyles it later, so
		// callers rebuild it to show a change.
		Brush ink = B( open ? "SXBrandInkBrush" : "SXTextBrush" );

		StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
		row.Children.Add( Glyph( icon, 15, B( open ? "SXBrandInkBrush" : "SXText2Brush" ), 1.8 ) );

		TextBlock words = T( title, 14, Weight.Medium, ink );
		words.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add( words );

		row.Children.Add( Glyph( Icon.ChevronDown, 14, B( open ? "SXBrandInkBrush" : "SXText3Brush" ), 2.2 ) );

		Border face = new() {
			Height = 34, Padding = new Thickness( 12, 0, 12, 0 ),
			CornerRadius = new CornerRadius( 17 ), Child = row,
			Background = B( open ? "SXBrandTintBrush" : "SXSurfaceBrush" ),
			BorderBrush = B( open ? "SXBrandTintBrush" : "SXLineSoftBrush" ),
			BorderThickness = new Thickness( 1 ),
		};
		// The label is the name and tooltip, and the title, the text drawn on the face, becomes
		// the help text so screen readers get both.
		Button chip = Plain( face, action, label, label );
		AutomationProperties.SetHelpText( chip, title );
		return chip;
	}

	/// <summary>A quiet text + glyph button: a surface pill whose ring warms on hover.</summary>
	public static Button Quiet( string title, Icon icon, Action action, string? help = null ) {
		StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
		row.Children.Add( Glyph( icon, 16, B( "SXTextBrush" ), 1.8 ) );

		TextBlock words = Kit.Nunito( title, 14, FontWeights.Black, "SXTextBrush" );
		words.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add( words );

		Border face = new() {
			Height = 36, Padding = new Thickness( 14, 0, 14, 0 ),
			CornerRadius = new CornerRadius( 18 ), Child = row,
			Background = B( "SXSurfaceBrush" ), BorderBrush = B( "SXLineSoftBrush" ), BorderThickness = new Thickness( 1 ),
		};
		// The title is the automation name; the tooltip is the help text, or the title when none
		// is given.
		Button quiet = Plain( face, action, title, help ?? title );
		// Only the ring reacts to hover; the fill stays the surface brush.
		Hover( quiet, () => face.BorderBrush = Theme.Wash( face, "SXBrand", 0.4 ),
			() => face.BorderBrush = B( "SXLineSoftBrush" ) );
		return quiet;
	}

	/// <summary>
	/// The filled primary pill every other primary uses, with its glyph set inside it
	/// beside the title.
	/// </summary>
	public static Button Primary( string title, Icon icon, Action action, string? help = null ) {
		// ShopKit.Sx builds the shared pill; the rest of this method only rearranges its content.
		Button primary = ShopKit.Sx( title, ShopKit.Look.Primary, action );

		// The glyph is added only when that content is a Border holding a TextBlock; any other
		// shape is returned untouched, without a glyph.
		if ( primary.Content is Border border && border.Child is TextBlock words ) {
			StackPanel row = new() {
				Orientation = Orientation.Horizontal, Spacing = 8,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			};

			// The TextBlock must be detached from the border before it joins the new row, because
			// a XAML element can have only one parent and adding it while still attached fails.
			border.Child = null;
			// The glyph uses the on-brand brush so it reads against the filled primary, like the
			// title beside it.
			row.Children.Add( Glyph( icon, 16, B( "SXOnBrandBrush" ), 2 ) );
			row.Children.Add( words );
			border.Child = row;
		}

		if ( help is not null ) ToolTipService.SetToolTip( primary, help );
		return primary;
	}

	/// <summary>A borderless icon button.</summary>
	public static Button QuietIcon( Icon icon, string name, Action action ) {
		// 36 square with a radius of 10 makes a rounded square rather than a pill, holding an
		// 18-unit glyph.
		Border face = new() {
			Width = 36, Height = 36, CornerRadius = new CornerRadius( 10 ),
			Background = Theme.Clear,
			Child = Glyph( icon, 18, B( "SXText2Brush" ), 1.8 ),
		};
		Button quiet = Plain( face, action, name, name );
		// The hover wash is a faint 0.06 tint of the text colour, so it shows on both light and
		// dark surfaces.
		Hover( quiet, () => face.Background = Theme.Wash( face, "SXText", 0.06 ),
			() => face.Background = Theme.Clear );
		return quiet;
	}

	/// <summary>A small metadata pill: community, audience, resolved, reported.</summary>
	public static Border Pill( string text, Icon icon, string tint = "SXSunkBrush", string ink = "SXText2Brush" ) {
		StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
		row.Children.Add( Glyph( icon, 13, B( ink ), 1.8 ) );

		// Glyph and words share the ink key, and tint and ink are keys resolved here, so callers
		// pass theme key names rather than brushes.
		TextBlock words = T( text, 12, Weight.Medium, B( ink ) );
		words.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add( words );

		// Left-aligned so the pill hugs its content instead of stretching across a column.
		return new Border {
			Height = 24, Padding = new Thickness( 9, 0, 10, 0 ),
			CornerRadius = new CornerRadius( 12 ), Background = B( tint ),
			Child = row, HorizontalAlignment = HorizontalAlignment.Left,
		};
	}

	/// <summary>
	/// One feed row: the byline, its metadata, the title, the excerpt, and the replies and
	/// helpful pills.
	/// </summary>
	public static Grid Row( string alias, IReadOnlyList<string> details, IReadOnlyList<Mark> marks,
		string? title, IReadOnlyList<Mark> pills, string? excerpt, Count? replies, Count? helpful,
		Func<MenuFlyout>? menu, string label, Action open ) {
		// The card is a single-cell grid with three layers in this order: the full-size opener at
		// the back, the content column over it, and the optional more button on top.
		Grid card = new();

		// The wash is the opener's whole face and starts invisible; the card's pointer handlers at
		// the end raise it to 0.85 on hover.
		Border wash = new() {
			CornerRadius = new CornerRadius( 14 ),
			Background = B( "SXBrandWashBrush" ), Opacity = 0,
		};
		// A press anywhere on the card that no higher layer takes runs open, and label is what
		// screen readers announce for the row.
		Button opener = Plain( wash, open, label );
		opener.HorizontalAlignment = HorizontalAlignment.Stretch;
		opener.VerticalAlignment = VerticalAlignment.Stretch;
		card.Children.Add( opener );

		StackPanel column = new() { Padding = new Thickness( 16 ) };

		// Byline, heading, pills and excerpt are not hit-testable, so presses on them fall through
		// to the opener. The 30-unit right margin when a menu exists keeps the byline clear of the
		// 30-wide more button.
		StackPanel byline = new() {
			Orientation = Orientation.Horizontal, Spacing = 6, MinHeight = 18,
			IsHitTestVisible = false,
			Margin = new Thickness( 0, 0, menu is null ? 0 : 30, 0 ),
		};
		byline.Children.Add( AliasMark( alias, 18 ) );

		// True when the trimmed alias is not blank; then the alias text is shown and every detail
		// gets a leading dot.
		bool named = alias.Trim().Length > 0;
		if ( named ) byline.Children.Add( Center( T( alias, 13, Weight.Semibold, B( "SXText2Brush" ) ) ) );

		// With a blank alias the first detail gets no dot, because skip++ reads 0 on that pass:
		// details "2h" and "urges" give "2h · urges", while alias "Sam" gives "Sam · 2h · urges".
		// Blank details are skipped and do not count toward skip.
		int skip = 0;
		foreach ( string detail in details.Where( d => d.Trim().Length > 0 ) ) {
			if ( named || skip++ > 0 ) byline.Children.Add( Dot() );
			byline.Children.Add( Center( T( detail, 13, Weight.Regular, B( "SXText3Brush" ) ) ) );
		}

		// Every mark is preceded by a dot, even when nothing came before it in the byline.
		foreach ( Mark mark in marks ) {
			byline.Children.Add( Dot() );
			StackPanel tag = new() {
				Orientation = Orientation.Horizontal, Spacing = 4,
				VerticalAlignment = VerticalAlignment.Center,
			};
			tag.Children.Add( Glyph( mark.Icon, 13, B( "SXText3Brush" ), 1.8 ) );
			tag.Children.Add( Center( T( mark.Text, 13, Weight.Regular, B( "SXText3Brush" ) ) ) );
			byline.Children.Add( tag );
		}
		column.Children.Add( byline );

		// The title wraps to at most two lines of 22 units each; a longer title ends in an
		// ellipsis.
		TextBlock heading = T( title, 17, Weight.Semibold, B( "SXTextBrush" ), true, 2, 22 );
		heading.Margin = new Thickness( 0, 6, 0, 0 );
		heading.IsHitTestVisible = false;
		column.Children.Add( heading );

		if ( pills.Count > 0 ) {
			StackPanel metadata = new() {
				Orientation = Orientation.Horizontal, Spacing = 6,
				Margin = new Thickness( 0, 8, 0, 0 ),
				IsHitTestVisible = false,
			};
			foreach ( Mark mark in pills ) metadata.Children.Add( Pill( mark.Text, mark.Icon ) );
			column.Children.Add( metadata );
		}

		// A null or empty excerpt adds nothing, so rows without one are shorter.
		if ( excerpt is { Length: > 0 } ) {
			TextBlock body = T( excerpt, 15, Weight.Regular, B( "SXText3Brush" ), true, 2, 21 );
			body.Margin = new Thickness( 0, 4, 0, 0 );
			body.IsHitTestVisible = false;
			column.Children.Add( body );
		}

		// The stats row appears only when at least one count is present, and each count becomes
		// its own button.
		if ( replies is not null || helpful is not null ) {
			StackPanel stats = new() {
				Orientation = Orientation.Horizontal, Spacing = 16,
				Margin = new Thickness( 0, 10, 0, 0 ),
				HorizontalAlignment = HorizontalAlignment.Left,
			};
			if ( replies is not null ) stats.Children.Add( Stat( replies, Icon.Replies ) );
			if ( helpful is not null ) stats.Children.Add( Stat( helpful, helpful.On ? Icon.HelpfulOn : Icon.Helpful ) );
			column.Children.Add( stats );
		}

		// The column has no background, so its empty areas still pass presses to the opener; only
		// hit-testable children, the stat buttons, catch them and run their own actions instead of
		// opening the row.
		column.IsHitTestVisible = true;
		card.Children.Add( column );

		Button? more = null;
		if ( menu is not null ) {
			Border chrome = new() {
				Width = 30, Height = 30,
				CornerRadius = new CornerRadius( 15 ),
				BorderBrush = B( "SXLineSoftBrush" ), BorderThickness = new Thickness( 1 ),
				Background = B( "SXSurfaceBrush" ),
				Child = Glyph( Icon.More, 16, B( "SXText2Brush" ), 1.8 ),
			};
			// The button's own action is a no-op; the flyout is attached through Click below so
			// the handler can anchor the flyout to the button itself.
			more = Plain( chrome, () => { }, Lang.T( "More" ) );
			more.HorizontalAlignment = HorizontalAlignment.Right;
			more.VerticalAlignment = VerticalAlignment.Top;
			more.Margin = new Thickness( 0, 11, 12, 0 );
			// Invisible at rest: hovering is what raises it, by watching the whole grid rather
			// than the button inside it.
			more.Opacity = 0;
			// menu is called on every opening, so each press gets a freshly built flyout.
			more.Click += ( _, _ ) => menu().ShowAt( more );
			card.Children.Add( more );

			// The same flyout on a secondary click anywhere on the card.
			card.ContextRequested += ( _, e ) => {
				// Handled keeps the request from reaching the card's parents. TryGetPosition fails
				// when the request comes from the keyboard, and the flyout then opens at the
				// card's default placement.
				e.Handled = true;
				if ( e.TryGetPosition( card, out Point where ) )
					menu().ShowAt( card, new FlyoutShowOptions { Position = where } );
				else menu().ShowAt( card );
			};
		}

		// Only enter and exit on the whole card are watched, so the wash and the more button stay
		// raised while the pointer moves over any child, including the more button.
		card.PointerEntered += ( _, _ ) => {
			wash.Opacity = 0.85;
			if ( more is not null ) more.Opacity = 1;
		};
		card.PointerExited += ( _, _ ) => {
			wash.Opacity = 0;
			if ( more is not null ) more.Opacity = 0;
		};

		return card;

		// The separator dot for the byline, built fresh on each call because one element cannot be
		// placed twice.
		FrameworkElement Dot() => Center( T( "·", 13, Weight.Regular, B( "SXText3Brush" ) ) );
	}

	/// <summary>Vertically centre a row's inline metadata, whatever line height its siblings carry.</summary>
	private static TextBlock Center( TextBlock block ) {
		block.VerticalAlignment = VerticalAlignment.Center;
		return block;
	}

	/// <summary>An icon-and-count button, brand ink once it is the viewer's own.</summary>
	private static Button Stat( Count count, Icon icon ) {
		// When On, both glyph and count take brand ink; otherwise the count lightens on hover.
		string tone = count.On ? "SXBrandInkBrush" : "SXText3Brush";

		StackPanel pair = new() {
			Orientation = Orientation.Horizontal, Spacing = 5,
			Padding = new Thickness( 0, 4, 0, 4 ),
			Children = { Glyph( icon, 16, B( tone ), 1.8 ) },
		};
		TextBlock words = Center( T( count.Text, 13, Weight.Medium, B( tone ) ) );
		pair.Children.Add( words );

		// The automation name falls back to the count text when no label is given.
		Button stat = Plain( pair, count.Action, count.Label ?? count.Text );
		// A busy count is disabled, so repeated presses cannot start its action again until the
		// caller rebuilds the row.
		stat.IsEnabled = !count.Busy;
		if ( count.On ) AutomationProperties.SetItemStatus( stat, Lang.T( "Selected" ) );
		else Hover( stat, () => words.Foreground = B( "SXText2Brush" ), () => words.Foreground = B( "SXText3Brush" ) );
		return stat;
	}

	/// <summary>The hairline between feed rows. What stops a column of text running into one.</summary>
	public static Border Divider() => new() {
		Height = 1, Background = B( "SXLineSoftBrush" ),
		Margin = new Thickness( 16, 0, 16, 0 ),
	};

	/// <summary>
	/// One feed row at rest, drawn in its own shape so the first data does not replace
	/// the page all at once.
	/// </summary>
	public static FrameworkElement RowSkeleton( bool excerpt = true ) {
		// The placeholder mirrors Row: 16 of padding, an 18-unit mark with a bar beside it for the
		// byline, a title bar, two excerpt bars when asked, and a closing bar where the stats sit.
		StackPanel row = new() { Padding = new Thickness( 16 ) };
		// Every shape in the placeholder is made through this one Shimmer, which is given the row.
		Shimmer light = new( row );

		StackPanel byline = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
		byline.Children.Add( light.Shape( 18, 18, new CornerRadius( 5 ), false ) );
		byline.Children.Add( Bar( 132, 10, 1, 0, light ) );
		row.Children.Add( byline );

		row.Children.Add( Bar( null, 14, 0.68, 12, light ) );
		if ( excerpt ) {
			row.Children.Add( Bar( null, 10, 0.94, 14, light ) );
			row.Children.Add( Bar( null, 10, 0.58, 8, light ) );
		}
		row.Children.Add( Bar( 120, 10, 1, 16, light ) );

		// The whole placeholder reads as a single Loading element, and the Content view keeps it
		// in the reader's content tree.
		AutomationProperties.SetName( row, Lang.T( "Loading" ) );
		AutomationProperties.SetAccessibilityView( row, AccessibilityView.Content );
		return row;
	}

	/// <summary>Three rows and two dividers, the feed's shape before any of it is there.</summary>
	public static FrameworkElement RowSkeletons() => new StackPanel {
		Children = { RowSkeleton(), Divider(), RowSkeleton( false ), Divider(), RowSkeleton() },
	};

	/// <summary>
	/// One line of <see cref="RowSkeleton"/>: at rest, or carried on <paramref name="light"/> so a
	/// loading surface sweeps a highlight across it.
	/// </summary>
	public static FrameworkElement Bar( double? width, double height, double share = 1, double top = 0, Shimmer? light = null ) {
		// Without a Shimmer the line is a plain pill, its radius half its height, filled from
		// Shimmer.Fill(false).
		Border line = light is null
			? new() {
				Height = height, CornerRadius = new CornerRadius( height / 2 ),
				Background = new SolidColorBrush( Shimmer.Fill( false ) ),
			}
			: light.Bar( width, height, false );
		line.HorizontalAlignment = HorizontalAlignment.Left;
		line.Margin = new Thickness( 0, top, 0, 0 );

		// A fractional width for an open line.
		if ( width is { } pinned ) line.Width = pinned;
		else {
			// An open line drops any fixed width and stretches inside a two-column grid whose star
			// widths are share and 1 - share. With share 0.68 the columns are 0.68* and 0.32*, so
			// the line covers 68% of the parent; with share 1 the second column is zero and the
			// line fills it.
			line.Width = double.NaN;
			Grid split = new() { Margin = new Thickness( 0, top, 0, 0 ) };
			split.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( share, GridUnitType.Star ) } );
			split.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 1 - share, GridUnitType.Star ) } );
			// The top margin moves from the line to the wrapping grid, so it is applied once.
			line.Margin = new Thickness( 0 );
			line.HorizontalAlignment = HorizontalAlignment.Stretch;
			split.Children.Add( line );
			return split;
		}

		// A pinned width returns the line itself, keeping the margin and left alignment set above.
		return line;
	}

	/// <summary>How a place that could not be reached tells itself: an ember that is keeping its distance, one line of words, and a way out when there is one.</summary>
	public static FrameworkElement Notice( string title, string line, EmberMood mood, string? button = null, Action? action = null, EmberPose pose = EmberPose.Inspect, double top = 40 ) {
		// Capped at 520 wide and centred; top sets the space above the panel, 40 by default.
		StackPanel panel = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 520, Margin = new Thickness( 0, top, 0, 24 ) };
		panel.Children.Add( new EmberView( 88, mood, EmberStage.Spark, pose ) { Height = 92, HorizontalAlignment = HorizontalAlignment.Center } );
		TextBlock heading = T( title, 19, Weight.Semibold, B( "SXTextBrush" ), true );
		heading.TextAlignment = TextAlignment.Center;
		heading.HorizontalAlignment = HorizontalAlignment.Center;
		// Marked as a level-two heading so screen readers can jump to it.
		AutomationProperties.SetHeadingLevel( heading, AutomationHeadingLevel.Level2 );
		panel.Children.Add( heading );
		// A null or empty line is left out.
		if ( line is { Length: > 0 } ) {
			TextBlock words = T( line, 15, Weight.Regular, B( "SXText2Brush" ), true, 0, 21 );
			words.TextAlignment = TextAlignment.Center;
			words.HorizontalAlignment = HorizontalAlignment.Center;
			panel.Children.Add( words );
		}
		// The button appears only when both its text and its action are given; either one alone
		// shows no button.
		if ( button is not null && action is not null ) {
			Button again = ShopKit.Sx( button, ShopKit.Look.Secondary, action );
			again.HorizontalAlignment = HorizontalAlignment.Center;
			again.Margin = new Thickness( 0, 8, 0, 0 );
			panel.Children.Add( again );
		}
		return panel;
	}

	/// <summary>A small amber bar with a line of text and a retry button.</summary>
	public static FrameworkElement Banner( string text, string retry, Action action ) {
		// The text takes the star column and wraps, while the retry button sizes to its content in
		// the second column.
		Grid row = new() {
			ColumnSpacing = 12, Padding = new Thickness( 14, 10, 10, 10 ),
			CornerRadius = new CornerRadius( 14 ), Background = B( "SXSunTintBrush" ),
		};
		row.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 1, GridUnitType.Star ) } );
		row.ColumnDefinitions.Add( new ColumnDefinition { Width = GridLength.Auto } );

		TextBlock words = T( text, 14, Weight.Medium, B( "SXSunInkBrush" ), true );
		words.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add( words );

		Button tap = ShopKit.Sx( retry, ShopKit.Look.Secondary, action );
		Grid.SetColumn( tap, 1 );
		row.Children.Add( tap );
		return row;
	}

	/// <summary>Small caps-weight section label ("ABOUT", "SETTINGS").</summary>
	public static TextBlock SectionLabel( string text )
		=> T( text, 13, Weight.Semibold, B( "SXText2Brush" ) );

	/// <summary>A context-menu row, glyph always leading.</summary>
	public static MenuFlyoutItem MenuItem( string text, Icon icon, Action action, bool danger = false ) {
		// The menu icon comes from the filled shapes in IconData, not the stroked ones Glyph
		// draws.
		MenuFlyoutItem item = new() {
			Text = text,
			Icon = new IconSourceElement { IconSource = new PathIconSource { Data = IconData( icon ) } },
		};
		// The destructive colour is chosen from Theme.Current once, when the item is built, so an
		// item that outlives a theme change keeps its first colour.
		if ( danger ) {
			// Fixed destructive ink.
			item.Foreground = ShopKit.Fixed( Theme.Current is ElementTheme.Dark ? 0xFF7B80u : 0xC4313Au );
		}
		item.Click += ( _, _ ) => action();
		return item;
	}

	/// <summary>
	/// Only six icons have filled menu shapes; every other icon gets the shared default path, so a
	/// menu item with any other icon shows that default.
	/// </summary>
	private static Geometry IconData( Icon icon ) => Pieces.Geometry( icon switch {
		Icon.Share => "M11 4h2v10h-2z M7 8l5-5 5 5-1.4 1.4L12 5.8 8.4 9.4z M5 13h2v5h10v-5h2v7H5z",
		Icon.Copy  => "M9 8h11v13H9z M11 10v9h7v-9z M4 3h11v3h-2V5H6v9h1v2H4z",
		Icon.Trash => "M4 6h16v2H4z M9 3h6v3H9z M6 8h12l-1 13H7z",
		Icon.Report => "M5 3h2v18H5z M7 4h11l-2 4 2 4H7z",
		Icon.Pencil => "M4 16l11-11 4 4-11 11H4z",
		Icon.Document => "M6 3h8l5 5v13H6z",
		_ => "M12 4a8 8 0 1 0 0.01 0z"
	} );

	/// <summary>
	/// Offer <paramref name="title"/> + <paramref name="link"/> to the OS share picker. The data
	/// package carries the title, the link as its description and as a web link, and a
	/// plain-text fallback of both.
	/// </summary>
	/// <param name="from">Anchor for the OS picker — any element in the calling window.</param>
	/// <param name="title">The share preview's title line.</param>
	/// <param name="link">An absolute URL; anything else is refused.</param>
	/// <param name="shared">Called on the element's dispatcher once the user picks a share target.</param>
	/// <returns>
	/// <c>false</c> if the picker could not be shown (no content island, non-absolute URL); the
	/// caller falls back to copying the link.
	/// </returns>
	public static bool Share( FrameworkElement from, string title, string link, Action? shared = null ) {
		// Without a XamlRoot, whose content island names the window, or with a link that is not
		// absolute, nothing is subscribed and false is returned.
		ContentIslandEnvironment? island = from.XamlRoot?.ContentIslandEnvironment;
		if ( island is null || !Uri.TryCreate( link, UriKind.Absolute, out Uri uri ) ) return false;

		try {
			// The share picker is tied to a window, so the island's window id is turned into the
			// native window handle the interop calls need.
			nint window = Win32Interop.GetWindowFromWindowId( island.AppWindowId );

			DataTransferManager manager = DataTransferManagerInterop.GetForWindow( window );

			// Declared null first so the lambda can refer to itself and unsubscribe on its first
			// run; each call's data is served once and does not pile up behind later shares.
			TypedEventHandler<DataTransferManager, DataRequestedEventArgs> asked = null;
			asked = ( sender, e ) => {
				sender.DataRequested -= asked;
				DataPackage data = e.Request.Data;
				data.Properties.Title = title;
				data.Properties.Description = link; // the linkable copy the receiver acts on
				data.SetWebLink( uri );
				data.SetText( title + " " + link ); // plain-text fallback for label-only hosts
			};
			manager.DataRequested += asked;

			// Any earlier share's chosen handler is removed before the new one is added, so only
			// the latest call's callback can fire.
			if ( s_chosen is not null ) manager.TargetApplicationChosen -= s_chosen;

			TypedEventHandler<DataTransferManager, TargetApplicationChosenEventArgs> chosen = null;
			// Declared null first so the handler can remove itself after the first pick.
			chosen = ( sender, _ ) => {
				sender.TargetApplicationChosen -= chosen;

				// If a newer share() subscribed during this one, leave its handler intact.
				if ( ReferenceEquals( s_chosen, chosen ) ) s_chosen = null;

				// The callback is queued on the element's dispatcher so it runs on that UI thread;
				// an element with no dispatcher drops it without calling it.
				DispatcherQueue queue = from.DispatcherQueue;
				if ( queue is null ) return;

				queue.TryEnqueue( () => shared?.Invoke() );
			};
			// Kept in the static field so the next call can find and remove it.
			s_chosen = chosen;
			manager.TargetApplicationChosen += chosen;

			// Returning true means only that the picker was asked for; shared runs only if the
			// user then picks a target.
			DataTransferManagerInterop.ShowShareUIForWindow( window );
			return true;
		}
		catch ( Exception failure ) when ( failure is COMException or InvalidOperationException or ArgumentException ) {
			// These failures from the interop or the picker become false so the caller can copy
			// the link instead.
			return false;
		}
	}

	/// <summary>Copy <paramref name="text"/> to the system clipboard.</summary>
	public static bool Copy( string text ) {
		try {
			// The text goes in a fresh package each time, replacing whatever the clipboard held.
			DataPackage data = new();
			data.SetText( text );
			Clipboard.SetContent( data );
			// Flush keeps the content on the clipboard after the app closes.
			Clipboard.Flush();
			return true;
		}
		catch ( Exception x ) when ( x is COMException or UnauthorizedAccessException ) {
			// A clipboard that another process holds or that denies access gives false instead of
			// throwing.
			return false;
		}
	}

	/// <summary>A count a row shows about itself, and what pressing it does.</summary>
	public sealed record Count( string Text, bool On, bool Busy, Action Action, string? Label = null );

	/// <summary>A quiet piece of metadata: a glyph and a word.</summary>
	public sealed record Mark( string Text, Icon Icon );

	/// <summary>The glyphs the community draws.</summary>
	public enum Icon {

		/// <summary>The helpful gesture, unfilled.</summary>
		Helpful,

		/// <summary>The helpful gesture, filled.</summary>
		HelpfulOn,

		/// <summary>The replies count.</summary>
		Replies,

		/// <summary>A globe.</summary>
		Globe,

		/// <summary>The reply gesture.</summary>
		Reply,

		/// <summary>The share gesture.</summary>
		Share,

		/// <summary>The report gesture.</summary>
		Report,

		/// <summary>The overflow menu.</summary>
		More,

		/// <summary>The lock.</summary>
		Lock,

		/// <summary>A chevron pointing down.</summary>
		ChevronDown,

		/// <summary>A chevron pointing forward.</summary>
		ChevronForward,

		/// <summary>A confirmation.</summary>
		Check,

		/// <summary>Add another community.</summary>
		Plus,

		/// <summary>The bell, outlined.</summary>
		Bell,

		/// <summary>The bell, filled.</summary>
		BellOn,

		/// <summary>Send.</summary>
		Send,

		/// <summary>A clock.</summary>
		Clock,

		/// <summary>Edit.</summary>
		Pencil,

		/// <summary>Close.</summary>
		Close,

		/// <summary>The mark of a community without one of its own.</summary>
		Grid,

		/// <summary>A document.</summary>
		Document,

		/// <summary>A chat.</summary>
		Chat,

		/// <summary>Sliders.</summary>
		Sliders,

		/// <summary>Remove.</summary>
		Trash,

		/// <summary>Copy.</summary>
		Copy,

		/// <summary>Wins.</summary>
		Trophy,

		/// <summary>Urges.</summary>
		Waves,

		/// <summary>The first thirty days.</summary>
		Calendar,

		/// <summary>Sleep.</summary>
		Moon,

		/// <summary>After a slip.</summary>
		Sprout,

		/// <summary>Relationships.</summary>
		People,

		/// <summary>Stress and anxiety.</summary>
		Wind,

		/// <summary>Loneliness.</summary>
		HeartBubble,

		/// <summary>Habits and routines.</summary>
		Routine,

		/// <summary>Phones and screens.</summary>
		Device,

		/// <summary>Motivation.</summary>
		Summit,

		/// <summary>Ask anything.</summary>
		Question,

		/// <summary>A shield.</summary>
		Shield,

		/// <summary>Information.</summary>
		Info,

		/// <summary>A flame.</summary>
		Flame,

		/// <summary>A chain.</summary>
		Link,

		/// <summary>A chevron pointing both up and down.</summary>
		ChevronUpDown,
	}

	/// <summary>How heavy the words in one piece of text are.</summary>
	public enum Weight { Regular, Medium, Semibold }
}
