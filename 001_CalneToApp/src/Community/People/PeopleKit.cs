/*
 * Builds the community screens' visual pieces in code, as static factory methods that return
 * ready-made WinUI elements. Colours come from theme keys through B, or from fixed light and dark
 * values picked by Pair when the element is built. Larger pieces are composed from smaller ones in
 * this class: avatars go into person and inbox rows, Pressable wraps rows and the More button,
 * rows are stacked by RowCard, and Head and Column assemble a page with its back button. Callers
 * pass in Actions for clicks, so the class itself keeps no state beyond the fixed Senders palette
 * that Hue indexes.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Community.People;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.System;

namespace CalneTo.App.Community.People;

/// <summary>
/// The social screens' one drawing vocabulary. People's rows and chips, the dialogs and toasts,
/// and the profile's stats are made here once.
/// </summary>
internal static class PeopleKit
{
    /// <summary>
    /// A comma-separated font family is a XAML fallback list: glyphs come from the first font when
    /// it is installed, otherwise from the second.
    /// </summary>
    public const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";

    /// <summary>
    /// Every named colour in this class goes through here, so the theme keys ("SXTextBrush" and the
    /// rest) must exist in the theme's resources.
    /// </summary>
    public static Brush B(string key) => Theme.Get(key);
    /// <summary>
    /// Read each time it is called; anything built with Pair or a Dark test keeps the colour chosen
    /// at build time.
    /// </summary>
    public static bool Dark => Theme.Current == ElementTheme.Dark;

    /// <summary>A surface whose two faces are the light and dark halves of one token.</summary>
    public static Brush Pair(uint light, uint dark) => ShopKit.Fixed(Dark ? dark : light);

    // ---------------------------------------------------------------- marks

    public static FontIcon Glyph(string glyph, double size, Brush ink) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontFamily = new FontFamily(Icons),
        FontWeight = FontWeights.Bold,
        Foreground = ink,
    };

    /// <summary>One of eight avatar colours, picked by a stable hash of the ID; null for an empty ID.</summary>
    public static int? Hue(string id)
    {
        // An empty ID has no hue, and Avatar then falls back to its neutral grey pair.
        if (id.Length == 0) { return null; }
        // Each character is XORed into the running value, which is then multiplied; unchecked lets
        // the product wrap around in 32 bits instead of throwing, so long IDs still hash.
        uint h = 2166136261;
        foreach (char c in id) { h = unchecked((h ^ c) * 16777619); }
        // The remainder is always 0 to 7, matching the eight entries of Senders; for example, a
        // final hash of 13 gives 13 % 8 = 5, the sixth pair.
        return (int)(h % 8);
    }

    /// <summary>Up to two initials from a name's first words, or "?" when it has none.</summary>
    public static string Initials(string name)
    {
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the blanks
        // that runs of spaces would leave.
        string[] words = name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // An empty or whitespace-only name has no words, so the avatar shows "?".
        if (words.Length == 0) { return "?"; }
        // Only the first two words count: "jo ann smith" gives "JA", "kai" gives "K". The
        // upper-casing uses the invariant culture, so the result does not change with the user's
        // locale.
        return (words.Length > 1 ? $"{words[0][0]}{words[1][0]}" : $"{words[0][0]}").ToUpperInvariant();
    }

    /// <summary>
    /// The avatar: a circle that holds the person's initials and, when there is one, the person's
    /// photo on top of it. The photo loads with its Opacity at zero, so an image still loading or a
    /// dead address leaves the initials showing.
    /// </summary>
    public static Grid Avatar(string id, string name, string photo, double size)
    {
        // Half the size as the corner radius turns the square into a circle; a size of 44 gives a
        // radius of 22.
        Grid wrap = new() { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2) };
        int? h = Hue(id);
        (uint light, uint dark) = h is int i ? Senders[i] : (0x565266u, 0xBDB9C9u);
        wrap.Background = Pair(light, dark);

        // The initials are the bottom layer and stay in place, so they show through whenever the
        // photo layer is missing or transparent.
        TextBlock initials = new()
        {
            Text = Initials(name),
            FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXTextBlackFont"],
            FontWeight = FontWeights.Black,
            FontSize = size * 0.4,
            Foreground = Pair(0xFFFFFF, 0x1C1C1F),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        wrap.Children.Add(initials);

        // The photo layer is added only when PersonLogic.Photo returns a string that parses as an
        // absolute URI; otherwise the avatar is the coloured circle with initials alone.
        string? src = PersonLogic.Photo(photo);
        if (src != null && Uri.TryCreate(src, UriKind.Absolute, out Uri? uri))
        {
            // Decoding at twice the display size keeps the photo sharp on high-density screens
            // without decoding the full image; a 36-pixel avatar decodes at 72 pixels wide.
            BitmapImage bmp = new() { DecodePixelWidth = (int)(size * 2) };
            Image face = new() { Stretch = Stretch.UniformToFill, Opacity = 0 };
            // The handler is wired before UriSource is set, so it is already attached when loading
            // starts; it is the only thing that makes the photo visible.
            bmp.ImageOpened += (_, _) => face.Opacity = 1;
            bmp.UriSource = uri;
            face.Source = bmp;
            wrap.Children.Add(face);
        }
        // The avatar is decoration; the person's name is read from the row beside it.
        AutomationProperties.SetAccessibilityView(wrap, AccessibilityView.Raw);
        return wrap;
    }

    /// <summary>
    /// Any state other than the first three, Friends included, reads "Friends" through the default
    /// arm.
    /// </summary>
    public static string Words(FollowState state) => state switch
    {
        FollowState.Follow => Lang.T("Follow"),
        FollowState.FollowBack => Lang.T("Follow back"),
        FollowState.Following => Lang.T("Following"),
        _ => Lang.T("Friends"),
    };

    /// <summary>
    /// One follow button for every state. Following and Friends keep the same shape with their own
    /// colours; a disabled button is drawn flat and sunk.
    /// </summary>
    /// <param name="enabled">False while the button must not be pressed.</param>
    public static Button Follow(FollowState state, bool small, Action action, bool enabled = true)
    {
        // The small button is 32 high with a 3-pixel lip and 13-point text, the large one 48 high
        // with a 4-pixel lip and 16-point text.
        double height = small ? 32 : 48, pad = small ? 12 : 16, lip = small ? 3 : 4, size = small ? 13 : 16;
        (Brush face, Brush? lipBrush, Brush ink, Brush? edge) = enabled ? state switch
        {
            FollowState.Follow or FollowState.FollowBack => (B("SXBrandBrush"), B("SXBrandLipBrush"), B("SXOnBrandBrush"), (Brush?)null),
            FollowState.Following => (B("SXSurfaceBrush"), B("SXLineBrush"), B("SXBrandInkBrush"), B("SXLineBrush")),
            _ => (B("SXLeafTintBrush"), B("SXLeafBrush"), B("SXLeafInkBrush"), B("SXLeafBrush")),
        } : (B("SXSunkBrush"), null, B("SXDisabledBrush"), null);

        string glyph = state is FollowState.Following ? "\uE73E"
            : state is FollowState.Friends ? "\uE716" : "\uE8FA";   // Following, Friends, Follow / Follow back
        StackPanel words = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = small ? 5 : 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Glyph(glyph, small ? 12 : 15, ink),
                new TextBlock { Text = Words(state), FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXTextBlackFont"], FontWeight = FontWeights.Black, FontSize = size, Foreground = ink, VerticalAlignment = VerticalAlignment.Center },
            },
        };

        // The face is a Border inside the button; the button's own background shows beneath it as the lip.
        Border front = new()
        {
            Background = face,
            BorderBrush = edge,
            BorderThickness = new Thickness(edge is null ? 0 : 2),
            CornerRadius = new CornerRadius(small ? 12 : 16),
            MinHeight = height,
            Padding = new Thickness(small ? 10 : 20, 0, small ? 10 : 20, 0),
            Child = words,
        };
        // With no lip colour (Follow, Follow back or disabled) the depth is zero, so the button
        // has no bottom padding and a press does not move the face.
        double depth = lipBrush is null ? 0 : lip;

        // The press lowers the face by hand onto its lip.
        Button button = new()
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = front,
            Background = lipBrush ?? Theme.Clear,
            CornerRadius = new CornerRadius(small ? 12 : 16),
            Padding = new Thickness(0, 0, 0, depth),
            IsEnabled = enabled,
            HorizontalAlignment = small ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The accessible name is the button's words, so a screen reader hears "Follow back" rather
        // than the glyph.
        AutomationProperties.SetName(button, Words(state));
        // The hover dimming is skipped while the button is disabled; PointerExited still restores
        // full opacity.
        button.PointerEntered += (_, _) => { if (button.IsEnabled) { front.Opacity = 0.92; } };
        button.PointerExited += (_, _) => { front.Opacity = 1; };
        // Pressing moves the face down by exactly the lip depth, so it covers the lip and looks
        // pushed in.
        button.PointerPressed += (_, _) => { if (depth > 0) { front.RenderTransform = new Microsoft.UI.Xaml.Media.TranslateTransform { Y = depth }; } };
        button.PointerReleased += (_, _) => { front.RenderTransform = null; };
        // Lost capture also resets the transform, so the face does not stay pressed if the pointer
        // is released outside the button.
        button.PointerCaptureLost += (_, _) => { front.RenderTransform = null; };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>The shape a Follow button holds while it is loading.</summary>
    public static Border FollowSkeleton(bool small = false) => new()
    {
        Height = small ? 32 : 48,
        Width = small ? 92 : double.NaN,
        CornerRadius = new CornerRadius(small ? 12 : 16),
        Background = B("SXLineSoftBrush"),
        Margin = new Thickness(0, 0, 0, small ? 3 : 4),
    };

    /// <summary>The social mark: a tinted pill holding a glyph and its word.</summary>
    public static Border Chip(string text, string glyph, bool leaf = false)
    {
        // The glyph and the word share one ink, and the tint behind them switches to the leaf
        // family along with it.
        Brush ink = B(leaf ? "SXLeafInkBrush" : "SXBrandInkBrush");
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Glyph(glyph, 11, ink),
                Kit.Nunito(text, 13, FontWeights.ExtraBold, leaf ? "SXLeafInkBrush" : "SXBrandInkBrush", false),
            },
        };
        return new Border
        {
            Background = B(leaf ? "SXLeafTintBrush" : "SXBrandTintBrush"),
            CornerRadius = new CornerRadius(13),
            MinHeight = 26,
            Padding = new Thickness(9, 0, 11, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = row,
        };
    }

    // ---------------------------------------------------------------- pressables

    /// <summary>
    /// Invisible button over a row or a head action: the clear "SXPlainButton" stretched over its
    /// content, named for screen readers.
    /// </summary>
    public static Button Pressable(UIElement content, Action action, string name)
    {
        // The button is stretched both ways, so the whole content area, and not only the visible
        // text, takes the click.
        Button btn = new()
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The name passed in is what assistive tools read, since the content is arbitrary visuals.
        AutomationProperties.SetName(btn, name);
        btn.Click += (_, _) => action();
        return btn;
    }

    /// <summary>The overflow button: a "more" glyph that opens the given MenuFlyout.</summary>
    public static Button More(MenuFlyout menu, string? name = null)
    {
        // The default name is looked up at call time, so it follows the current language.
        name ??= Lang.T("More");
        Border face = new()
        {
            Width = 32, Height = 36, CornerRadius = new CornerRadius(10),
            Background = Theme.Clear,
            Child = Glyph("\uE712", 16, B("SXText3Brush")),
        };
        // The Pressable gets a do-nothing action because the click's only job here is to open the
        // attached Flyout.
        Button b = Pressable(face, () => { }, name);
        b.HorizontalAlignment = HorizontalAlignment.Right;
        b.Flyout = menu;
        ToolTipService.SetToolTip(b, name);
        // The hover wash is a 6% tint of the text colour laid on the face; leaving restores the
        // clear background.
        b.PointerEntered += (_, _) => face.Background = Theme.Wash(face, "SXText", 0.06);
        b.PointerExited += (_, _) => face.Background = Theme.Clear;
        return b;
    }

    public static MenuFlyoutItem MenuItem(string text, string glyph, Action action, bool danger = false)
    {
        MenuFlyoutItem item = new()
        {
            Text = text,
            Icon = new FontIcon { Glyph = glyph, FontFamily = new FontFamily(Icons) },
        };
        if (danger)
        {
            // The danger colour is chosen once, from the theme in force when the item is built.
            item.Foreground = ShopKit.Fixed(Dark ? 0xFF7B80u : 0xC4313A);
        }
        // The menu item's click runs the caller's action directly, with no confirmation; callers
        // that need one pass an action that opens Dialog.
        item.Click += (_, _) => action();
        return item;
    }

    // ---------------------------------------------------------------- rows

    /// <summary>
    /// A person as a list shows them — the avatar, the name, and one quiet line under it. The row is
    /// the whole target; the trailing element (usually the Follow button) sits beside it.
    /// </summary>
    public static Grid PersonRow(SocialPerson p, string line, bool friendsLine, bool isNew, Action open, UIElement? trailing)
    {
        // The avatar is fixed at 36, and the mark grid around it has the same size so the new dot
        // can be placed against its edge.
        Grid face = Avatar(p.UserId, p.Name, p.Photo, 36);
        // The "new" dot hangs over the avatar's right edge.
        Grid mark = new() { Width = 36, Height = 36 };
        mark.Children.Add(face);
        if (isNew)
        {
            // The 12-pixel surface disc rings the 8-pixel brand dot, and the -6 right margin puts
            // half of it outside the avatar's edge.
            mark.Children.Add(new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(6),
                Background = B("SXSurfaceBrush"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, -6, 0),
                Child = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = B("SXBrandBrush") },
            });
        }

        StackPanel texts = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Kit.Nunito(p.Name, 16, FontWeights.Black, "SXTextBrush", false));
        StackPanel sub = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        // A friends line gets a leading glyph and the leaf ink; any other line is plain and dim.
        if (friendsLine)
        {
            sub.Children.Add(Glyph("\uE716", 11, B("SXLeafInkBrush")));
        }
        sub.Children.Add(Kit.Nunito(line, 13, FontWeights.Bold, friendsLine ? "SXLeafInkBrush" : "SXText3Brush", false));
        texts.Children.Add(sub);

        // The avatar column is sized to its content and the text column takes the rest, so long
        // names are laid out within the row's width.
        Grid row = new()
        {
            ColumnSpacing = 12, Padding = new Thickness(0, 10, 0, 10),
            Background = Theme.Clear,
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
        };
        row.Children.Add(mark);
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        // The name and the line are read as one button.
        Button target = Pressable(row, open, p.Name + ", " + line);

        // Host column 0 holds the pressable row and column 1 the trailing element, so a Follow
        // button sits beside the row target and not inside it, and its clicks stay its own.
        Grid host = new()
        {
            MinHeight = 64, ColumnSpacing = 8,
            Padding = new Thickness(16, 0, 10, 0),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        host.Children.Add(target);
        // Only a FrameworkElement can be placed in a column here, so a trailing element of any
        // other kind is not added at all; a null trailing leaves the second column empty.
        if (trailing is FrameworkElement trail)
        {
            trail.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trail, 1);
            host.Children.Add(trail);
        }
        // The hover wash covers the whole host, trailing element included, at 3% of the text
        // colour.
        host.PointerEntered += (_, _) => host.Background = Theme.Wash(host, "SXText", 0.03);
        host.PointerExited += (_, _) => host.Background = Theme.Clear;
        return host;
    }

    /// <summary>The placeholder shape of a person row, with line widths varied by the seed.</summary>
    public static Grid RowSkeleton(int seed)
    {
        // The four widths in each array take turns by seed, so a list of skeleton rows does not
        // look uniform.
        double[] nameWidths = { 120, 96, 140, 84 }, lineWidths = { 76, 64, 84, 60 };
        Grid row = new()
        {
            MinHeight = 64, ColumnSpacing = 12,
            Padding = new Thickness(16, 0, 16, 0),
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
        };
        row.Children.Add(new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
            Background = B("SXSunkBrush"), VerticalAlignment = VerticalAlignment.Center,
        });
        StackPanel column = new() { Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        // The seed must be non-negative, because % keeps the sign of the left operand in C#; seed
        // 5 gives index 1, which picks widths 96 and 64.
        column.Children.Add(new Border { Width = nameWidths[seed % 4], Height = 13, CornerRadius = new CornerRadius(6.5), Background = B("SXSunkBrush"), HorizontalAlignment = HorizontalAlignment.Left });
        column.Children.Add(new Border { Width = lineWidths[seed % 4], Height = 10, CornerRadius = new CornerRadius(5), Background = B("SXSunkBrush"), HorizontalAlignment = HorizontalAlignment.Left });
        Grid.SetColumn(column, 1);
        row.Children.Add(column);
        return row;
    }

    /// <summary>
    /// A column of rows inside one surface, divided by 1.5px hairlines. "Inset" is the hairline's
    /// side margin. The surface sits on a line-coloured border that is thicker at the bottom.
    /// </summary>
    public static Border RowCard(IReadOnlyList<UIElement> rows, double inset = 16)
    {
        StackPanel card = new();
        // A hairline goes after every row except the last, so n rows get n − 1 dividers and an
        // empty list gives an empty card.
        for (int i = 0; i < rows.Count; i++)
        {
            card.Children.Add(rows[i]);
            if (i < rows.Count - 1)
            {
                card.Children.Add(new Border
                {
                    Height = 1.5d, Background = B("SXLineSoftBrush"),
                    Margin = new Thickness(inset, 0, inset, 0),
                });
            }
        }
        // The inner radius of 20.5 is the outer 22 less the 1.5 border, so the two curves run
        // parallel.
        Border body = new() { Background = B("SXSurfaceBrush"), CornerRadius = new CornerRadius(20.5), Child = card };
        // The outer Border's line colour shows through its padding: 1.5 on the top and sides and
        // 5.5 at the bottom, which draws the heavier bottom edge.
        return new Border
        {
            Background = B("SXLineBrush"),
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(1.5, 1.5, 1.5, 5.5),
            Child = body,
        };
    }

    /// <summary>A small footnote: a glyph (a padlock by default) followed by its words, both in the dim ink.</summary>
    public static StackPanel LockFoot(string words, string glyph = "\uE72E")
    {
        // The glyph is put in the panel first, so it always leads the words.
        StackPanel foot = new()
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Margin = new Thickness(6, 0, 0, 0),
            Children = { Glyph(glyph, 11, B("SXText3Brush")) },
        };
        TextBlock text = Kit.Nunito(words, 13, FontWeights.Bold, "SXText3Brush", true);
        foot.Children.Add(text);
        return foot;
    }

    // ---------------------------------------------------------------- inbox

    /// <summary>The glyph for a notice's icon name; unknown names get the default glyph.</summary>
    public static string InboxGlyph(string? icon) => icon?.Trim().ToLowerInvariant() switch
    {
        "reply" => "\uE8BD",
        "heart" => "\uEB51",
        "eye" => "\uE890",
        "users" => "\uE716",
        "handshake" => "\uE8D7",
        "medal" or "crown" or "trophy" => "\uE734",
        "flame" => "\uE945",
        "sparkle" => "\uE945",
        "quote" => "\uE8BD",
        "support" => "\uE897",
        "download" => "\uE896",
        "shield" => "\uEA18",
        "ban" => "\uE733",
        "lock" => "\uE72E",
        "alert" => "\uE7BA",
        "tag" => "\uE8EC",
        "person_add" => "\uE8FA",
        _ => "\uEA8F",
    };

    /// <summary>An accent's (tint chip, mark chip) pairs, shared by the inbox glyph discs. "error" is drawn as danger.</summary>
    public static (
        (Brush Tint, Brush Ink) Chip,
        (Brush Chip, Brush Ink) Mark) Accent(string? accent)
    {
        // Trimming and lower-casing make " Error " count as "danger". A null accent becomes
        // "neutral", which has no arm of its own and falls to the default, the same as any unknown
        // name.
        string a = accent?.Trim().ToLowerInvariant() is "error" ? "danger" : accent?.Trim().ToLowerInvariant() ?? "neutral";
        // White is fixed and does not follow the theme; it is the ink on every solid coloured
        // mark.
        Brush onMark = ShopKit.Fixed(0xFFFFFF);
        // Chip is the tinted square used when the notice has no person, and Mark is the small
        // solid badge laid over an actor's avatar. Brand, success, danger and streak use the same
        // colours for both, while the others pair a soft tint with a solid mark.
        return a switch
        {
            "brand" => ((B("SXBrandBrush"), B("SXOnBrandBrush")), (B("SXBrandBrush"), B("SXOnBrandBrush"))),
            "success" => ((ShopKit.Fixed(0x5A8F1E), onMark), (ShopKit.Fixed(0x5A8F1E), onMark)),
            "danger" => ((ShopKit.Fixed(0xD93A42), onMark), (ShopKit.Fixed(0xD93A42), onMark)),
            "streak" => ((B("SXSunBrush"), ShopKit.Fixed(0x19171F)), (B("SXSunBrush"), ShopKit.Fixed(0x19171F))),
            "warning" => ((B("SXSunTintBrush"), B("SXSunInkBrush")), (B("SXSunBrush"), ShopKit.Fixed(0x19171F))),
            "info" => ((B("SXSkyTintBrush"), B("SXSkyInkBrush")), (ShopKit.Fixed(0x1A88D0), onMark)),
            "community" => ((B("SXBrandTintBrush"), Pair(0x5640C2, 0xD3C9FC)), (B("SXBrandBrush"), B("SXOnBrandBrush"))),
            _ => ((B("SXSunkBrush"), B("SXText2Brush")), (Pair(0x565266, 0x33297A), onMark)),
        };
    }

    /// <summary>
    /// One inbox row: a glyph disc (the actor's face with a small accent chip when the notice has one,
    /// an accent-tinted chip otherwise), up to two lines each of title and body, the time and an unread
    /// dot. The face opens the sender when a handler is given; the rest of the row opens the notice.
    /// </summary>
    public static Grid InboxRow(InboxItem item, string time, bool unread, Action open, Action? openFace)
    {
        // Both the accent and the glyph come from the item's shown values, so an unknown accent or
        // icon still draws the neutral disc with the default glyph.
        var acc = Accent(item.ShownAccent);
        string glyph = InboxGlyph(item.Glyph);
        FrameworkElement disc;
        // When the notice is about a person, the disc is their 44-pixel avatar, with the accent
        // badge in place of the tinted square.
        if (item.About is { } about)
        {
            (string uid, string name, string photo) = about;
            Grid badged = new() { Width = 44, Height = 44 };
            badged.Children.Add(Avatar(uid, name, photo, 44));
            // The 22-pixel surface ring holds an 18-pixel accent circle, and the -4 margins push
            // it past the avatar's lower right edge.
            badged.Children.Add(new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = B("SXSurfaceBrush"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -4, -4),
                Child = new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                    Background = acc.Mark.Chip,
                    Child = Glyph(glyph, 9, acc.Mark.Ink),
                },
            });
            disc = badged;
            // Without an openFace handler the avatar stays a plain element and is not wrapped in a
            // button of its own.
            if (openFace != null)
            {
                // The face is its own target; the rest of the row opens the notice.
                Button face = new() { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"], Content = disc, VerticalAlignment = VerticalAlignment.Center };
                // The accessible name folds in the person's name through a format string, so it
                // reads differently from the row's name.
                AutomationProperties.SetName(face, Lang.F("{0}: profile", name));
                ToolTipService.SetToolTip(face, Lang.T("Profile"));
                face.Click += (_, _) => openFace();
                disc = face;
            }
        }
        else
        {
            // With no person, the disc is a rounded square in the accent's tint, carrying a larger
            // 19-point glyph.
            disc = new Border
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(14),
                Background = acc.Chip.Tint,
                Child = Glyph(glyph, 19, acc.Chip.Ink),
            };
        }
        disc.VerticalAlignment = VerticalAlignment.Center;

        StackPanel texts = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        TextBlock title = Kit.Nunito(item.ShownTitle, 15, FontWeights.Black, "SXTextBrush", true);
        title.MaxLines = 2;
        texts.Children.Add(title);
        // The body is shown only when it has text other than whitespace; a null, empty or blank
        // body leaves just the title.
        if (item.ShownBody is { Length: > 0 } b && b.Trim().Length > 0)
        {
            TextBlock body = Kit.Nunito(b, 13, FontWeights.Bold, "SXText3Brush", true);
            body.MaxLines = 2;
            body.TextTrimming = TextTrimming.CharacterEllipsis;
            texts.Children.Add(body);
        }

        StackPanel side = new() { Spacing = 8, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        // An empty time string leaves out the clock line entirely rather than leaving an empty
        // gap.
        if (time.Length > 0)
        {
            TextBlock clock = Kit.Nunito(time, 12, FontWeights.ExtraBold, "SXText3Brush", false);
            clock.HorizontalAlignment = HorizontalAlignment.Right;
            side.Children.Add(clock);
        }
        // The unread dot sits under the time, on the right.
        if (unread) { side.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5), Background = B("SXBrandBrush"), HorizontalAlignment = HorizontalAlignment.Right }); }

        Grid row = new()
        {
            ColumnSpacing = 12,
            Padding = new Thickness(14, 12, 14, 12),
            MinHeight = 68,
            Background = B("SXSurfaceBrush"),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };

        // The target's content is an empty clear Border because the visible parts are separate
        // children laid over it. Its name joins the non-empty title, body and time with ". ":
        // title "X", null body and time "2h" give "X. 2h", or "X. 2h. New" when unread.
        Button target = Pressable(new Border { Background = Theme.Clear }, open,
            string.Join(". ", new[] { item.ShownTitle, item.ShownBody ?? "", time }.Where(s => s.Length > 0))
                + (unread ? ". " + Lang.T("New") : ""));
        // Spanning all three columns makes the whole row clickable, behind the disc, the texts and
        // the side.
        Grid.SetColumnSpan(target, 3);
        target.VerticalAlignment = VerticalAlignment.Stretch;
        row.Children.Add(target);
        // The texts let clicks through to the target underneath.
        texts.IsHitTestVisible = false;
        side.IsHitTestVisible = false;

        // The disc is added after the target, so it is drawn above it; a face button in it takes
        // its own clicks instead of the row's.
        row.Children.Add(disc);
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);
        Grid.SetColumn(side, 2);
        row.Children.Add(side);

        // Hovering swaps the row to the sunk colour and leaving restores the surface, so the row
        // is opaque either way.
        row.PointerEntered += (_, _) => row.Background = B("SXSunkBrush");
        row.PointerExited += (_, _) => row.Background = B("SXSurfaceBrush");
        return row;
    }

    /// <summary>A section head: upper-case overline text marked as a level-two heading.</summary>
    public static TextBlock SectionHead(string text)
    {
        // The text is upper-cased with the invariant culture before styling, so callers pass it in
        // normal case.
        TextBlock t = Kit.Text(text.ToUpperInvariant(), "SXOverline", "SXText3Brush");
        t.Margin = new Thickness(4, 6, 0, 0);
        AutomationProperties.SetHeadingLevel(t, AutomationHeadingLevel.Level2);
        return t;
    }

    /// <summary>The inbox's loading skeleton: a head bar and four placeholder rows in one card.</summary>
    public static StackPanel InboxSkeleton()
    {
        // The title bar widths are fractions of 380: 0.72 gives 273.6 pixels and 0.46 gives 174.8.
        double[] title = { 0.72, 0.50, 0.64, 0.46 };
        List<UIElement> rows = new();
        for (int i = 0; i < 4; i++)
        {
            // Each placeholder row copies InboxRow's padding and three columns, so the skeleton
            // lines up with the rows that replace it.
            Grid row = new()
            {
                ColumnSpacing = 12, Padding = new Thickness(14, 12, 14, 12),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                },
            };
            row.Children.Add(new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(14), Background = B("SXSunkBrush") });
            StackPanel texts = new() { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new Border { Width = 380 * title[i], Height = 14, CornerRadius = new CornerRadius(7), Background = B("SXSunkBrush"), HorizontalAlignment = HorizontalAlignment.Left });
            texts.Children.Add(new Border { Width = 159.6, Height = 10, CornerRadius = new CornerRadius(5), Background = B("SXSunkBrush"), HorizontalAlignment = HorizontalAlignment.Left });
            Grid.SetColumn(texts, 1);
            row.Children.Add(texts);
            Border clock = new() { Width = 34, Height = 10, CornerRadius = new CornerRadius(5), Background = B("SXSunkBrush"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0) };
            Grid.SetColumn(clock, 2);
            row.Children.Add(clock);
            rows.Add(row);
        }
        StackPanel outer = new() { Spacing = 8 };
        // The short bar at the top stands where a section head will be drawn.
        outer.Children.Add(new Border { Width = 64, Height = 12, CornerRadius = new CornerRadius(6), Background = B("SXLineSoftBrush"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4, 6, 0, 6) });
        // The inset of 14 matches the rows' 14-pixel side padding, so the hairlines line up with
        // the row content.
        outer.Children.Add(RowCard(rows, 14));
        // The whole skeleton is named "Loading" so a screen reader announces the state instead of
        // a set of empty shapes.
        AutomationProperties.SetName(outer, Lang.T("Loading"));
        return outer;
    }

    // ---------------------------------------------------------------- stats

    /// <summary>The profile's tinted stat tile holding a mark.</summary>
    public static Border StatTile(UIElement mark, string tint) => new()
    {
        Width = 42, Height = 42, CornerRadius = new CornerRadius(12),
        Background = B(tint),
        Child = mark,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A tile beside its two lines: the number in the display face and its word under it. The whole cell is named as one unit.</summary>
    public static Grid Stat(Border tile, string value, string line, string? valueInk = null, string? lineInk = null)
    {
        // The value and line inks default to the normal and dim text keys when the caller passes
        // null.
        StackPanel words = new() { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Kit.Fredoka(value, 27, valueInk ?? "SXTextBrush"));
        words.Children.Add(Kit.Nunito(line, 13, FontWeights.ExtraBold, lineInk ?? "SXText3Brush", true));

        Grid cell = new()
        {
            ColumnSpacing = 12, Padding = new Thickness(20, 14, 16, 14), MinHeight = 94,
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
        };
        cell.Children.Add(tile);
        Grid.SetColumn(words, 1);
        cell.Children.Add(words);
        // Value and line are joined with a space, so a stat reads as, for example, "12 Friends".
        AutomationProperties.SetName(cell, value + " " + line);
        return cell;
    }

    /// <summary>
    /// A strip of cells with a 1px hairline between them, each stretching to its share, on a bordered
    /// surface.
    /// </summary>
    public static Border Strip(params UIElement[] cells)
    {
        // n cells need 2n − 1 columns: star columns for the cells with a 1-pixel column between
        // each pair; three cells use five columns.
        Grid grid = new();
        for (int i = 0; i < cells.Length; i++)
        {
            if (i > 0) { grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) }); }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        for (int i = 0; i < cells.Length; i++)
        {
            if (i > 0)
            {
                Border sep = new() { Width = 1, Height = 52, Background = B("SXLineSoftBrush"), VerticalAlignment = VerticalAlignment.Center };
                // Cell i goes in column 2i and the separator before it in column 2i − 1, so with
                // three cells the separators sit in columns 1 and 3.
                Grid.SetColumn(sep, i * 2 - 1);
                grid.Children.Add(sep);
            }
            // Every cell must be a FrameworkElement, or the cast throws; zero cells give an empty
            // grid inside the border.
            Grid.SetColumn((FrameworkElement)cells[i], i * 2);
            grid.Children.Add(cells[i]);
        }
        return new Border
        {
            Background = B("SXSurfaceBrush"),
            BorderBrush = B("SXLineSoftBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Child = grid,
        };
    }

    // ---------------------------------------------------------------- head, back

    /// <summary>The round back button of a headed screen.</summary>
    public static Button Back(Action back)
    {
        Button b = new()
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
            Content = Glyph("\uE76B", 14, B("SXText2Brush")),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(b, Lang.T("Back"));
        // The tooltip advertises the same Alt+Left shortcut that BackKey wires up.
        ToolTipService.SetToolTip(b, Lang.T("Back") + " (Alt+Left)");
        b.PointerEntered += (_, _) => b.Background = Theme.Wash(b, "SXText", 0.06);
        b.PointerExited += (_, _) => b.Background = Theme.Clear;
        // The button only calls the given action; what "back" means is left to the caller.
        b.Click += (_, _) => back();
        return b;
    }

    /// <summary>The shared head with its back button leading, then the title header (or, without a title, just the trailing element).</summary>
    public static Grid Head(Action back, string title, UIElement? trailing = null)
    {
        // With a title, Kit.Header builds the header and is handed the trailing element; without
        // one a bare 56-pixel grid stands in.
        Grid h = title.Length == 0 ? new Grid { MinHeight = 56 } : Kit.Header(title, null, null, trailing);
        // Without a title the trailing element is placed here by hand.
        if (title.Length == 0 && trailing is FrameworkElement tf)
        {
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tf.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(tf, 1);
            h.Children.Add(tf);
        }

        // The back button gets an auto column and the header the rest, so the title starts 12
        // pixels after the button.
        Grid head = new() { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        head.Children.Add(Back(back));
        Grid.SetColumn(h, 1);
        head.Children.Add(h);
        return head;
    }

    /// <summary>The failure state of a screen: an optional ember, a title, a line saying what went wrong, and a retry button.</summary>
    public static StackPanel Problem(string title, string line, string retry, Action onRetry, bool ember = true)
    {
        // The panel is capped at 460 and centred, so the message stays narrow on wide windows.
        StackPanel s = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(16, 24, 16, 24), MaxWidth = 460 };
        if (ember)
        {
            // The ember is the tired, standing egg pose, and it is left out when ember is false.
            s.Children.Add(new EmberView(96, EmberMood.Sleepy, EmberStage.Spark, EmberPose.Idle, EmberWear.None, true, 1) { Height = 100, HorizontalAlignment = HorizontalAlignment.Center });
        }
        TextBlock t = Kit.Fredoka(title, 24, "SXTextBrush"); t.HorizontalAlignment = HorizontalAlignment.Center; t.TextWrapping = TextWrapping.Wrap; t.TextAlignment = TextAlignment.Center;
        s.Children.Add(t);
        TextBlock sub = Kit.Nunito(line, 15, FontWeights.Bold, "SXText2Brush", true); sub.TextAlignment = TextAlignment.Center; sub.HorizontalAlignment = HorizontalAlignment.Center;
        s.Children.Add(sub);
        // The retry button runs onRetry directly; the panel does not remove itself, so the caller
        // replaces it.
        Button btn = ShopKit.Sx(retry, ShopKit.Look.Secondary, onRetry); btn.HorizontalAlignment = HorizontalAlignment.Center; btn.Margin = new Thickness(0, 8, 0, 0);
        s.Children.Add(btn);
        return s;
    }

    /// <summary>An empty group's body — the place where a list or a search has no rows yet.</summary>
    public static StackPanel Empty(string title, string line, EmberMood mood, EmberPose pose = EmberPose.Idle)
    {
        StackPanel s = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(16, 24, 16, 24), MaxWidth = 460 };
        // Unlike Problem, the ember is always drawn here, in the mood and pose the caller picks,
        // and there is no button.
        s.Children.Add(new EmberView(96, mood, EmberStage.Spark, pose) { Height = 100, HorizontalAlignment = HorizontalAlignment.Center });
        TextBlock t = Kit.Text(title, "SXTitle", "SXTextBrush"); t.TextAlignment = TextAlignment.Center; s.Children.Add(t);
        TextBlock sub = Kit.Text(line, "SXBody", "SXText2Brush"); sub.TextAlignment = TextAlignment.Center; s.Children.Add(sub);
        return s;
    }

    // ---------------------------------------------------------------- dialog, toast

    /// <summary>
    /// A confirm sheet: title, body, Cancel and the action. The action closes the sheet before it runs.
    /// </summary>
    public static FrameworkElement Dialog(string title, string body, string action, bool danger, Action run, Action close)
    {
        StackPanel copy = new() { Spacing = 8, Padding = new Thickness(24, 24, 24, 0) };
        TextBlock head = Kit.Text(title, "SXTitle", "SXTextBrush");
        // The title is marked as the top heading, so screen readers can jump to it when the sheet
        // opens.
        AutomationProperties.SetHeadingLevel(head, AutomationHeadingLevel.Level1);
        copy.Children.Add(head);
        copy.Children.Add(Kit.Text(body, "SXBody", "SXText2Brush"));
        StackPanel seats = new() { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(24) };
        // Cancel only calls close.
        seats.Children.Add(ShopKit.Sx(Lang.T("Cancel"), ShopKit.Look.Quiet, close));
        // The action calls close first and run after it, so run starts with the sheet already
        // closed.
        seats.Children.Add(ShopKit.Sx(action, danger ? ShopKit.Look.Danger : ShopKit.Look.Primary, () => { close(); run(); }));

        StackPanel panel = new();
        panel.Children.Add(copy);
        panel.Children.Add(seats);
        // The sheet is given the same close callback, and the title is passed to it as well.
        return new Journey.JourneySheet(panel, close, 420, null, Theme.Get("SXSurfaceBrush"), null, title);
    }

    /// <summary>The SXTextBrush-filled pill that floats over the page with its text and an Undo button.</summary>
    public static Border UndoToast(string text, Action undo, string? key = null)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 16, VerticalAlignment = VerticalAlignment.Center };
        // The text uses the page colour on a pill filled with the text colour, so the toast shows
        // in inverted colours in either theme.
        row.Children.Add(new TextBlock { Text = text, FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXTextHeavyFont"], FontWeight = FontWeights.ExtraBold, FontSize = 14, Foreground = B("SXPageBrush"), VerticalAlignment = VerticalAlignment.Center });
        Button undoBtn = new()
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SXPlainButton"],
            Content = new TextBlock { Text = key ?? Lang.T("Undo"), FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SXTextBlackFont"], FontWeight = FontWeights.Black, FontSize = 14, Foreground = Pair(0xC8BBFF, 0x5640C2) },
        };
        AutomationProperties.SetName(undoBtn, key ?? Lang.T("Undo"));
        // The Undo button only calls undo; hiding the toast is left to the caller.
        undoBtn.Click += (_, _) => undo();
        row.Children.Add(undoBtn);
        Border pill = new()
        {
            Background = B("SXTextBrush"),
            CornerRadius = new CornerRadius(24),
            Padding = new Thickness(20, 10, 16, 10),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 24),
            Child = row,
        };
        // An assertive live region, so the message is spoken as soon as it appears.
        AutomationProperties.SetLiveSetting(pill, AutomationLiveSetting.Assertive);
        // The pill is named by the message text alone, so the live announcement reads the message.
        AutomationProperties.SetName(pill, text);
        return pill;
    }

    // ---------------------------------------------------------------- page scroll

    /// <summary>
    /// A headed screen's scroller: the head over the body in one column capped at the given width,
    /// scrolling vertically only.
    /// </summary>
    public static ScrollViewer Column(UIElement head, UIElement body, double width, double gap = 16)
    {
        // The column is capped at the given width; the centred grid around it supplies the frame
        // padding.
        StackPanel col = new() { Spacing = gap, MaxWidth = width };
        if (head is FrameworkElement headF)
        {
            // The margin cancels the panel's spacing so there are always 16 pixels between head
            // and body: a gap of 24 gives a margin of −8, and a gap of 8 gives 8. A head that is
            // not a FrameworkElement gets the plain gap.
            headF.Margin = new Thickness(0, 0, 0, 16 - gap);
        }
        col.Children.Add(head);
        col.Children.Add(body);
        Grid centred = new() { Padding = Kit.FramePadding(0) };
        centred.Children.Add(col);
        // Horizontal scrolling is turned off, so content is held to the viewer's width and only
        // vertical scrolling is possible.
        return new ScrollViewer { Content = centred, HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>Alt+Left goes back — or, while a sheet is open, closes the sheet instead.</summary>
    public static void BackKey(UIElement page, Func<bool> sheetOpen, Action closeSheet, Action back)
    {
        // The Menu modifier is the Alt key, so this fires on Alt+Left.
        KeyboardAccelerator a = new() { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        a.Invoked += (_, e) =>
        {
            // The key is always marked handled, so no other accelerator on the page acts on it as
            // well.
            e.Handled = true;
            // An open sheet is checked first, so one press closes the sheet and a second press
            // goes back.
            if (sheetOpen()) { closeSheet(); } else { back(); }
        };
        page.KeyboardAccelerators.Add(a);
    }

    /// <summary>
    /// The eight light and dark pairs are indexed by Hue's 0–7 result; Avatar passes the chosen
    /// pair to Pair, which picks the half for the current theme.
    /// </summary>
    private static readonly (uint Light, uint Dark)[] Senders =
    {
        (0xB4451F, 0xF0906E), (0x1F6FA8, 0x71B7E8), (0x1F7A46, 0x6FCB92),
        (0xA4368A, 0xE191C6), (0x8A5A12, 0xDCAE63), (0x5348B8, 0xA39CF0),
        (0x0F6E6A, 0x5FC5C0), (0xB02F4C, 0xF0839A),
    };
}
