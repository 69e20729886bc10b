/*
 * Builds the visual pieces of the challenges screens as fresh WinUI element trees, one static
 * factory call per piece, with no instance state. Brushes are looked up by theme key through B
 * each time an element is built, while prize and face colors come from two fixed static tables.
 * Larger pieces are composed from smaller ones: SwitcherFlyout assembles ListHeader, ListRow, Lead
 * and JoinKey, PersonRow places PersonFace (which uses Initials), and Lead falls back to Tile or
 * GlyphTile. Callers pass plain Actions, which are wired to click handlers; every element returned
 * belongs to its caller and can be placed in only one parent.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Challenges;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using System;
using System.Linq;
using System.Collections.Generic;
using Collections = System.Collections;
using Colors = Microsoft.UI.Colors;

namespace CalneTo.App.Challenges;

/// <summary>The Challenges design surface.</summary>
internal static class ChallengesKit
{
	/// <summary>
	/// Icon code points passed to ShopKit.Glyph as font glyphs; each constant's name says where it
	/// is used.
	/// </summary>
	public const string GlobeGlyph = "\uE774", LockGlyph = "\uE72E", ShareGlyph = "\uE72D", MoreGlyph = "\uE712", DownGlyph = "\uE70D";
	public const string CalendarGlyph = "\uE787", CopyGlyph = "\uE8C8", RefreshGlyph = "\uE72C", CheckGlyph = "\uE73E", FlagGlyph = "\uE7C1";
	public const string StarGlyph = "\uE734", ClockGlyph = "\uE823", BookGlyph = "\uE736", AddGlyph = "\uE710", ChevronGlyph = "\uE76C", PeopleGlyph = "\uE716";

	/// <summary>
	/// Every theme-keyed color in this class goes through this lookup, so a key missing from the
	/// theme surfaces wherever the element is built.
	/// </summary>
	public static Brush B(string key) => Theme.Get(key);

	/// <summary>A color that stays put across themes.</summary>
	public static Brush Fixed(uint rgb, double alpha = 1) => ShopKit.Fixed(rgb, alpha);

	/// <summary>
	/// Chooses the light or dark color once, when the brush is made, by reading Theme.Current; an
	/// element built this way keeps that color until it is rebuilt. The alpha applies only to the
	/// dark color.
	/// </summary>
	private static Brush Dyn(uint light, uint dark, double darkAlpha = 1) => Theme.Current != ElementTheme.Dark ? Fixed(light) : Fixed(dark, darkAlpha);

	/// <summary>Nunito: anything that is words to a person.</summary>
	public static TextBlock Words(string text, double size, Windows.UI.Text.FontWeight weight, string brush = "SXTextBrush", bool wrap = false) => Kit.Nunito(text, size, weight, brush, wrap);

	/// <summary>
	/// The standard card: surface fill, a 1px soft outline and rounded corners (20 unless given);
	/// the caller picks the padding.
	/// </summary>
	public static Border Surface(UIElement child, Thickness padding, double radius = 20) => new()
	{
		Background = B("SXSurfaceBrush"),
		BorderBrush = B("SXLineSoftBrush"),
		BorderThickness = new Thickness(1),
		CornerRadius = new CornerRadius(radius),
		Padding = padding,
		Child = child,
	};

	/// <summary>A section's header: an overline, and at its end a link or a note.</summary>
	public static Grid ListHeader(string title, string note = null, (string Text, Action Act)? link = null)
	{
		// Two columns: the overline stretches in the star column and the trailing link or note
		// sizes to its content at the right.
		var grid = new Grid { MinHeight = 24, Padding = new Thickness(4, 8, 4, 8) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// The title is upper-cased with the invariant culture, so the result does not depend on
		// the user's locale.
		var overline = Kit.Text(title.ToUpperInvariant(), "SXOverline", "SXText3Brush");
		// Marked as a level-2 heading so screen readers can jump between sections.
		AutomationProperties.SetHeadingLevel(overline, AutomationHeadingLevel.Level2);
		grid.Children.Add(overline);
		FrameworkElement trail = null;
		// A link takes precedence: when both a link and a note are given, the note is not shown.
		// The link's own text also serves as the button's accessible name.
		if (link is { } l) trail = Learn.LearnKit.Plain(Words(l.Text, 13, FontWeights.Black, "SXBrandInkBrush"), l.Act, l.Text);
		else if (note != null) trail = Words(note, 13, FontWeights.ExtraBold, "SXText3Brush");
		// With neither a link nor a note, the second column stays empty and takes no width.
		if (trail != null)
		{
			trail.HorizontalAlignment = HorizontalAlignment.Right;
			trail.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(trail, 1);
			grid.Children.Add(trail);
		}
		return grid;
	}

	/// <summary>The mark of a challenge: an official one wears the ember on brand tint, a prize one a
	/// colored tile with a flag.</summary>
	public static FrameworkElement Tile(bool official, int hue, double size)
	{
		// The corner radius is 32% of the side, rounded; for a 36px tile that is 11.52, which
		// rounds to 12.
		var r = Math.Round(size * 0.32);
		var grid = new Grid { Width = size, Height = size, CornerRadius = new CornerRadius(r) };
		// The tile is decoration, so it is kept out of the automation tree; the row that holds it
		// carries the name.
		AutomationProperties.SetAccessibilityView(grid, AccessibilityView.Raw);
		if (official)
		{
			// The grid's own background shows only along the 3px strip left under the inner face
			// border, which gives the tile a darker lower lip.
			grid.Background = Dyn(0xD3C9FC, 0x000000, 0.25);
			grid.Children.Add(new Border { Background = B("SXBrandTintBrush"), CornerRadius = new CornerRadius(r), Margin = new Thickness(0, 0, 0, 3) });
			// The ember image is decoded at three times the tile size so it stays sharp on
			// high-DPI screens, and its negative bottom margin shifts it down by a tenth of the
			// size.
			grid.Children.Add(new Image
			{
				Source = new BitmapImage(new Uri("ms-appx:///Assets/Ember/EmberStage1.png"))
				{
					DecodePixelWidth = (int)(size * 3),
				},
				Width = size * 0.96,
				Stretch = Stretch.Uniform,
				VerticalAlignment = VerticalAlignment.Bottom,
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0, 0, 0, -size * 0.10),
			});
		}
		else
		{
			// The hue is clamped rather than wrapped: a negative hue gives the first entry and one
			// past the end gives the last. The edge color fills the grid, and the face color fills
			// the inset border above it.
			var (bg, fg, inkDark) = Hues[Math.Clamp(hue, 0, Hues.Length - 1)];
			grid.Background = Fixed(fg);
			grid.Children.Add(new Border { Background = Fixed(bg), CornerRadius = new CornerRadius(r), Margin = new Thickness(0, 0, 0, 3) });
			// The glyph is 42% of the tile, rounded, and lifted 3px to line up with the face
			// border rather than with the lip. The entry's flag setting picks dark ink for the
			// light yellow face and white for the rest.
			var flag = ShopKit.Glyph(FlagGlyph, Math.Round(size * 0.42), Fixed(inkDark ? 0x19171Fu : 0xFFFFFFu), true);
			flag.HorizontalAlignment = HorizontalAlignment.Center;
			flag.VerticalAlignment = VerticalAlignment.Center;
			flag.Margin = new Thickness(0, 0, 0, 3);
			grid.Children.Add(flag);
		}
		return grid;
	}

	/// <summary>A row's leading mark: the challenge's tile, a crown for a placing, or a glyph tile.</summary>
	public static FrameworkElement Lead(RowLead lead, double size = 30)
	{
		// Challenge and Longest each return a complete element here; every other kind falls through to
		// the glyph tile below.
		switch (lead.Kind)
		{
			case LeadKind.Challenge:
				return Tile(lead.Official, lead.Hue, size);
			case LeadKind.Longest:
				return new Border
				{
					Width = size,
					Height = size,
					CornerRadius = new CornerRadius(Math.Round(size * 0.32)),
					Background = B("SXSunTintBrush"),
					Child = Learn.LearnKit.Crown(size * 0.52, B("SXSunInkBrush")),
				};
		}
		// Results and Create map to their own glyph and tint pair, and any kind not listed gets the sky
		// pair.
		var (glyph, tint, ink) = lead.Kind switch
		{
			LeadKind.Results => (StarGlyph, "SXSunTintBrush", "SXSunInkBrush"),
			LeadKind.Longest => ("\uE9F9", "SXLeafTintBrush", "SXLeafInkBrush"),
			LeadKind.Create => (AddGlyph, "SXBrandTintBrush", "SXBrandInkBrush"),
			_ => ("\uE8D7", "SXSkyTintBrush", "SXSkyInkBrush"),
		};
		return GlyphTile(glyph, tint, ink, size);
	}

	/// <summary>A rounded tile of tint with the ink's glyph on it.</summary>
	public static Border GlyphTile(string glyph, string tint, string ink, double size = 32) => new()
	{
		Width = size,
		Height = size,
		CornerRadius = new CornerRadius(Math.Round(size * 0.32)),
		Background = B(tint),
		Child = new Viewbox
		{
			Width = size * 0.5, Height = size * 0.5,
			Child = ShopKit.Glyph(glyph, 20, B(ink), true),
		},
	};

	/// <summary>A tappable row: lead, name over its subtitle, a trailing mark, announced as one
	/// phrase.</summary>
	public static FrameworkElement ListRow(string title, string line, FrameworkElement lead, FrameworkElement trail = null, Action action = null, bool lit = false)
	{
		// Three columns: the lead and trail size to their content, and the texts take whatever
		// width is left. MinHeight keeps rows without a subtitle as tall as those with one.
		var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 8, 10, 8), MinHeight = 56, CornerRadius = new CornerRadius(14) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// The caller's lead and trail elements are changed in place and parented into this grid,
		// so each one can be used in only one row.
		lead.VerticalAlignment = VerticalAlignment.Center;
		grid.Children.Add(lead);
		var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
		texts.Children.Add(Words(title, 15, FontWeights.Black, lit ? "SXBrandInkBrush" : "SXTextBrush"));
		if (line != null) texts.Children.Add(Words(line, 13, FontWeights.ExtraBold, "SXText3Brush"));
		Grid.SetColumn(texts, 1);
		grid.Children.Add(texts);
		if (trail != null)
		{
			trail.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(trail, 2);
			grid.Children.Add(trail);
		}
		// A lit row keeps its brand tint permanently; the hover handlers below skip lit rows so
		// that tint is never overwritten.
		if (lit) grid.Background = B("SXBrandTintBrush");
		// Without an action the row is returned bare, so it cannot be focused and does not react
		// to hover.
		if (action == null) return grid;
		// The accessible name joins title and subtitle with a comma, so a screen reader reads the
		// row as one phrase, such as "Title, subtitle".
		var button = Learn.LearnKit.Plain(grid, action, line == null ? title : title + ", " + line);
		button.PointerEntered += (_, _) => { if (!lit) grid.Background = Theme.Wash(grid, "SXText", 0.05); };
		button.PointerExited += (_, _) => { if (!lit) grid.Background = Theme.Clear; };
		return button;
	}

	/// <summary>
	/// The trailing mark for rows whose tap navigates somewhere.
	/// </summary>
	public static FontIcon Chevron() => ShopKit.Glyph(ChevronGlyph, 12, B("SXText3Brush"), true);

	/// <summary>The page's one number, huge in Fredoka, over its line. The lead, a stamp, sits beside it.</summary>
	public static FrameworkElement BigStat(string value, string line, string ink = "SXTextBrush", FrameworkElement lead = null)
	{
		// The texts sit at the bottom so the number's baseline area lines up with a lead placed
		// beside it.
		var texts = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Bottom };
		texts.Children.Add(Kit.Fredoka(value, 40, ink));
		texts.Children.Add(Words(line, 14, FontWeights.ExtraBold, "SXText3Brush"));
		// Without a lead, the bare text stack is returned and no horizontal row is built.
		if (lead == null) return texts;
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
		lead.VerticalAlignment = VerticalAlignment.Bottom;
		// The caller's lead is bottom-aligned and raised 3px in place, which overwrites any margin
		// it already had.
		lead.Margin = new Thickness(0, 0, 0, 3);
		row.Children.Add(lead);
		row.Children.Add(texts);
		return row;
	}

	/// <summary>A status pill: a capsule of tint with a check, or the given icon, and its words.</summary>
	public static Border StatusPill(string text, Tone tone, FrameworkElement icon = null)
	{
		// Any tone other than Leaf or Sun, which today means Brand, uses the brand tint and ink.
		var (tint, ink) = tone switch
		{
			Tone.Leaf => ("SXLeafTintBrush", "SXLeafInkBrush"),
			Tone.Sun => ("SXSunTintBrush", "SXSunInkBrush"),
			_ => ("SXBrandTintBrush", "SXBrandInkBrush"),
		};
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
		// The default check is drawn in the tone's ink, but a caller-supplied icon keeps its own
		// colors.
		row.Children.Add(icon ?? ShopKit.Glyph(CheckGlyph, 15, B(ink), true));
		row.Children.Add(Words(text, 15, FontWeights.Black, ink));
		return new Border
		{
			Background = B(tint),
			CornerRadius = new CornerRadius(20),
			Height = 40,
			Padding = new Thickness(16, 0, 16, 0),
			Child = row,
		};
	}

	/// <summary>A prose notice in a tinted capsule, with an optional trailing action.</summary>
	public static Border Callout(string text, string tint, string ink, string glyph, (string Text, Action Act)? action = null)
	{
		// Icon, wrapping prose and optional button take one column each; only the prose column
		// stretches, so long text wraps instead of pushing the button out.
		var grid = new Grid { ColumnSpacing = 12 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var icon = ShopKit.Glyph(glyph, 16, B(ink), true);
		icon.VerticalAlignment = VerticalAlignment.Center;
		grid.Children.Add(icon);
		// The text is always drawn in the secondary text color; the ink parameter colors only the
		// icon.
		var words = Words(text, 14, FontWeights.ExtraBold, "SXText2Brush", true);
		words.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(words, 1);
		grid.Children.Add(words);
		if (action is { } a)
		{
			// The action is shown as a secondary-look button, built with the same two flags that
			// Problem passes.
			var button = ShopKit.Sx(a.Text, ShopKit.Look.Secondary, a.Act, true, true);
			Grid.SetColumn(button, 2);
			grid.Children.Add(button);
		}
		return new Border { Background = B(tint), CornerRadius = new CornerRadius(16), Padding = new Thickness(16, 12, 16, 12), Child = grid };
	}

	/// <summary>The crowd's shape: how many are still standing, over a bar of standing, new seeds and
	/// the quiet, with a counted row for each and an optional foot line.</summary>
	public static Border Crowd(Cohort c, string foot)
	{
		// Spacing is zero because each count row carries its own vertical padding and divider.
		var stack = new StackPanel { Spacing = 0 };
		var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		head.Children.Add(Kit.Fredoka(ChallengeFormat.Number(c.Standing), 34, "SXTextBrush"));
		var standing = Words(Lang.T("still standing"), 18, FontWeights.Black, "SXTextBrush");
		standing.VerticalAlignment = VerticalAlignment.Bottom;
		standing.Margin = new Thickness(0, 0, 0, 7);
		head.Children.Add(standing);
		stack.Children.Add(head);
		// Standing and New seed always appear, even when their count is zero; Quiet is added only
		// when it is positive. Only the seed segment gets an outline ring.
		var bar = new List<(string Label, int Count, Brush Fill, Brush Ring)>
		{
			(Lang.T("Standing"), c.Standing, B("SXLeafBrush"), null),
			(Lang.T("New seed"), c.Seeds, B("SXSunTintBrush"), B("SXSunEdgeBrush")),
		};
		if (c.Quiet > 0) bar.Add((Lang.T("Quiet"), c.Quiet, B("SXSunkBrush"), null));
		// The total is at least 1, so the minimum width below is never derived from zero.
		var barTotal = Math.Max(bar.Sum(p => p.Count), 1);
		var rail = new Grid { Height = 12, ColumnSpacing = 4, Margin = new Thickness(0, 16, 0, 8) };
		foreach (var (p, i) in bar.Select((p, i) => (p, i)))
		{
			// Each segment's star weight is its count, but never less than 1/60 of the total, so
			// an empty group still shows a sliver. For example, Standing 100, Seeds 0 and Quiet 20
			// give a total of 120, a floor of 2, and weights of 100, 2 and 20.
			rail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(p.Count, barTotal / 60.0), GridUnitType.Star) });
			// The same Fill and Ring pair colors the bar segment and the legend dot, so each row
			// can be matched to its slice.
			var seg = new Border { Background = p.Fill, BorderBrush = p.Ring, BorderThickness = new Thickness(p.Ring == null ? 0 : 1.5), CornerRadius = new CornerRadius(4) };
			Grid.SetColumn(seg, i);
			rail.Children.Add(seg);
		}
		stack.Children.Add(rail);
		for (var i = 0; i < bar.Count; i++)
		{
			var p = bar[i];
			// Every row except the last gets a 1px bottom line, so dividers appear only between
			// rows.
			var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 10, 0, 10), BorderBrush = B("SXLineSoftBrush"), BorderThickness = new Thickness(0, 0, 0, i < bar.Count - 1 ? 1 : 0) };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
			{
				Width = 10, Height = 10,
				Fill = p.Fill, Stroke = p.Ring, StrokeThickness = p.Ring == null ? 0 : 1.5,
				VerticalAlignment = VerticalAlignment.Center,
			});
			var name = Words(p.Label, 15, FontWeights.Black, "SXText2Brush");
			Grid.SetColumn(name, 1);
			row.Children.Add(name);
			var count = Kit.Fredoka(ChallengeFormat.Number(p.Count), 16, "SXTextBrush");
			Grid.SetColumn(count, 2);
			row.Children.Add(count);
			stack.Children.Add(row);
		}
		// A null foot leaves out the whole footer, clock icon included.
		if (foot != null)
		{
			var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 12, 0, 0) };
			footer.Children.Add(ShopKit.Glyph(ClockGlyph, 13, B("SXText3Brush"), true));
			footer.Children.Add(Words(foot, 13, FontWeights.ExtraBold, "SXText3Brush"));
			stack.Children.Add(footer);
		}
		return Surface(stack, new Thickness(22, 20, 22, 20));
	}

	/// <summary>The prize tiles' colors: face, edge, and whether the flag on it is dark.</summary>
	private static readonly (uint Bg, uint Fg, bool Ink)[] Hues =
	{
		(0x6A9E25, 0x3F6B0E, false),
		(0x1A88D0, 0x0B6AA8, false),
		(0xD93A42, 0xB42A31, false),
		(0xFFC53D, 0xE0A21A, true),
		(0x8250E6, 0x5429AE, false),
	};

	/// <summary>A face: a circle in a color of its own with the initials on it, the photo over them when
	/// there is one. An anonymous or nameless face is a plain circle.</summary>
	private static readonly uint[] FaceHues = { 0x2B7BB9, 0xB5452B, 0x9C3A8C, 0x1E7A6E, 0x8A5A14, 0x5545B8, 0xB83A55, 0x3F7F2B };

	/// <summary>
	/// Returns a fixed-size circle, marked raw for automation. name and id must not be null,
	/// because name is trimmed and id's length is read. An anonymous face, or a name made only of
	/// whitespace, gets a plain sunk circle with no initials and no photo.
	/// </summary>
	public static FrameworkElement PersonFace(Face face, string name, string id, double size = 40)
	{
		var root = new Grid { Width = size, Height = size };
		AutomationProperties.SetAccessibilityView(root, AccessibilityView.Raw);
		// The double modulo keeps the index in range even when HueOf is negative; with eight
		// colors, -3 becomes (-3 + 8) % 8 = 5.
		var hue = (Challenge.HueOf(id) % FaceHues.Length + FaceHues.Length) % FaceHues.Length;
		if (face.Anonymous || name.Trim().Length == 0)
		{
			root.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = B("SXSunkBrush") });
			return root;
		}
		// The id's length shifts the color once more. Continuing the example, a hue of 5 and an id
		// of six characters give (5 + 6) % 8 = 3.
		root.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = Fixed(FaceHues[(hue + id.Length) % FaceHues.Length]) });
		// The initials are sized to 38% of the circle and always drawn white, whatever the text
		// brush says.
		var initials = Kit.Nunito(Initials(name), size * 0.38, FontWeights.Bold, "SXTextBrush");
		initials.Foreground = Fixed(0xFFFFFF);
		initials.HorizontalAlignment = HorizontalAlignment.Center;
		initials.VerticalAlignment = VerticalAlignment.Center;
		root.Children.Add(initials);
		// The photo is added last, so it is layered over the initials.
		if (face.PhotoUrl is { } url) root.Children.Add(FaceImages.Photo(url, size));
		return root;
	}

	/// <summary>
	/// Splits only on spaces and drops empty pieces, so repeated spaces do no harm. No words gives
	/// "", one word gives its first character, and more than one gives the first character of the
	/// first and last words, upper-cased: "red fox" becomes "RF".
	/// </summary>
	public static string Initials(string name)
	{
		var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		return parts.Length switch
		{
			0 => "",
			1 => parts[0][..1].ToUpperInvariant(),
			_ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
		};
	}

	/// <summary>A small overlapped strip of the first few faces, each ringed in the surface color, with
	/// the ember where there is no photo.</summary>
	public static FrameworkElement Faces(IReadOnlyList<Face> faces, double size = 26, int limit = 4)
	{
		// The negative spacing overlaps each badge by 27% of its size; at 24px that is -6.48. The
		// surface-colored 2px ring keeps the overlapped edges apart.
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -size * 0.27 };
		// Only the first limit faces are drawn; a limit of zero or less yields an empty strip, and
		// no count of the rest is shown.
		foreach (var (f, i) in faces.Take(limit).Select((f, i) => (f, i)))
		{
			var badge = new Border
			{
				Width = size, Height = size,
				CornerRadius = new CornerRadius(size / 2),
				BorderBrush = B("SXSurfaceBrush"), BorderThickness = new Thickness(2),
				Background = B("SXBrandTintBrush"),
			};
			// A face without a photo shows the ember inset by 14% of the badge on the brand tint;
			// initials are not used in this strip.
			if (f.PhotoUrl is { } url) badge.Child = FaceImages.Photo(url, size);
			else badge.Child = new Image
			{
				Source = new BitmapImage(new Uri("ms-appx:///Assets/Ember/EmberStage1.png")),
				Margin = new Thickness(size * 0.14),
			};
			row.Children.Add(badge);
		}
		return row;
	}

	/// <summary>A person's row: rank, face, name with the status under it, then the run.</summary>
	public static FrameworkElement PersonRow(int? rank, Member m, string status, string statusInk, string run, bool divider)
	{
		// The user's own row is set apart by the brand tint behind it.
		var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(8, 9, 8, 9), CornerRadius = new CornerRadius(12) };
		if (m.You) row.Background = B("SXBrandTintBrush");
		// Rank gets a fixed 30px column so names line up whether or not a row is ranked.
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		// An unranked row shows an empty place, and first place is drawn in the sun ink.
		var place = Kit.Fredoka(rank is { } r ? ChallengeFormat.Number(r) : "", 16, rank == 1 ? "SXSunInkBrush" : "SXText3Brush");
		place.VerticalAlignment = VerticalAlignment.Center;
		place.HorizontalAlignment = HorizontalAlignment.Center;
		row.Children.Add(place);

		var face = PersonFace(m.Face, m.Name, m.Id, 36);
		Grid.SetColumn(face, 1);
		row.Children.Add(face);

		var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
		var nameLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		// An empty name is shown as the localized "Someone".
		nameLine.Children.Add(Words(m.Name.Length > 0 ? m.Name : Lang.T("Someone"), 15, FontWeights.Black, "SXTextBrush"));
		// The "You" badge is added only when the row is the user's and the shown name is not
		// literally "You", so the word is not repeated.
		if (m.You && m.Name != "You") nameLine.Children.Add(new Border
		{
			Background = B("SXBrandBrush"), CornerRadius = new CornerRadius(6),
			Padding = new Thickness(6, 0, 6, 1), VerticalAlignment = VerticalAlignment.Center,
			Child = Words(Lang.T("You"), 11, FontWeights.Black, "SXOnBrandBrush"),
		});
		texts.Children.Add(nameLine);
		texts.Children.Add(Words(status, 13, FontWeights.ExtraBold, statusInk));
		Grid.SetColumn(texts, 2);
		row.Children.Add(texts);

		var amount = Kit.Fredoka(run, 16, "SXLeafInkBrush");
		amount.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(amount, 3);
		row.Children.Add(amount);
		// With a rank, the accessible name reads the name, the place and the run; without one, it
		// is the member's name alone.
		AutomationProperties.SetName(row, rank is { } placed ? Lang.F("{0}, place {1}, {2}", m.Name, placed, run) : m.Name);

		// The divider is placed above the row and indented 50px, which is 8 padding plus the 30px
		// rank column plus 12 spacing, so the line starts at the face.
		if (!divider) return row;
		return new StackPanel { Children =
		{
			new Border { Height = 1, Background = B("SXLineSoftBrush"), Margin = new Thickness(50, 0, 8, 0) },
			row,
		} };
	}

	/// <summary>A single-choice segmented control: the pressed cell risen, the rest sunk.</summary>
	public static FrameworkElement Segmented(IReadOnlyList<string> options, int selected, Action<int> pick, string label)
	{
		// The track is the sunk background, and the 3px padding leaves a rim around the raised
		// selected cell.
		var track = new Grid
		{
			Background = B("SXSunkBrush"),
			CornerRadius = new CornerRadius(14),
			Padding = new Thickness(3),
			Height = 40,
		};
		// The label names the whole group for assistive tech; each cell is named by its own option
		// text.
		AutomationProperties.SetName(track, label);
		// Column weights are each option's length plus 4, so longer words get wider cells without
		// starving short ones. "Week" (8) next to "All time" (12) splits the width 8:12.
		for (var i = 0; i < options.Count; i++) track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(options[i].Length + 4, GridUnitType.Star) });
		for (var i = 0; i < options.Count; i++)
		{
			// A selected index outside the list's range leaves every cell sunk.
			var on = i == selected;
			var cell = new Border
			{
				CornerRadius = new CornerRadius(11),
				Background = on ? B("SXSurfaceBrush") : Theme.Clear,
				BorderBrush = on ? B("SXLineBrush") : null,
				BorderThickness = new Thickness(on ? 1 : 0),
				Child = new TextBlock
				{
					Text = options[i],
					FontSize = 14,
					FontWeight = FontWeights.Black,
					FontFamily = (FontFamily)Application.Current.Resources["SXTextBlackFont"],
					Foreground = B(on ? "SXTextBrush" : "SXText2Brush"),
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
					TextTrimming = TextTrimming.CharacterEllipsis,
				},
			};
			// The loop index is copied so each cell's handler reports its own index and not the
			// loop's final value.
			var index = i;
			var button = Learn.LearnKit.Plain(cell, () => pick(index), options[i]);
			// The button is stretched vertically so the cell fills the track's height and the
			// whole cell can be tapped.
			button.VerticalAlignment = VerticalAlignment.Stretch;
			button.VerticalContentAlignment = VerticalAlignment.Stretch;
			Grid.SetColumn(button, i);
			track.Children.Add(button);
		}
		return track;
	}

	/// <summary>A quiet round icon button. A name states which it is, because a glyph alone says nothing.
	/// Brand-ringed on point.</summary>
	public static Button QuietIcon(string glyph, string name, Action action = null)
	{
		// A fixed 36px circle whose soft outline turns brand-colored while the pointer is over it.
		var face = new Border
		{
			Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
			Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineSoftBrush"), BorderThickness = new Thickness(1),
			Child = ShopKit.Glyph(glyph, 15, B("SXText2Brush"), true),
		};
		var button = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Content = face };
		// The name is used as both the accessible name and the tooltip, because the glyph alone
		// gives no text.
		AutomationProperties.SetName(button, name);
		ToolTipService.SetToolTip(button, name);
		// A null action leaves the button with no click handler, but it still reacts to hover.
		if (action != null) button.Click += (_, _) => action();
		button.PointerEntered += (_, _) => face.BorderBrush = B("SXBrandBrush");
		button.PointerExited += (_, _) => face.BorderBrush = B("SXLineSoftBrush");
		return button;
	}

	/// <summary>The join key in its looks: joining, joined, and ready to join.</summary>
	public static Button JoinKey(string title, JoinPhase phase, Action join, bool small = false) => phase switch
	{
		JoinPhase.Joining => ShopKit.Sx(Lang.T("Joining…"), ShopKit.Look.Primary, null, small, false),
		JoinPhase.Joined => ShopKit.Sx(Lang.T("You’re in"), ShopKit.Look.Leaf, () => { }, small, true, CheckGlyph),
		// Joinable and Failed render identically.
		_ => ShopKit.Sx(title, ShopKit.Look.Primary, join, small, true),
	};

	/// <summary>The challenge glyph: a little sprout drawn as a round-capped stroke.</summary>
	public static FrameworkElement Sprout(double size, Brush ink) => new Viewbox
	{
		Width = size,
		Height = size,
		Child = new Microsoft.UI.Xaml.Shapes.Path
		{
			Data = FirstRun.Pieces.Geometry("M10,18 L10,9 M10,11 C10,6 6,4 2,4 C2,8 5,11 10,11 M10,9 C10,5 13,2 18,2 C18,6 15,9 10,9"),
			Stroke = ink,
			StrokeThickness = 2.4,
			StrokeStartLineCap = PenLineCap.Round,
			StrokeEndLineCap = PenLineCap.Round,
			StrokeLineJoin = PenLineJoin.Round,
			Width = 20,
			Height = 20,
		},
	};

	/// <summary>The shape of the page while its facts arrive.</summary>
	public static FrameworkElement Skeleton(string loading)
	{
		// The placeholder mirrors the loaded page: a header block, two stat columns, a full-width
		// bar, then two equal cards. The loading text names the whole stack for screen readers.
		var stack = new StackPanel { Spacing = 22 };
		AutomationProperties.SetName(stack, loading);
		stack.Children.Add(Kit.Row(16, Block(52, 52, 17), Kit.Stack(8, Block(320, 28), Block(200, 14))));
		stack.Children.Add(Kit.Row(44,
			Kit.Stack(8, Block(140, 40), Block(110, 14)),
			Kit.Stack(8, Block(110, 40), Block(90, 14))));
		// A NaN width lets this block size to its container. It is the third child added, which is
		// why it is found by index two below and set to stretch; otherwise the Left alignment from
		// cat would collapse it. Adding or reordering children above it changes which element that
		// index reaches.
		stack.Children.Add(Block(double.NaN, 56, 28));
		var pair = new Grid { ColumnSpacing = 24 };
		pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		var a = Surface(new Grid { Height = 220 }, new Thickness(0));
		var b = Surface(new Grid { Height = 220 }, new Thickness(0));
		Grid.SetColumn(b, 1);
		pair.Children.Add(a);
		pair.Children.Add(b);
		stack.Children.Add(pair);
		((Border)stack.Children[2]).HorizontalAlignment = HorizontalAlignment.Stretch;
		return stack;
	}

	/// <summary>A failure that says what went wrong, and where to go on.</summary>
	public static FrameworkElement Problem(string title, string line, (string Text, Action Act)? action)
	{
		// Centered column with generous padding; the card around it has none, so this padding sets
		// the spacing inside the card.
		var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(24, 40, 24, 40) };
		// A sleepy, awkward ember gives the error panel its face.
		var ember = new EmberView(110, EmberMood.Oops, EmberStage.Spark, EmberPose.Idle, EmberWear.None) { HorizontalAlignment = HorizontalAlignment.Center };
		stack.Children.Add(ember);
		var head = Kit.Fredoka(title, 24, "SXTextBrush");
		head.HorizontalAlignment = HorizontalAlignment.Center;
		stack.Children.Add(head);
		var words = Words(line, 15, FontWeights.ExtraBold, "SXText3Brush", true);
		words.HorizontalAlignment = HorizontalAlignment.Center;
		words.TextAlignment = TextAlignment.Center;
		stack.Children.Add(words);
		// The retry action is optional; when it is given, it is shown as a secondary button with
		// the refresh glyph.
		if (action is { } a)
		{
			var act = ShopKit.Sx(a.Text, ShopKit.Look.Secondary, a.Act, true, true, RefreshGlyph);
			act.HorizontalAlignment = HorizontalAlignment.Center;
			act.Margin = new Thickness(0, 6, 0, 0);
			stack.Children.Add(act);
		}
		return Surface(stack, new Thickness(0));
	}

	/// <summary>The switcher: each section's header and its rows, with a chevron where a tap walks to
	/// that place, or the join key where one key does.</summary>
	public static Flyout SwitcherFlyout(IReadOnlyList<BoardSection> sections, string shown, IReadOnlyDictionary<string, JoinPhase> joins, Action<RowTarget> pick, Action<string> join)
	{
		// The flyout opens under its anchor, aligned to the anchor's left edge.
		var flyout = new Flyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft };
		var root = new StackPanel { Spacing = 2, Width = 380, Padding = new Thickness(4) };
		foreach (var section in sections)
		{
			// A section header gets a link only when both its text and its target exist. Tapping
			// the link closes the flyout before pick runs.
			if (section.Title != null) root.Children.Add(ListHeader(section.Title, null,
				section.Link is { } l && section.LinkTarget is { } target ? (l, () => { flyout.Hide(); pick(target); }) : null));
			foreach (var row in section.Rows)
			{
				FrameworkElement trail;
				// Join phases are read once, when the flyout is built; an id missing from joins
				// gets the enum's default value. Tapping the join key calls join without closing
				// the flyout.
				if (row.Joinable is { } id)
				{
					joins.TryGetValue(id, out var phase);
					trail = JoinKey(Lang.T("Join"), phase, () => join(id), true);
				}
				else trail = Chevron();
				// A row whose join failed shows a retry message in place of its usual subtitle.
				var line = row.Joinable is { } j && joins.TryGetValue(j, out var mine) && mine == JoinPhase.Failed
					? Lang.T("That didn’t go through. Try again.")
					: row.Sub;
				// Tapping a row closes the flyout, then hands its target to pick. The row is lit
				// only when it names a challenge and that challenge equals the shown one.
				root.Children.Add(ListRow(row.Title, line, Lead(row.Lead, 36), trail, () => { flyout.Hide(); pick(row.Target); }, row.Challenge != null && row.Challenge == shown));
			}
		}
		// The list scrolls once it would pass 520px of height.
		flyout.Content = new ScrollViewer { Content = root, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		var presenter = new Style(typeof(FlyoutPresenter));
		presenter.Setters.Add(new Setter(Control.BackgroundProperty, B("SXSurfaceBrush")));
		presenter.Setters.Add(new Setter(Control.BorderBrushProperty, B("SXLineBrush")));
		presenter.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(16)));
		presenter.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6)));
		// A 420 maximum width leaves room for the 380px list plus the padding and border around
		// it.
		presenter.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 420d));
		flyout.FlyoutPresenterStyle = presenter;
		return flyout;
	}

	/// <summary>
	/// A sunk, rounded, left-aligned block of fixed size used by Skeleton; the radius is 10 unless
	/// given.
	/// </summary>
	internal static Border Block(double w, double h, double r = 10) => new()
	{
		Width = w,
		Height = h,
		CornerRadius = new CornerRadius(r),
		Background = B("SXSunkBrush"),
		HorizontalAlignment = HorizontalAlignment.Left,
	};

	/// <summary>A status pill's tint.</summary>
	public enum Tone { Leaf, Sun, Brand }
}
