/*
 * Renders a protection summary page: a top card with a tone tile, title, optional action button
 * and one chip per layer, followed by sections of feature rows. Each render starts from the
 * watcher's current inputs. Rows and top card are computed by the core helpers, and a text stamp
 * of everything visible is compared so controls are rebuilt only when something shown has changed.
 * Redraws run on load, on every watcher change, and when the width crosses the one-or-two-column
 * threshold. Clicking a chip or row hands its id to the owner's open callback. The action button
 * either proposes a policy with adult blocking switched on, or overlays FixScreen on the whole
 * page until its back action removes it.
 */
using CalneTo.App.Services;
using CalneTo.Core.Protect;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.Core.Languages;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;

namespace CalneTo.App.Pages;

/// <summary>Protect: a top card that sums up protection, then the help rows
/// grouped in sections. Every row and chip opens its own page. "Set up
/// protection" turns the adult layer on and opens FixScreen when that is not
/// accepted.</summary>
public sealed partial class ProtectPage : UserControl
{
    /// <summary>
    /// A comma-separated family list: XAML uses Segoe Fluent Icons and falls back to Segoe MDL2
    /// Assets when the first font is missing.
    /// </summary>
    private const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";
    private const double TwoColumns = 760;    // below this width the sections stack in one column
    /// <summary>
    /// The single source of policy, change events and proposals; every draw and the set-up action
    /// read it.
    /// </summary>
    private readonly ProtectionWatcher _watcher;
    private readonly Account _account;
    /// <summary>
    /// The owner's navigation callback; every clickable chip and row passes its own id here rather
    /// than navigating itself.
    /// </summary>
    private readonly Action<ProtectRowId> _open;
    /// <summary>
    /// The outermost element: it holds the scroll viewer, and the fix sheet is added after it so
    /// the sheet covers the page.
    /// </summary>
    private readonly Grid _root = new();
    private readonly StackPanel _column = new() { MaxWidth = 1120 };
    private readonly ContentControl _summarySlot = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
    private readonly Grid _sections = new() { ColumnSpacing = 20, Margin = new Thickness(0, 28, 0, 0) };
    private FrameworkElement? _sheet;
    private FixScreen? _fix;
    /// <summary>
    /// The stamp of the last rebuild. Setting it to null forces the next Draw to rebuild even if
    /// nothing changed.
    /// </summary>
    private string? _drawn;
    /// <summary>
    /// Starts true, so a first layout narrower than TwoColumns counts as a change and redraws in
    /// one column.
    /// </summary>
    private bool _wide = true;
    /// <summary>
    /// True while a set-up proposal is awaited; it disables the action button and blocks a second
    /// proposal.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// These sizes are also reused as font sizes and button metrics further down: RowPadding 16 is
    /// the row title size, RowGap 14 the line size, RowTile 36 the action button's minimum height.
    /// </summary>
    private const double RowHeight = 68;
    private const double RowTile = 36;
    private const double RowPadding = 16;
    private const double RowGap = 14;

