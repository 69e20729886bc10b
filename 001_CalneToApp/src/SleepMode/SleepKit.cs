/*
 * Builds the WinUI elements that the sleep-mode pages put together, all as plain code with no XAML
 * templates. Every colour comes from theme brush keys through B, except the Night hue. The buttons
 * and display text also look up the "SXPlainButton" style and the "SXDisplayFont" font in the
 * application resources, so those resources must already be loaded when these methods run. The
 * class keeps no state between calls. Each element carries its own closures: callers pass in
 * callbacks (select, action, onRemove, editor), and the elements call them back when the user
 * clicks. TileGrid and Sentence also react to size changes after creation: TileGrid rebuilds its
 * rows and columns, and Sentence stretches its dotted underlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
using CalneTo.Core.Languages;
using CalneTo.Core.SleepMode;
using Application = Microsoft.UI.Xaml.Application;
using Border = Microsoft.UI.Xaml.Controls.Border;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using ColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using RowDefinition = Microsoft.UI.Xaml.Controls.RowDefinition;
using DoubleCollection = Microsoft.UI.Xaml.Media.DoubleCollection;
using KitTheme = CalneTo.App.Shell.Theme;
using KitText = CalneTo.App.Shell.Kit;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using ToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;

namespace CalneTo.App.SleepMode;

/// <summary>
/// Building blocks that the Sleep Mode pages share.
/// </summary>
internal static class SleepKit
{
    /// <summary>
    /// A comma-separated fallback list, so each glyph is drawn from the first of these two fonts
    /// that is installed.
    /// </summary>
    public const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";

    /// <summary>
    /// Spacing scale from 8 to 24 pixels, reused as margins, paddings, spacings and corner radii
    /// throughout the kit.
    /// </summary>
    public const double Xs = 8;
    public const double S = 12;
    public const double M = 16;
    public const double L = 24;

    /// <summary>
    /// Code points in the icon fonts above, used as FontIcon glyph strings through Glyph.
    /// </summary>
    public const string Power = "\uE7E8";
    public const string Moon = "\uE708";
    public const string Lock = "\uE72E";
    public const string Unlock = "\uE785";
    public const string Clock = "\uE823";
    public const string Hourglass = "\uE916";
    public const string Alert = "\uE783";
    public const string Check = "\uE73E";
    public const string Plus = "\uE710";
    public const string Close = "\uE894";
    public const string Arrows = "\uE8AB";
    public const string Back = "\uE72B";
    public const string History = "\uE81C";
    public const string Calendar = "\uE787";
    public const string Sun = "\uE706";
    public const string CheckCircle = "\uEC61";
    public const string Circle = "\uEA3A";
    public const string Doc = "\uE8A5";
    public const string Sliders = "\uE9E9";
    public const string Flag = "\uE7C1";
    public const string Pause = "\uE769";
    public const string More = "\uE712";
    public const string Shield = "\uEA18";

    /// <summary>
    /// Short form of the theme lookup by resource key, used by almost every builder below.
    /// </summary>
    public static Brush B(string key) => KitTheme.Get(key);

    /// <summary>
    /// Icons are bold unless the caller passes bold: false, which gives them a heavier stroke than
    /// the font's normal weight.
    /// </summary>
    public static FontIcon Glyph(string glyph, double size, Brush ink, bool bold = true) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        FontFamily = new FontFamily(Icons),
        Foreground = ink,
    };

    /// <summary>
    /// Maps the core glyph enum to a code point here. Any value without its own case, including
    /// values added later, shows the Alert glyph.
    /// </summary>
    public static string GlyphOf(SleepGlyph glyph) => glyph switch
    {
        SleepGlyph.Lock => Lock,
        SleepGlyph.Hourglass => Hourglass,
        SleepGlyph.Clock => Clock,
        SleepGlyph.Check => CheckCircle,
        _ => Alert,
    };

    /// <summary>A calm caution shown beside the setting it concerns.</summary>
    public static FrameworkElement Callout(SleepCallout callout)
    {
        // Picks a tint key for the fill and an ink key for the icon and text. Any hue without a
        // case falls back to the brand wash and ink pair.
        var (hue, ink) = callout.Hue switch
        {
            CalloutHue.Sun => ("SXSunTintBrush", "SXSunInkBrush"),
            CalloutHue.Coral => ("SXCoralTintBrush", "SXCoralInkBrush"),
            CalloutHue.Leaf => ("SXLeafTintBrush", "SXLeafInkBrush"),
            _ => ("SXBrandWashBrush", "SXBrandInkBrush"),
        };

        // Two columns: the icon keeps its own width, and the text takes the rest so it can wrap.
        var row = new Grid { ColumnSpacing = Xs };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The 3px top margin below moves the 13px icon down to line up with the caption's first
        // line instead of the row's top edge.
        var icon = Glyph(GlyphOf(callout.Glyph), 13, B(ink), bold: true);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 3, 0, 0);
        row.Children.Add(icon);
        var text = KitText.Text(callout.Text, "SXCaption", ink);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var notice = new Border
        {
            Background = B(hue),
            CornerRadius = new CornerRadius(M),
            Padding = new Thickness(M, S, M, S),
            Child = row,
        };
        // The notice is named with its full text and marked as a polite live region, so screen
        // readers read it out when it appears or changes, without cutting off what they are
        // already saying.
        AutomationProperties.SetName(notice, callout.Text);
        AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
        return notice;
    }

    /// <summary>A bordered group on the page canvas: surface fill, hairline, 20px.</summary>
    public static Border Section(UIElement content, Thickness padding) => new()
    {
        Background = B("SXSurfaceBrush"),
        BorderBrush = B("SXLineBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(20),
        Padding = padding,
        Child = content,
    };

    /// <summary>A section label above a card: the kit's divider style.</summary>
    public static TextBlock SectionLabel(string text)
    {
        var label = KitText.Overline(text);
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level2);
        return label;
    }

    /// <summary>A grouped summary card: a faint sunk fill with one row per line.</summary>
    public static FrameworkElement Summary(string? title, params FrameworkElement[] rows)
    {
        // Rows are stacked in the given order. With no rows, the card is empty but still drawn.
        var stack = new StackPanel();
        for (var i = 0; i < rows.Length; i++)
        {
            // A hairline goes only between rows, never above the first or below the last.
            if (i > 0)
            {
                // The 54px left inset equals SummaryRow's 14px padding plus its 28px tile plus its
                // 12px column spacing, so the line starts under the label column rather than under
                // the icon.
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Background = B("SXLineSoftBrush"),
                    Margin = new Thickness(54, 0, 0, 0)
                });
            }
            stack.Children.Add(rows[i]);
        }

        var card = new Border
        {
            Background = B("SXSunkBrush"),
            BorderBrush = B("SXLineSoftBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Child = stack
        };
        // A null title returns the bare card. Otherwise the card is wrapped with a level-2 heading
        // label above it, 8px apart.
        return title is null ? card : KitText.Stack(Xs, SectionLabel(title), card);
    }

    /// <summary>
    /// Colour families for tiles and pills. Each one maps to a tint and an ink brush in Wash.
    /// </summary>
    public enum Hue { Brand, Night, Sky, Leaf, Sun }

    /// <summary>The hue pairs the design uses: a soft tile with deep ink over it.</summary>
    private static (Brush tint, Brush ink) Wash(Hue hue) => hue switch
    {
        Hue.Night => (Pieces.Paint(Pieces.Hex(0x33297A, 1)), Pieces.Paint(Pieces.Hex(0xFFD76A, 1))),
        Hue.Sky => (B("SXSkyTintBrush"), B("SXSkyInkBrush")),
        Hue.Leaf => (B("SXLeafTintBrush"), B("SXLeafInkBrush")),
        Hue.Sun => (B("SXSunTintBrush"), B("SXSunInkBrush")),
        _ => (B("SXBrandTintBrush"), B("SXBrandInkBrush")),
    };

    /// <summary>A colored glyph tile and a label on the left, a value on the right.</summary>
    public static FrameworkElement SummaryRow(string name, string glyph, Hue hue, UIElement value)
    {
        // Three columns: a fixed tile, the label taking the remaining width, and the value sized
        // to its content on the right.
        var row = new Grid
        {
            ColumnSpacing = S,
            MinHeight = 48,
            Padding = new Thickness(14, 6, 14, 6)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Night is built from literal colours through Pieces rather than looked up by key. The
        // other hues come from theme keys, and any other value falls back to Brand.
        var (tint, ink) = Wash(hue);
        var tile = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Background = tint,
            Child = Glyph(glyph, 13, ink)
        };
        tile.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(tile);
        var nameText = KitText.Text(name, "SXLabel", "SXText2Brush");
        nameText.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(nameText, 1);
        row.Children.Add(nameText);
        // Only FrameworkElement values can be centred vertically. Any other UIElement keeps its
        // default alignment in the row.
        if (value is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn((FrameworkElement)value, 2);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// The same 28px tinted glyph tile that SummaryRow draws, for callers that need the tile
    /// without a row around it.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Border IconTile(string glyph, Hue hue)
    {
        var (tint, ink) = Wash(hue);
        return new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(8),
            Background = tint,
            Child = Glyph(glyph, 13, ink)
        };
    }

    /// <summary>A summary row whose value is a plain string.</summary>
    public static FrameworkElement SummaryRow(string name, string glyph, Hue hue, string value) =>
        SummaryRow(name, glyph, hue, SummaryValue(value));

    /// <summary>A row value: right-aligned label text.</summary>
    public static TextBlock SummaryValue(string text)
    {
        var value = KitText.Text(text, "SXLabel", "SXTextBrush");
        value.TextAlignment = TextAlignment.Right;
        return value;
    }

    /// <summary>A soft chip with a glyph and a label in one hue: the design's quiet status tag.</summary>
    public static FrameworkElement Pill(string text, Hue hue, string? glyph = null)
    {
        // Brand is looked up directly here. Every other hue goes through Wash, which gives the
        // same brand pair as its fallback.
        var (tint, ink) = hue == Hue.Brand ? (B("SXBrandTintBrush"), B("SXBrandInkBrush")) : Wash(hue);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (glyph is not null) content.Children.Add(Glyph(glyph, 11, ink));
        var label = KitText.Nunito(text, 13, FontWeights.Black, "SXTextBrush", wrap: false);
        label.Foreground = ink;
        content.Children.Add(label);
        return new Border
        {
            Background = tint,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 3, 9, 4),
            Child = content
        };
    }

    /// <summary>
    /// Adapts a parameterless Action to the click handler that the shared kit expects, dropping the
    /// sender and event arguments.
    /// </summary>
    public static Button Primary(string text, Action action) => KitText.Primary(text, (_, _) => action());

    public static Button Secondary(string text, Action action) => KitText.Secondary(text, (_, _) => action());

    /// <summary>The design's quiet difficult action: coral ink on a plain surface, never a filled red.</summary>
    public static Button Danger(string text, Action action)
    {
        // Starts from the secondary button, then removes its fill and border and sets coral ink,
        // so it reads as a text-like action.
        var button = KitText.Secondary(text, (_, _) => action());
        button.Background = KitTheme.Clear;
        button.BorderThickness = new Thickness(0);
        button.Foreground = B("SXCoralInkBrush");
        return button;
    }

    /// <summary>The design's three-way mode picker: a dock-like row with one rounded tile per option.</summary>
    public static FrameworkElement Dock(SleepModeSwitch? picked, bool crowned, bool enabled, Action<SleepModeSwitch> select)
    {
        // Buttons sit 2px apart. The options below define their order, labels and glyphs, and
        // whether the small badge is drawn.
        var items = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        (string Name, string Glyph, bool Flagged)[] options =
        [
            (Lang.T("Off"), Power, false),
            (Lang.T("On"), Moon, crowned),
            (Lang.T("Strict"), Lock, crowned),
        ];
        for (var i = 0; i < options.Length; i++)
        {
            // An option's position in the array is cast straight to SleepModeSwitch, so the order
            // Off, On, Strict has to match the enum's numeric values.
            var capture = (SleepModeSwitch)i;
            // A null picked lights no option at all. Exactly one option is lit when picked matches
            // one of the three values.
            var on = picked == capture;
            var ink = on ? B("SXOnBrandBrush") : B("SXText3Brush");
            var stack = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
            var glyphFrame = new Grid { Height = 20, HorizontalAlignment = HorizontalAlignment.Center };
            glyphFrame.Children.Add(Glyph(options[i].Glyph, 17, ink, bold: true));
            // Flagged options get a small 9px path pinned to the glyph's top-right corner. The
            // negative right margin pushes it past the glyph's edge.
            if (options[i].Flagged)
            {
                glyphFrame.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
                {
                    Data = Pieces.Geometry("M1.5,4.5 L5,8 L8,2.5 L11,8 L14.5,4.5 L13.3,12 L2.7,12 Z M2.7,13 L13.3,13 L13.3,14.8 L2.7,14.8 Z"),
                    Fill = on ? B("SXOnBrandBrush") : B("SXSunBrush"),
                    Stretch = Stretch.Uniform,
                    Width = 9,
                    Height = 9,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -4, -9, 0),
                });
            }
            var label = KitText.Nunito(options[i].Name, 12.5, FontWeights.Black, "SXTextBrush", wrap: false);
            label.Foreground = ink;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(glyphFrame);
            stack.Children.Add(label);

            // The 52px height with a 26px corner radius gives a full pill shape. The lit option
            // gets the brand fill, the others stay clear.
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"],
                Width = 88,
                Height = 52,
                CornerRadius = new CornerRadius(26),
                Background = on ? B("SXBrandBrush") : KitTheme.Clear,
                Content = stack
            };
            AutomationProperties.SetName(button, options[i].Name);
            // The design's lit state is the colour, not a word: a screen reader still has to hear it.
            AutomationProperties.SetItemStatus(button, on ? Lang.T("Selected") : "");
            // The hover wash applies only to options that aren't lit, so the lit fill is never
            // replaced by the wash and then cleared when the pointer leaves.
            button.PointerEntered += (_, _) => { if (!on) button.Background = KitTheme.Wash(button, "SXText", 0.06); };
            button.PointerExited += (_, _) => { if (!on) button.Background = KitTheme.Clear; };
            // Clicking the lit option does nothing, so select is called only when the mode
            // actually changes.
            button.Click += (_, _) => { if (!on) select(capture); };
            items.Children.Add(button);
        }

        // The 62px height is the 52px buttons plus 5px padding on each side, and the 31px radius
        // keeps it a full pill. When disabled, the dock is dimmed to 60% and stops taking pointer
        // input.
        var dock = new Border
        {
            Background = B("SXSurfaceBrush"),
            BorderBrush = B("SXLineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(31),
            Padding = new Thickness(5),
            Height = 62,
            Child = items,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = enabled ? 1 : 0.6,
            IsHitTestVisible = enabled,
        };
        // A faint lift off the page.
        dock.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
        // ThemeShadow draws according to the element's Z translation, so without this 24-unit lift
        // the shadow above would not be visible.
        dock.Translation = new System.Numerics.Vector3(0f, 0f, 24f);
        AutomationProperties.SetName(dock, SleepWords.Title);
        return dock;
    }

    /// <summary>An app's icon, 64px by default.</summary>
    public static FrameworkElement AppIcon(string? id, string name, double size = 64) =>
        AppIcons.Icon(id, name, size);

    /// <summary>A tinted rounded square with the name's first letter.</summary>
    public static FrameworkElement LetterIcon(string name, double size = 64)
    {
        // Leading whitespace is ignored. An empty or all-space name shows "?" instead of a letter.
        // For example, " mail" shows "M", and at size 64 the letter is about 17.9pt in a tile with
        // a 16px corner radius.
        var trimmed = name.Trim();
        var letter = trimmed.Length > 0 ? char.ToUpperInvariant(trimmed[0]).ToString() : "?";
        var glyph = KitText.Nunito(letter, size * 0.28, FontWeights.Black, "SXBrandInkBrush", wrap: false);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.25),
            Background = B("SXBrandTintBrush"),
            Child = glyph,
        };
    }

    /// <summary>The 64dp dashed "+" tile with the plus centered inside it.</summary>
    public static FrameworkElement AddIcon(double size = 64)
    {
        var frame = new Grid { Width = size, Height = size };
        // Dash lengths are multiples of the stroke thickness, so at thickness 2 this gives 5px
        // dashes with 4px gaps. Corners scale with size, as in LetterIcon.
        frame.Children.Add(new Rectangle
        {
            RadiusX = size * 0.25,
            RadiusY = size * 0.25,
            Stroke = B("SXBrandBrush"),
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 2.5, 2 },
        });
        var plus = Glyph(Plus, size * 0.34, B("SXBrandInkBrush"));
        plus.HorizontalAlignment = HorizontalAlignment.Center;
        plus.VerticalAlignment = VerticalAlignment.Center;
        frame.Children.Add(plus);
        return frame;
    }

    /// <summary>
    /// Gives a clickable tile when action is set, and otherwise a plain frame that can still carry
    /// a remove badge. The optional line is a second caption of up to two lines.
    /// </summary>
    public static FrameworkElement AppTile(string name, FrameworkElement icon, string? line = null, bool fades = false,
        bool addBadge = false, Action? action = null, Action? onRemove = null, string removeLabel = "",
        string? hint = null)
    {
        // Fading changes the opacity of the caller's icon element itself, so an icon reused
        // elsewhere keeps the faded state.
        icon.Opacity = fades ? 0.45 : 1;
        var portrait = new Grid { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2) };
        portrait.Children.Add(icon);
        if (addBadge)
        {
            portrait.Children.Add(new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = B("SXBrandBrush"),
                BorderBrush = B("SXSurfaceBrush"),
                BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -7, -7),
                Child = Glyph(Plus, 10, B("SXOnBrandBrush"))
            });
        }

        // The remove badge starts fully transparent but stays in the tree, so keyboard focus can
        // still reach it and make it visible.
        Button? remove = null;
        if (onRemove is not null)
        {
            remove = new Button
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"],
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -7, -7, 0),
                Opacity = 0,
                Content = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = B("SXText2Brush"),
                    BorderBrush = B("SXSurfaceBrush"),
                    BorderThickness = new Thickness(2),
                    Child = Glyph(Close, 8, B("SXSurfaceBrush")),
                }
            };
            // The spoken name joins the label and the app name. For example, removeLabel "Remove"
            // and name "Clock" give "Remove: Clock", while the tooltip shows only the label.
            AutomationProperties.SetName(remove, removeLabel + ": " + name);
            ToolTipService.SetToolTip(remove, removeLabel);
            remove.Click += (_, _) => onRemove();
            // Focus alone shows or hides the badge here. Pointer hover is wired only on the
            // plain-frame path below.
            remove.GotFocus += (_, _) => remove.Opacity = 1;
            remove.LostFocus += (_, _) => remove.Opacity = 0;
            portrait.Children.Add(remove);
        }

        var content = new StackPanel { Spacing = 6, Padding = new Thickness(4, 10, 4, 10) };
        content.Children.Add(portrait);
        var nameText = KitText.Text(name, "SXCaption", "SXTextBrush");
        nameText.TextWrapping = TextWrapping.NoWrap;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        nameText.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(nameText);
        if (line is not null)
        {
            var sub = KitText.Text(line, "SXCaption", "SXText3Brush");
            sub.HorizontalAlignment = HorizontalAlignment.Center;
            sub.TextAlignment = TextAlignment.Center;
            sub.MaxLines = 2;
            content.Children.Add(sub);
        }

        // With an action, the whole tile becomes one button. Its spoken name adds the second line
        // when there is one, for example "Clock. Paused".
        if (action is not null)
        {
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"],
                Content = content,
                CornerRadius = new CornerRadius(14),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetName(button, line is null ? name : name + ". " + line);
            if (hint is not null) AutomationProperties.SetHelpText(button, hint);
            button.PointerEntered += (_, _) => button.Background = KitTheme.Wash(button, "SXBrand", 0.10);
            button.PointerExited += (_, _) => button.Background = KitTheme.Clear;
            button.Click += (_, _) => action();
            return button;
        }

        // A clear rather than null background lets the frame receive pointer events over its empty
        // areas, which the hover handlers below rely on.
        var frame = new Grid { Background = KitTheme.Clear };
        frame.Children.Add(content);
        AutomationProperties.SetName(frame, name);
        // The remove badge only shows while the pointer is over the tile or the badge holds focus.
        if (remove is not null)
        {
            // Leaving the tile hides the badge only when it doesn't hold focus, so a keyboard
            // user's badge stays visible.
            frame.PointerEntered += (_, _) => remove.Opacity = 1;
            frame.PointerExited += (_, _) => { if (remove.FocusState == FocusState.Unfocused) remove.Opacity = 0; };
        }
        return frame;
    }

    /// <summary>Equal-width cells that reflow with the available width, each at least
    /// <paramref name="least"/> wide. Each tile keeps its natural height.</summary>
    public static FrameworkElement TileGrid(IReadOnlyList<FrameworkElement> tiles, double least = 120, double gap = 4)
    {
        // The tiles are the caller's own elements. Each rebuild moves them between cells instead
        // of creating new ones.
        var grid = new Grid { ColumnSpacing = gap, RowSpacing = 10 };
        // Holds the last column count, so a size change that keeps the same count skips the
        // rebuild.
        int laid = -1;
        void Lay(double width)
        {
            // Adding one gap to the width accounts for there being one gap fewer than columns. For
            // example, width 500 with least 120 and gap 4 gives 504 / 124 = 4 columns. A zero or
            // tiny width still gives 1 column.
            var columns = Math.Max(1, (int)((width + gap) / (least + gap)));
            if (columns == laid) return;
            laid = columns;
            // Children are cleared before the same tiles are added again, because an element can't
            // be in a panel's Children twice.
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Rounds up, so 10 tiles in 4 columns need 3 rows. With no tiles there are no rows and
            // the grid stays empty.
            var rows = (tiles.Count + columns - 1) / columns;
            for (var r = 0; r < rows; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var i = 0; i < tiles.Count; i++)
            {
                // Tiles fill row by row from the left. Tile 5 in 4 columns lands in row 1, column
                // 1.
                Grid.SetColumn(tiles[i], i % columns);
                Grid.SetRow(tiles[i], i / columns);
                grid.Children.Add(tiles[i]);
            }
        }
        // Each width change runs Lay again, and Lay rebuilds only when the column count changes.
        grid.SizeChanged += (_, e) => Lay(e.NewSize.Width);
        // Lays out once for a 1040px width, so the grid already has content before its first
        // SizeChanged arrives.
        Lay(1040);
        return grid;
    }

    /// <summary>The sentence template as flowing inline words: plain words, and at each placeholder a
    /// pill with a dotted underline that opens its editor under it.</summary>
    public static FrameworkElement Sentence(
        string template,
        IReadOnlyList<(string Id, string Text, string Description)> values,
        double size,
        Brush ink,
        Func<string, Flyout> editor)
    {
        // Word spacing and line gap scale with the font size. At size 40 they are 10.4px and
        // 4.8px.
        var flow = new SentenceFlow { Space = size * 0.26, LineGap = size * 0.12 };

        // Split at the placeholders, then split the plain text between them at spaces.
        foreach (var part in Enumerable.Where(Enumerable.SelectMany(System.Text.RegularExpressions.Regex.Split(template, @"(\{\d\})"),
            p => p.StartsWith('{') ? (IEnumerable<string>)[p] : p.Split(' ', StringSplitOptions.RemoveEmptyEntries)), p => p.Length > 0))
        {
            // Only single-digit placeholders with an index below the number of values become
            // pills. For example, "{5}" with three values stays as a literal word.
            if (part.Length == 3 && part[0] == '{' && part[2] == '}' && int.TryParse(part.AsSpan(1, 1), out var index) && index < values.Count)
            {
                var value = values[index];
                var text = new TextBlock
                {
                    Text = value.Text,
                    FontFamily = (FontFamily)Application.Current.Resources["SXDisplayFont"],
                    FontWeight = FontWeights.SemiBold,
                    FontSize = size,
                    Foreground = ink
                };
                // The dash length is a multiple of the 3px thickness, so 0.03 becomes a near-zero
                // dash that the round caps draw as dots about 7px apart. The line sits just under
                // the text's bottom edge.
                var dots = new Line { X1 = 2, Y1 = 0, Stroke = ink, StrokeThickness = 3, StrokeDashCap = PenLineCap.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeDashArray = [0.03, 2.33], Opacity = 0.55, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, -2) };
                // The underline is 2px in from both ends of the measured text, with a length of at
                // least 2.
                text.SizeChanged += (_, e) => dots.X2 = Math.Max(e.NewSize.Width - 2, 2);
                var stack = new Grid();
                stack.Children.Add(text);
                stack.Children.Add(dots);
                var pill = new Button
                {
                    Style = (Style)Application.Current.Resources["SXPlainButton"],
                    Content = stack,
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(0)
                };
                AutomationProperties.SetName(pill, value.Description);
                pill.PointerEntered += (_, _) => pill.Background = KitTheme.Wash(pill, "SXBrand", 0.12);
                pill.PointerExited += (_, _) => pill.Background = KitTheme.Clear;
                // The id is copied into a local so the click handler asks the editor for this
                // placeholder's own value.
                var id = value.Id;
                pill.Click += (_, _) =>
                {
                    // The editor is called on every click and its flyout is shown below the pill
                    // that opened it.
                    var flyout = editor(id);
                    flyout.Placement = FlyoutPlacementMode.Bottom;
                    flyout.ShowAt(pill);
                };
                flow.Children.Add(pill);
            }
            else
            {
                // Plain words share the pills' font, weight and size, but use the standard text
                // brush instead of the caller's ink.
                var word = new TextBlock { Text = part, FontFamily = (FontFamily)Application.Current.Resources["SXDisplayFont"], FontWeight = FontWeights.SemiBold, FontSize = size, Foreground = B("SXTextBrush") };
                // The words are hidden from the accessibility tree. The flow's spoken name below
                // reads the whole sentence, and the pills stay reachable by their descriptions.
                AutomationProperties.SetAccessibilityView(word, AccessibilityView.Raw);
                flow.Children.Add(word);
            }
        }
        // Builds the spoken form by putting each value's text into its placeholder. For example,
        // "Sleep at {0} for {1}" with "22:00" and "8 h" reads "Sleep at 22:00 for 8 h".
        var spoken = template;
        for (var i = 0; i < values.Count; i++)
        {
            // Each pass replaces every occurrence of that index. Placeholders with no matching
            // value stay as literal text.
            spoken = spoken.Replace("{" + i + "}", values[i].Text, StringComparison.Ordinal);
        }
        AutomationProperties.SetName(flow, spoken);
        AutomationProperties.SetHeadingLevel(flow, AutomationHeadingLevel.Level2);
        return flow;
    }
}