    public ProtectPage(ProtectionWatcher watcher, Account account, Action<ProtectRowId> open)
    {
        _watcher = watcher;
        _account = account;
        _open = open;

        // Layout order inside the column: header, the summary slot that TopCard fills, then the
        // sections grid.
        var header = Kit.Header(ProtectWords.Protect);
        header.Margin = new Thickness(0, 0, 0, RowPadding);
        _column.Children.Add(header);
        _column.Children.Add(_summarySlot);
        _column.Children.Add(_sections);
        var page = new Grid { Padding = Kit.FramePadding() };
        page.Children.Add(_column);
        // Vertical scrolling only, so the column keeps the viewport width and SizeChanged reports
        // the real available width.
        _root.Children.Add(new ScrollViewer
        {
            Content = page,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        Content = _root;
        _column.SizeChanged += (_, e) =>
        {
            // For example, 759 px is narrow and 760 px is wide. A redraw happens only when a
            // resize crosses the line, not on every pixel.
            var wide = e.NewSize.Width >= TwoColumns;
            if (wide != _wide)
            {
                _wide = wide;
                _drawn = null;
                Draw();
            }
        };
        // Subscription is tied to Loaded and released on Unloaded, so a page reloaded several
        // times holds only one handler and an unloaded page stops redrawing.
        Loaded += (_, _) =>
        {
            _watcher.Changed += Draw;
            _drawn = null;
            Draw();
        };
        Unloaded += (_, _) =>
        {
            _watcher.Changed -= Draw;
            // An open fix screen switched Hurry on, so leaving the page switches it off again.
            if (_fix is not null) _watcher.Hurry(false);
        };
    }

    /// <summary>What the rows and the top card read: the watcher's status and policy, this
    /// install, the account's plan and whether on-guard was ever reached.</summary>
    ProtectInputs Inputs() => new(_watcher.Status, _watcher.Asked, AppInfo.Installed, _watcher.Policy,
        _account.Warrior, OnGuardMemory.Reached() is not null, DateTimeOffset.Now);

    private void Draw()
    {
        // Inputs, sections and the top summary are recomputed on every call; only the controls are
        // reused when the stamp matches.
        var inputs = Inputs();
        var sections = ProtectRows.Sections(inputs);
        var top = ProtectTop.Of(inputs, sections, ProtectRows.AlwaysOn(inputs), OnGuardMemory.Reached());
        // Compare everything this draw can show; rebuild only when it differs.
        var stamp = $"{_wide}|{inputs.Reach}|{top.Title}|{top.Line}|{top.Facts}|{top.Tone}|{top.Action}|{_busy}|" +
            string.Join("|", top.Chips.Select(c => $"{c.Id}:{c.Mark}")) + "|" +
            string.Join("|", sections.SelectMany(s => s.Rows).Select(r => $"{r.Id}:{r.Line}:{r.Mark}:{r.Opens}"));
        // An unchanged stamp keeps the existing controls, together with their focus and hover
        // state, when the watcher fires without a visible change.
        if (stamp == _drawn) return;
        _drawn = stamp;
        _summarySlot.Content = TopCard(top);
        _sections.Children.Clear();
        // Columns are cleared every time, so a narrow rebuild has no column definitions and its
        // one stack fills the grid.
        _sections.ColumnDefinitions.Clear();
        if (_wide)
        {
            // Two columns, split where ProtectColumns.Split says.
            var split = ProtectColumns.Split(sections);
            _sections.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _sections.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = Kit.Stack(28, sections.Take(split).Select(SectionView).ToArray());
            var right = Kit.Stack(28, sections.Skip(split).Select(SectionView).ToArray());
            // Only the right stack needs a column set; the left one stays in the default column 0.
            Grid.SetColumn(right, 1);
            _sections.Children.Add(left);
            _sections.Children.Add(right);
        }
        else
        {
            _sections.Children.Add(Kit.Stack(28, sections.Select(SectionView).ToArray()));
        }
    }

    // The crown mark, drawn from path data; it marks Warrior sections and rows.
    private static FrameworkElement Crown(double size, string brush) => new Microsoft.UI.Xaml.Shapes.Path
    {
        Data = Pieces.Geometry("M1.5,4.5 L5,8 L8,2.5 L11,8 L14.5,4.5 L13.3,12 L2.7,12 Z M2.7,13 L13.3,13 L13.3,14.8 L2.7,14.8 Z"),
        Fill = Theme.Get(brush), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>The top card: a tone tile, the title with its line and facts,
    /// the optional action button, and one chip per protection layer.</summary>
    private FrameworkElement TopCard(ProtectTop top)
    {
        // Each tone picks tile tint, glyph ink and glyph. Any tone not listed falls through to a
        // neutral line-and-text look.
        var (tint, ink, glyph) = top.Tone switch
        {
            TopTone.Good => ("SXLeafTintBrush", "SXLeafInkBrush", "\uEA18"),
            TopTone.Attention => ("SXSunTintBrush", "SXSunInkBrush", "\uE7BA"),
            TopTone.Off => ("SXCoralTintBrush", "SXCoralInkBrush", "\uE711"),
            TopTone.NotAnswering => ("SXCoralTintBrush", "SXCoralInkBrush", "\uE7BA"),
            TopTone.CantRead => ("SXSunkBrush", "SXText3Brush", "\uE946"),
            _ => ("SXLineSoftBrush", "SXText3Brush", "\uEA18"),
        };
        // NotAnswering and CantRead titles use the smaller subtitle style; every other tone uses the
        // full title style.
        var title = Kit.Text(top.Title,
            top.Tone is TopTone.NotAnswering or TopTone.CantRead
                ? "SXSubtitle" : "SXTitle", "SXTextBrush");
        title.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        var text = Kit.Stack(2, title, Kit.Nunito(top.Line, 14.5, FontWeights.Bold, "SXText2Brush", true));
        if (top.Facts is { } facts) text.Children.Add(Kit.Nunito(facts, 13.5, FontWeights.Bold, "SXText3Brush", true));
        Button? action = null;
        if (top.ActionTitle is { } actionTitle)
        {
            // While busy the button shows an ellipsis and is disabled. The click reads top.Action
            // with a null-forgiving operator, so a summary that has an ActionTitle must also carry
            // an Action, or the click throws.
            action = Kit.Secondary(_busy ? "…" : actionTitle, (_, _) => Act(top.Action!.Value));
            action.IsEnabled = !_busy;
            action.MinHeight = RowTile;
            action.Padding = new Thickness(RowPadding, 6, RowPadding, 6);
            action.FontSize = RowGap;
            action.VerticalAlignment = VerticalAlignment.Center;
            // The automation name stays the real action title even while the visible text is only
            // the ellipsis.
            AutomationProperties.SetName(action, actionTitle);
        }
        // Three columns: tile at its own size, text taking the remaining width, and the action
        // button at its own size when present.
        var grid = new Grid { ColumnSpacing = RowPadding };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var shield = Tile(glyph, tint, ink, 52, RowPadding, 24);
        shield.VerticalAlignment = VerticalAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(shield);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (action is not null)
        {
            Grid.SetColumn(action, 2);
            grid.Children.Add(action);
        }
        var chips = new global::CalneTo.App.Pages.EvenChips(8);
        // Chips are added in the order ProtectTop supplies them, and the panel is named as one
        // group for assistive technology.
        foreach (var chip in top.Chips) chips.Children.Add(ChipView(chip));
        AutomationProperties.SetName(chips, ProtectWords.LayersLabel);
        return new Border
        {
            Padding = new Thickness(20, 18, 20, 18),
            CornerRadius = new CornerRadius(20),
            Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineSoftBrush"), BorderThickness = new Thickness(1),
            Child = Kit.Stack(18, grid, chips),
        };
    }

    // One layer chip: a status dot, the layer's title and a chevron in a pill
    // that opens the layer's page.
    private Button ChipView(LayerChip chip)
    {
        // Good gives a filled leaf dot and Attention a filled sun dot. Every other tone gives a hollow
        // ring in the disabled brush.
        var (dotBrush, dotOff) = chip.Tone switch
        {
            ChipTone.Good => (Theme.Get("SXLeafBrush"), false),
            ChipTone.Attention => (Theme.Get("SXSunBrush"), false),
            _ => (Theme.Get("SXDisabledBrush"), true),
        };
        var dot = dotOff
            ? new Ellipse { Width = 8, Height = 8, Stroke = dotBrush, StrokeThickness = 1.5 }
            : new Ellipse { Width = 8, Height = 8, Fill = dotBrush };
        dot.VerticalAlignment = VerticalAlignment.Center;
        var mark = new Grid { ColumnSpacing = 7, VerticalAlignment = VerticalAlignment.Center };
        mark.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        mark.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        mark.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = Kit.Nunito(chip.Title, 13.5, FontWeights.ExtraBold, "SXTextBrush", false);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        mark.Children.Add(dot);
        mark.Children.Add(title);
        mark.Children.Add(new FontIcon
        {
            Glyph = "\uE76C", FontSize = 10, FontWeight = FontWeights.Bold, FontFamily = new global::Microsoft.UI.Xaml.Media.FontFamily(Icons),
            Foreground = Theme.Get("SXText3Brush"), VerticalAlignment = VerticalAlignment.Center,
        });
        // The pill takes a wash on hover.
        var pill = new Border
        {
            Height = 32, Padding = new Thickness(12, 0, 10, 0),
            CornerRadius = new CornerRadius(16),
            Background = Theme.Get("SXSunkBrush"),
            BorderBrush = Theme.Get("SXLineSoftBrush"), BorderThickness = new Thickness(1),
            Child = mark,
        };
        var button = new Button
        {
            Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["SXPlainButton"],
            Content = pill, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // The chevron is the third child added, so it is moved to column 2 here; the title went to
        // column 1 earlier and the dot stays in column 0.
        Grid.SetColumn((FrameworkElement)mark.Children[2], 2);
        // For example, a chip titled "Guard" whose mark words are "On" is named "Guard, On" for
        // both screen readers and the tooltip.
        var name = chip.Title + ", " + chip.Mark.Words;
        AutomationProperties.SetName(button, name);
        AutomationProperties.SetHelpText(button, Lang.T("Opens its page"));
        ToolTipService.SetToolTip(button, name);
        // Hover swaps in a wash of the line brush, and leaving restores the plain sunk brush; no
        // other state is tracked.
        button.PointerEntered += (_, _) => pill.Background = Theme.Wash(pill, "SXLineSoftBrush", 0.9);
        button.PointerExited += (_, _) => pill.Background = Theme.Get("SXSunkBrush");
        button.Click += (_, _) => _open(chip.Id);
        return button;
    }

    /// <summary>A rounded tile holding one glyph.</summary>
    private static Border Tile(string glyph, string tint, string ink, double size, double radius, double glyphSize) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(radius),
        Background = Theme.Get(tint),
        Child = new FontIcon
        {
            Glyph = glyph, FontSize = glyphSize,
            FontFamily = new global::Microsoft.UI.Xaml.Media.FontFamily(Icons), FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Get(ink),
        },
    };

    /// <summary>One section: its head label (with a crown for a Warrior
    /// section) over a card holding its rows.</summary>
    private FrameworkElement SectionView(ProtectSection section)
    {
        // A Warrior section puts a small crown before its label.
        var head = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6, Margin = new Thickness(4, 0, 4, 0) };
        if (section.Warrior) head.Children.Add(Crown(11, "SXSunLipBrush"));
        var label = Kit.Overline(section.Title);
        label.Foreground = Theme.Get("SXText3Brush");
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level2);
        head.Children.Add(label);
        var body = new StackPanel();
        for (var i = 0; i < section.Rows.Count; i++)
        {
            // Dividers go between rows only, never above the first. The 66 left inset is
            // RowPadding 16 plus RowTile 36 plus RowGap 14, so each divider starts where the row's
            // text column starts.
            if (i > 0) body.Children.Add(new Rectangle { Height = 1, Fill = Theme.Get("SXLineSoftBrush"), Margin = new Thickness(66, 0, 0, 0) });
            body.Children.Add(RowView(section.Rows[i]));
        }
        var card = new Border
        {
            CornerRadius = new CornerRadius(20), Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineSoftBrush"), BorderThickness = new Thickness(1),
            Child = body,
        };
        return Kit.Stack(10, head, card);
    }

    private FrameworkElement RowView(ProtectRow row)
    {
        // Opens decides three things: brighter tile and title colours, a trailing chevron, and
        // whether the row is wrapped in a button at all.
        var opens = row.Opens;
        var grid = new Grid
        {
            ColumnSpacing = RowGap, MinHeight = RowHeight,
            Padding = new Thickness(RowPadding, 0, RowPadding, 0), Background = Theme.Clear,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tile = new Border
        {
            Width = RowTile, Height = RowTile, CornerRadius = new CornerRadius(10),
            Background = Theme.Get(opens ? "SXLineSoftBrush" : "SXSunkBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = Glyph(row.Id), FontSize = RowPadding,
                FontFamily = new global::Microsoft.UI.Xaml.Media.FontFamily(Icons), FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Get(opens ? "SXText2Brush" : "SXDisabledBrush"),
            },
        };
        grid.Children.Add(tile);

        // The title is set at RowPadding (16) and the line at RowGap (14), so changing those
        // spacing constants also changes the type sizes.
        var title = Kit.Nunito(row.Title, RowPadding, FontWeights.Black, opens ? "SXTextBrush" : "SXText2Brush");
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        var host = Kit.Nunito(row.Line, RowGap, FontWeights.Bold, "SXText2Brush");
        // The row clips the line to one line, so the full sentence rides the tooltip.
        host.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTipService.SetToolTip(host, row.Line);
        var copy = Kit.Stack(2, title, host);
        copy.VerticalAlignment = VerticalAlignment.Center;
        copy.Margin = new Thickness(0, 10, 0, 10);
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);

        var trailing = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        // Mark returns null for an empty status word, and then nothing is added ahead of the
        // chevron.
        if (Mark(row.Mark) is { } mark) trailing.Children.Add(mark);
        if (opens)
            trailing.Children.Add(new FontIcon
            {
                Glyph = "\uE76C", FontSize = 12, FontWeight = FontWeights.Bold, FontFamily = new global::Microsoft.UI.Xaml.Media.FontFamily(Icons),
                Foreground = Theme.Get("SXText3Brush"),
            });
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);

        // For a title "Reports", words "On" and line "Weekly", the name is "Reports, On. Weekly".
        // With empty words it is "Reports. Weekly".
        var name = string.IsNullOrEmpty(row.Mark.Words) ? row.Title + ". " + row.Line : $"{row.Title}, {row.Mark.Words}. {row.Line}";
        // A row that opens nothing stays a plain grid carrying the same name, so it is not a
        // button and does not react to clicks.
        if (!opens)
        {
            AutomationProperties.SetName(grid, name);
            return grid;
        }
        // A row that opens a page is a plain button around the whole row.
        var button = new Button
        {
            Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["SXPlainButton"],
            Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0),
        };
        AutomationProperties.SetName(button, name);
        // Urge SOS gets its own help text; every other opening row says it opens its page.
        AutomationProperties.SetHelpText(button, row.Id == ProtectRowId.PanicMode ? Lang.T("Opens Urge SOS") : Lang.T("Opens its page"));
        // Hover paints a wash on the row grid itself, and leaving resets it to Theme.Clear.
        button.PointerEntered += (_, _) => grid.Background = Theme.Wash(grid, "SXSunkBrush", 0.7);
        button.PointerExited += (_, _) => grid.Background = Theme.Clear;
        button.Click += (_, _) => _open(row.Id);
        return button;
    }

    // Each row's Segoe Fluent Icons glyph.
    private static string Glyph(ProtectRowId id) => id switch
    {
        ProtectRowId.AdultBlocker => "\uEA18",
        ProtectRowId.SafeSearch => "\uE721",
        ProtectRowId.EveryBrowser => "\uE774",
        ProtectRowId.UninstallLock => "\uE72E",
        ProtectRowId.SleepMode => "\uE708",
        ProtectRowId.Sites => "\uE8D2",
        ProtectRowId.BlockNewApps => "\uECAA",
        ProtectRowId.Reels => "\uE714",
        ProtectRowId.PanicMode => "\uEB51",
        ProtectRowId.NetworkLock => "\uE839",
        ProtectRowId.BackupGuard => "\uE83D",
        ProtectRowId.AppSchedules => "\uE916",
        ProtectRowId.OtherBrowsers => "\uE733",
        ProtectRowId.VpnApps => "\uE705",
        _ => "\uEA18",
    };

    /// <summary>One row mark: a dot with its word, a filled pill, a crown, or
    /// a plain status word.</summary>
    private static FrameworkElement? Mark(RowMark mark) => mark.Kind switch
    {
        MarkKind.Off => Dotted(mark.Words, "SXText3Brush", new Ellipse { Width = 8, Height = 8, Stroke = Theme.Get("SXDisabledBrush"), StrokeThickness = 1.5 }),
        MarkKind.On => Dotted(mark.Words, "SXLeafInkBrush", new Ellipse { Width = 8, Height = 8, Fill = Theme.Get("SXLeafBrush") }),
        MarkKind.SetUp => Pill(mark.Words, "SXBrandTintBrush", "SXBrandInkBrush"),
        MarkKind.Broken => Pill(mark.Words, "SXCoralTintBrush", "SXCoralInkBrush", "\uE7BA"),
        MarkKind.Locked => Pill(mark.Words, "SXBrandTintBrush", "SXBrandInkBrush", "\uE72E"),
        MarkKind.Warrior => Crown(15, "SXSunBrush"),
        MarkKind.Value => string.IsNullOrEmpty(mark.Words) ? null : Kit.Nunito(mark.Words, RowGap, FontWeights.Black, "SXText3Brush"),
        _ => Kit.Nunito(mark.Words, 13, FontWeights.ExtraBold, "SXText3Brush"),
    };

    /// <summary>A dot followed by the word it names.</summary>
    private static StackPanel Dotted(string word, string ink, Shape dot)
    {
        // Centred so the 8 px dot lines up with the word's text rather than its top.
        dot.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6, 
            Children = { dot, Kit.Nunito(word, RowGap, FontWeights.Black, ink) },
        };
    }

    /// <summary>A filled word pill, with its leading glyph where the mark
    /// names one.</summary>
    private static FrameworkElement Pill(string word, string fill, string ink, string? glyph = null)
    {
        var host = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // Only Broken and Locked pass a glyph; SetUp pills carry text alone.
        if (glyph is not null)
            host.Children.Add(new FontIcon { Glyph = glyph, FontSize = 11, FontWeight = FontWeights.Bold, FontFamily = new global::Microsoft.UI.Xaml.Media.FontFamily(Icons), Foreground = Theme.Get(ink) });
        host.Children.Add(Kit.Nunito(word, 13, FontWeights.Black, ink));
        return new Border
        {
            Height = 26, Padding = new Thickness(11, 0, 11, 0), CornerRadius = new CornerRadius(13),
            Background = Theme.Get(fill), Child = host,
        };
    }

    // Runs the action the top card's button names. "Set up protection"
    // proposes a copy of the current policy with the adult layer on and opens
    // the fix screen when the proposal is not accepted; any other action, or
    // a missing policy, opens the fix screen directly.
    private async void Act(SummaryAction action)
    {
        // Any action other than set-up goes straight to the fix screen, even while a proposal is
        // pending.
        if (action != SummaryAction.TurnOn) { ShowFix(); return; }
        // Guards against a second click landing before the redraw has disabled the button.
        if (_busy) return;
        var working = _watcher.Policy?.Copy();
        if (working is null) { ShowFix(); return; }
        // Busy is set and drawn before the await, so the button shows the ellipsis and is disabled
        // during the proposal.
        _busy = true;
        Draw();
        // The change is made on the object returned by Copy, and that object is what is proposed.
        working.Blocker.Adult = true;
        // Each attempt gets a fresh key made from "protect-on-" and a Guid in N format, that is 32
        // hex digits without hyphens, so no two attempts share one.
        var decision = await _watcher.ProposeAsync(working, $"protect-on-{Guid.NewGuid():N}", null, null, false);
        _busy = false;
        // The stamp is cleared before the redraw so the page rebuilds from the watcher's state
        // after the proposal, whatever its outcome.
        _drawn = null;
        Draw();
        // A null decision, or any outcome other than the exact string "accepted", opens the fix
        // screen.
        if (decision?.Outcome != "accepted") ShowFix();
    }

    /// <summary>Lays the fix screen over the page; its back action removes it
    /// and redraws the page.</summary>
    private void ShowFix()
    {
        // Only one fix screen at a time; a second request while one is shown does nothing.
        if (_fix is not null) return;
        // Back undoes ShowFix step by step: Hurry off, fields cleared, sheet removed, then a
        // forced redraw so the page shows state that may have changed under the sheet.
        void back()
        {
            _watcher.Hurry(false);
            _fix = null;
            if (_sheet is not null) _root.Children.Remove(_sheet);
            _sheet = null;
            _drawn = null;
            Draw();
        }
        _fix = new FixScreen(_watcher, back);
        // The sheet has the page background and is added last to _root, so it hides the scrolled
        // page entirely rather than floating over it.
        var sheet = new Grid { Background = Theme.Get("SXPageBrush"), Padding = new Thickness(32) };
        sheet.Children.Add(_fix);
        _sheet = sheet;
        _root.Children.Add(sheet);
        // Hurry stays on for as long as the sheet is up; back and Unloaded are the two places that
        // switch it off.
        _watcher.Hurry(true);
    }
}
