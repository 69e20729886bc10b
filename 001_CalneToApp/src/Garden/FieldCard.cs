/*
 * Draws a card that turns a list of beds into a pixel field: a header of totals, a bitmap of
 * plants placed by EveryoneFieldLayout, a row of clickable labels sized to the beds, an overlay of
 * dividers, covers and a "you" tag, and a magnifying lens. Card size, label size and
 * rasterization-scale changes all lead into Layout. Layout puts the field on whole device pixels,
 * rebuilds the layout when its size key changes and starts DrawPlantsAsync. That method fetches
 * missing sprites, paints a whole-field byte sheet off the UI thread, then prepares larger sprites
 * for the lens. Look redraws the lens from both sprite caches, and taps or label clicks report a
 * bed index through the action only for beds whose count is above zero.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.Core.Garden;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
#pragma warning disable CA1416
namespace CalneTo.App.Garden;

// The pixel field standing on the page, each category as its own bed, and a
// magnifier reading along the cursor; the lens magnifies the field three and
// a half times through a circular clip.
internal sealed partial class FieldCard : Grid
{
    /// <summary>
    /// The least distance in DIPs from the card's top to the field; Layout takes the larger of this
    /// and the header's height plus 14.
    /// </summary>
    private const double Header = 136;
    /// <summary>
    /// The least band in DIPs kept under the field for the labels, used when the labels measure
    /// shorter than this.
    /// </summary>
    private const double Labels = 66;
    /// <summary>
    /// Space between the field's lower edge and the top of the label row.
    /// </summary>
    private const double LabelGap = 10;
    /// <summary>
    /// Used as the height of the "you" bubble in DrawOverlay.
    /// </summary>
    private const double BubbleHeight = 18;
    /// <summary>
    /// How far the lens shadow sits below the glass, in DIPs.
    /// </summary>
    private const double ShadowDrop = 10;
    /// <summary>
    /// Diameter of the lens in DIPs; the ring is 3 wider, the shadow 36 wider, and Look's 84 is
    /// half of it so the pointer sits at the centre.
    /// </summary>
    private const double Lens = 168;
    private const double Zoom = 3.5;
    /// <summary>
    /// Null only in the waiting card; every method that needs words or beds returns early when they
    /// are null.
    /// </summary>
    private readonly FieldWords? _words;
    private readonly IReadOnlyList<FieldBed>? _beds;
    /// <summary>
    /// Receives a bed index; the waiting card gives a no-op.
    /// </summary>
    private readonly Action<int> _action;
    /// <summary>
    /// _spriteHost is passed to PlantArt.SheetAsync and stays in the tree at zero opacity as the
    /// first, lowest child of the layer.
    /// </summary>
    private readonly Canvas _layer = new(), _spriteHost = new() {IsHitTestVisible = false, Opacity = 0};
    private readonly Microsoft.UI.Xaml.Shapes.Path _ground = new();
    private readonly Canvas _paths = new() {IsHitTestVisible = false};
    /// <summary>
    /// Fills the field rectangle; the bitmap is sized in device pixels, so at the current scale one
    /// bitmap pixel meets one screen pixel.
    /// </summary>
    private readonly Image _plants = new() {Stretch = Stretch.Fill, IsHitTestVisible = false};
    /// <summary>
    /// _dims holds the covers over unlit beds; _overlay holds the halo and tag over the personal
    /// plant.
    /// </summary>
    private readonly Canvas _dims = new() {IsHitTestVisible = false}, _overlay = new() {IsHitTestVisible = false};
    /// <summary>
    /// The transparent background is what lets _hover receive pointer and tap events across the
    /// whole field.
    /// </summary>
    private readonly Grid _hover = new() {Background = Theme.Clear}, _labels = new();
    /// <summary>
    /// The glass is filled with a fresh ImageBrush on every pointer move; the rim is the same
    /// circle drawn as a stroke on top.
    /// </summary>
    private readonly Ellipse _lens = new() {Width = Lens, Height = Lens, IsHitTestVisible = false, Visibility = Visibility.Collapsed},
        _lensRim = new() {Width = Lens, Height = Lens, IsHitTestVisible = false, Visibility = Visibility.Collapsed, StrokeThickness = 3};
    /// <summary>
    /// Three wider than the glass; Look offsets it by 1.5 so both circles share a centre.
    /// </summary>
    private readonly Ellipse _lensRing = new() {Width = Lens + 3, Height = Lens + 3, IsHitTestVisible = false,
        Visibility = Visibility.Collapsed, StrokeThickness = 1.5};
    /// <summary>
    /// A dark radial fade, 36 wider than the glass, that clears to nothing at its edge.
    /// </summary>
    private readonly Ellipse _lensShadow = new() {Width = Lens + 36, Height = Lens + 36, IsHitTestVisible = false,
        Visibility = Visibility.Collapsed, Fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new() {Color = Windows.UI.Color.FromArgb(0x5a, 0, 0, 0), Offset = 0.55},
                new() {Color = Windows.UI.Color.FromArgb(0x28, 0, 0, 0), Offset = 0.78},
                new() {Color = Windows.UI.Color.FromArgb(0, 0, 0, 0), Offset = 1},
            },
        }};
    private readonly FrameworkElement _header;
    /// <summary>
    /// Null until the first Layout with beds; a new object replaces it whenever the size key
    /// changes, and DrawPlantsAsync compares references to notice that.
    /// </summary>
    private EveryoneFieldLayout? _layout;
    /// <summary>
    /// The field's rectangle in DIPs, relative to the card.
    /// </summary>
    private FieldRect _field;
    private readonly List<Grid> _labelBacks = [];
    /// <summary>
    /// Sprite caches keyed by stage and device-pixel size; both are cleared together when the scale
    /// changes.
    /// </summary>
    private readonly Dictionary<(PlantStage, int), PlantArt.Sprite> _sprites = [], _lensSprites = [];
    /// <summary>
    /// The scale the cached sprites were drawn at; starting at zero, so the first scale change on
    /// the root always lays out again.
    /// </summary>
    private double _spriteScale;
    /// <summary>
    /// _drawing keeps one draw loop running at a time, _again asks that loop for another pass, and
    /// _shown makes the fade happen once.
    /// </summary>
    private bool _drawing, _again, _shown;
    /// <summary>
    /// While this holds an index, DrawOverlay covers every other bed.
    /// </summary>
    private int? _lit;
    /// <summary>
    /// Device-pixel size and scale of the last layout built.
    /// </summary>
    private string _drawnKey = "";
    /// <summary>
    /// The personal bed's index, the grid holding its name and its badge, so Layout can move the
    /// badge when the column is narrow.
    /// </summary>
    private (int, Grid, Border)? _youTag;

    /// <summary>
    /// Build runs first so the layer sits under the header, which is added afterwards and draws
    /// above it; BuildLabels then adds the label row on top of the lens elements.
    /// </summary>
    public FieldCard(FieldWords words, IReadOnlyList<FieldBed> beds, Action<int> action)
    {
        _words = words;
        _beds = beds;
        _action = action;
        Build();
        _header = HeaderWords(words);
        _header.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(_header);
        BuildLabels();
        AutomationProperties.SetName(this, words.Description);
    }

    // The card while its data is still on the way: placeholder bars stand
    // where the words will go, so the page does not change shape later.
    public FieldCard(string waiting)
    {
        // With no beds there is nothing to report, so the action does nothing.
        _action = _ => { };
        Build();
        var words = new StackPanel {Spacing = 10, Padding = new(28, 24, 0, 0), VerticalAlignment = VerticalAlignment.Top};
        // Three left-aligned bars; the middle one is 44 high where the large total will be, the
        // others 12.
        foreach (var (width, row) in new[] {(120.0, 0), (220.0, 1), (260.0, 2)})
            words.Children.Add(new Border
            {
                Width = width, Height = row == 1 ? 44 : 12, CornerRadius = new(6),
                Background = GardenKit.B("SXSunkBrush"), HorizontalAlignment = HorizontalAlignment.Left,
            });
        _header = words;
        Children.Add(words);
        AutomationProperties.SetName(this, waiting);
    }

    /// <summary>
    /// Sets the card's chrome, then stacks the layer in drawing order: sprite host, ground, bed
    /// lines, plants, covers, overlay, then the hover target and the lens parts above them.
    /// </summary>
    private void Build()
    {
        MinHeight = 400;
        CornerRadius = new(26);
        Background = GardenKit.B("SXSurfaceBrush");
        BorderBrush = GardenKit.B("SXLineSoftBrush");
        BorderThickness = new(1);
        _layer.Children.Add(_spriteHost);
        _ground.Fill = GardenKit.B("SXLeafTintBrush");
        _layer.Children.Add(_ground);
        _layer.Children.Add(_paths);
        _layer.Children.Add(_plants);
        _layer.Children.Add(_dims);
        _layer.Children.Add(_overlay);
        _lens.Fill = GardenKit.B("SXLeafTintBrush");
        _lensRim.Stroke = GardenKit.B("SXSurfaceBrush");
        _lensRing.Stroke = GardenKit.B("SXBrandBrush");
        Children.Add(_layer);
        // The hover grid sits at the field's origin with the field's size, so its coordinates are
        // field coordinates, which is what Look and the tap test expect.
        _hover.PointerMoved += (_, e) => Look(e.GetCurrentPoint(_hover).Position);
        _hover.PointerExited += (_, _) => Look(null);
        // The tap passes only the X position to each bed span and fires the action for every bed
        // that contains it, skipping beds past the bed list and beds with no count.
        _hover.Tapped += (_, e) =>
        {
            var point = e.GetPosition(_hover);
            if (_layout is null || _beds is null) return;
            for (var i = 0; i < _layout.Beds.Count; i++)
                if (_layout.Beds[i].Contains(point.X) && i < _beds.Count && _beds[i].Count > 0) _action(i);
        };
        // The hover target and the layer are marked raw for automation; the label buttons carry
        // the bed names and descriptions.
        AutomationProperties.SetAccessibilityView(_hover, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_layer, AccessibilityView.Raw);
        _layer.Children.Add(_hover);
        _layer.Children.Add(_lensShadow);
        _layer.Children.Add(_lensRing);
        _layer.Children.Add(_lens);
        _layer.Children.Add(_lensRim);
        // Layout runs on every size change and on load; the root's Changed event is held only
        // while loaded, so a scale change relays the field out and an unloaded card stops
        // listening.
        SizeChanged += (_, _) => Layout();
        Loaded += (_, _) => { if (XamlRoot is {} root) root.Changed += RootChanged; Layout(); };
        Unloaded += (_, _) => { if (XamlRoot is {} root) root.Changed -= RootChanged; };
    }

    /// <summary>
    /// Only a change of rasterization scale triggers a new layout; other root changes are ignored.
    /// </summary>
    private void RootChanged(XamlRoot root, XamlRootChangedEventArgs _)
    {
        if (root.RasterizationScale != _spriteScale) Layout();
    }

    // The title, the plain reading and the hint beside it: the growths and
    // the verb stand above the field so that the page reads before the eye
    // finds the colours, the way the design has them.
    private FrameworkElement HeaderWords(FieldWords w)
    {
        // Two columns: the title side takes the rest of the width, the trailing side its own
        // width.
        var words = new Grid {Padding = new(28, 20, 28, 0), ColumnSpacing = 16};
        words.ColumnDefinitions.Add(new() {Width = new(1, GridUnitType.Star)});
        words.ColumnDefinitions.Add(new() {Width = GridLength.Auto});
        var left = new StackPanel();
        left.Children.Add(GardenKit.Eyebrow(w.Eyebrow, GardenKit.B("SXLeafInkBrush")));
        var growths = new StackPanel {Orientation = Orientation.Horizontal, Spacing = 10};
        var total = GardenKit.Fredoka(w.Total, 56, GardenKit.B("SXTextBrush"));
        // The large total is never cut with an ellipsis.
        total.TextTrimming = TextTrimming.None;
        growths.Children.Add(total);
        var unit = GardenKit.Fredoka(w.Unit, 22, GardenKit.B("SXText2Brush"));
        unit.VerticalAlignment = VerticalAlignment.Bottom;
        // The unit is bottom-aligned beside the total and lifted 12 off the bottom.
        unit.Margin = new(0, 0, 0, 12);
        growths.Children.Add(unit);
        left.Children.Add(growths);
        var reading = new StackPanel {Orientation = Orientation.Horizontal, Spacing = 10};
        reading.Children.Add(GardenKit.Nunito(w.Line, 14, FontWeights.ExtraBold, GardenKit.B("SXText2Brush")));
        // The note shows only when the words carry one.
        if (w.Note is not null) reading.Children.Add(GardenKit.Nunito(w.Note, 13, FontWeights.ExtraBold, GardenKit.B("SXLeafInkBrush")));
        left.Children.Add(reading);
        AutomationProperties.SetName(left, w.Description);
        AutomationProperties.SetHeadingLevel(left, AutomationHeadingLevel.Level2);
        // The heading's own name already says what its words say; only the
        // name is read out, not each word a second time.
        foreach (UIElement child in left.Children)
            AutomationProperties.SetAccessibilityView(child, AccessibilityView.Raw);
        words.Children.Add(left);
        var right = new StackPanel {Spacing = 6, Margin = new(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right};
        var trailing = GardenKit.Fredoka(w.Trailing, 16, GardenKit.B("SXText2Brush"));
        trailing.TextAlignment = TextAlignment.Right;
        trailing.HorizontalAlignment = HorizontalAlignment.Right;
        right.Children.Add(trailing);
        var hint = new StackPanel {Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Right};
        hint.Children.Add(new FontIcon
        {
            Glyph = "\uE721", FontFamily = new(GardenKit.Icons), FontSize = 11,
            Foreground = GardenKit.B("SXText3Brush"), FontWeight = FontWeights.Bold,
        });
        hint.Children.Add(GardenKit.Nunito(w.Hint, 12, FontWeights.ExtraBold, GardenKit.B("SXText3Brush")));
        // Covered by the field's own description just as the title's words are.
        AutomationProperties.SetAccessibilityView(hint, AccessibilityView.Raw);
        right.Children.Add(hint);
        Grid.SetColumn(right, 1);
        words.Children.Add(right);
        // Two auto rows; the second stays empty until the narrow arrangement moves the right side
        // into it.
        words.RowDefinitions.Add(new() {Height = GridLength.Auto});
        words.RowDefinitions.Add(new() {Height = GridLength.Auto});
        words.SizeChanged += (_, e) =>
        {
            // At the horizontal minimum the two columns press against each
            // other: the trailing text and the hint drop under the title
            // instead, and reset when the page is wide again.
            var narrow = e.NewSize.Width < 660;
            // For example at 640 wide the right side moves to column 0, row 1, left-aligned; at
            // 700 it returns to column 1, row 0, right-aligned.
            Grid.SetColumn(right, narrow ? 0 : 1);
            Grid.SetRow(right, narrow ? 1 : 0);
            right.HorizontalAlignment = trailing.HorizontalAlignment = hint.HorizontalAlignment =
                narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            trailing.TextAlignment = narrow ? TextAlignment.Left : TextAlignment.Right;
        };
        return words;
    }

    // The click targets, the labels and the "you" tag under the field. A bed
    // names what stands on it so that the colour is not the only thing the
    // eye has to tell beds apart.
    private void BuildLabels()
    {
        // The waiting card has no beds and so no labels.
        if (_beds is null) return;
        _labels.VerticalAlignment = VerticalAlignment.Top;
        _labels.HorizontalAlignment = HorizontalAlignment.Left;
        for (var i = 0; i < _beds.Count; i++)
        {
            // A copy of the index for the handlers below, which run after the loop.
            var at = i;
            var bed = _beds[i];
            // The column lays the bed; the labels centre on the lay's true
            // divisions afterwards, so a label can stand exactly over "your bed".
            _labels.ColumnDefinitions.Add(new() {Width = new(1)});
            var words = new StackPanel {Spacing = 1, Padding = new(2, 4, 2, 4)};
            var top = new Grid {ColumnSpacing = 4};
            top.ColumnDefinitions.Add(new() {Width = new(1, GridUnitType.Star)});
            var name = GardenKit.Nunito(bed.Name, 12, FontWeights.ExtraBold,
                GardenKit.B(bed.Mine ? "SXBrandInkBrush" : "SXText2Brush"), true);
            name.TextAlignment = TextAlignment.Center;
            name.MaxLines = 2;
            top.Children.Add(name);
            // The badge goes only on a bed marked Mine and only when words are present; if more
            // than one bed is Mine, _youTag keeps the last.
            if (bed.Mine && _words is not null)
            {
                var you = new Border {Background = GardenKit.B("SXBrandBrush"), CornerRadius = new(7),
                    Padding = new(5, 0, 5, 1), VerticalAlignment = VerticalAlignment.Center};
                you.Child = GardenKit.Nunito(_words.You, 10, FontWeights.Black, GardenKit.B("SXOnBrandBrush"), false);
                // A second column and two rows let Layout move the badge beside the name or under
                // it.
                top.ColumnDefinitions.Add(new() {Width = GridLength.Auto});
                top.RowDefinitions.Add(new() {Height = GridLength.Auto});
                top.RowDefinitions.Add(new() {Height = GridLength.Auto});
                Grid.SetColumn(you, 1);
                top.Children.Add(you);
                _youTag = (i, top, you);
            }
            words.Children.Add(top);
            // A bed with a count shows its numeral large; an empty bed shows its text smaller and
            // muted, and neither its label nor its part of the field acts on a click.
            if (bed.Count > 0)
            {
                var numeral = GardenKit.Fredoka(bed.CountText, 15, GardenKit.B(bed.Mine ? "SXBrandInkBrush" : "SXTextBrush"));
                numeral.HorizontalAlignment = HorizontalAlignment.Center;
                words.Children.Add(numeral);
            }
            else
            {
                var nothing = GardenKit.Nunito(bed.CountText, 11, FontWeights.ExtraBold, GardenKit.B("SXText3Brush"), true);
                nothing.TextAlignment = TextAlignment.Center;
                nothing.HorizontalAlignment = HorizontalAlignment.Center;
                words.Children.Add(nothing);
            }
            // The rounded backs are kept in _labelBacks by bed index.
            var back = new Grid {CornerRadius = new(12), Children = { words }};
            _labelBacks.Add(back);
            var button = new Button
            {
                Style = (Style)Application.Current.Resources["SXPlainButton"], Content = back,
                VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
            };
            // The accessible name and the tooltip read the same description.
            AutomationProperties.SetName(button, bed.Description);
            ToolTipService.SetToolTip(button, bed.Description);
            // Hover and keyboard focus both light the label.
            button.PointerEntered += (_, _) => Light(at, true);
            button.PointerExited += (_, _) => Light(at, false);
            button.GotFocus += (_, _) => Light(at, true);
            button.LostFocus += (_, _) => Light(at, false);
            // An empty bed's button does nothing, matching the tap on the field.
            button.Click += (_, _) => { if (bed.Count > 0) _action(at); };
            Grid.SetColumn(button, i);
            _labels.Children.Add(button);
        }
        _layer.Children.Add(_labels);
        // The label row's height feeds the space under the field, so a change in it lays the card
        // out again.
        _labels.SizeChanged += (_, _) => Layout();
    }

    // Lays the field out on whole device pixels, sizes the label columns to
    // the beds and redraws the plants when the size or the scale changed.
    private void Layout()
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Nothing is placed until the card has a real size.
        if (width <= 0 || height <= 0) return;
        // The field starts at 136 or the header's height plus 14, whichever is larger; a header
        // 150 high puts the field at 164.
        var field = Math.Max(Header, _header.ActualHeight + 14);
        // The space under the field is the label height plus 10 plus 12, at least 66; labels 52
        // high take 74.
        var labels = Math.Max(Labels, (_beds is null ? 0 : _labels.ActualHeight) + LabelGap + 12);
        var scale = PixelScale;
        // Whole device pixels, so every plant lands on a pixel of the scale
        // in force.
        var left = FieldSprites.Pixels(16, scale);
        // At scale 1.5 and a card 800 wide: left is 24 device pixels, the right edge 784 DIPs
        // becomes 1176, so the field is 1152 device pixels, or 768 DIPs.
        var top = FieldSprites.Pixels(field, scale);
        var fieldWidth = Math.Max(FieldSprites.Pixels(width - 16, scale) - left, 0);
        var fieldHeight = Math.Max(FieldSprites.Pixels(height - labels, scale) - top, 0);
        // Dividing back by the scale gives DIPs that fall exactly on device pixels.
        _field = new(left / scale, top / scale, fieldWidth / scale, fieldHeight / scale);
        // The ground is redrawn on every layout, since it follows both the card width and the
        // field's top and bottom.
        _ground.Data = Ground(width);
        if (_beds is null) return;
        var counts = _beds.Select(b => b.Count).ToList();
        // An index of -1, no bed marked Mine, is passed as null.
        var mine = _beds.ToList().FindIndex(b => b.Mine);
        // The key is the device-pixel size and the scale, formatted invariantly; a change of label
        // height that leaves the field's size alone keeps the same layout and drawing.
        var key = FormattableString.Invariant($"{fieldWidth}x{fieldHeight}@{scale}");
        if (_layout is null || key != _drawnKey)
        {
            _layout = EveryoneFieldLayout.Make(counts, _field.Width, _field.Height, mine < 0 ? null : mine);
            _drawnKey = key;
            // The sheet is a bitmap; laying out does not build it.
            _ = DrawPlantsAsync();
        }
        // The plants image and the hover target both cover exactly the field rectangle.
        Canvas.SetLeft(_plants, _field.X);
        Canvas.SetTop(_plants, _field.Y);
        _plants.Width = _field.Width;
        _plants.Height = _field.Height;
        Canvas.SetLeft(_hover, _field.X);
        Canvas.SetTop(_hover, _field.Y);
        _hover.Width = _field.Width;
        _hover.Height = _field.Height;
        var spans = _layout.Beds;
        // The loop stops at whichever is shorter, the layout's beds or the label columns.
        for (var i = 0; i < spans.Count && i < _labels.ColumnDefinitions.Count; i++)
        {
            // Each column runs from the middle of the gap before its bed to the middle of the gap
            // after; the first starts at its bed's lower edge and the last ends at its upper edge.
            // Spans 0–100, 110–200, 210–300 give columns 105, 100 and 95 wide.
            var center = i == 0 ? spans[i].Lower
                : (spans[i - 1].Upper + spans[i].Lower) / 2;
            var divides = i == spans.Count - 1 ? spans[i].Upper
                : (spans[i].Upper + spans[i + 1].Lower) / 2;
            // At least 1 wide so a column never collapses to zero.
            _labels.ColumnDefinitions[i].Width = new(Math.Max(divides - center, 1));
            if (_youTag is {} tag && tag.Item1 == i)
            {
                // Under 84 DIPs the badge drops below the name, centred, 2 down; wider, it sits
                // beside the name.
                var narrow = divides - center < 84;
                Grid.SetColumn(tag.Item3, narrow ? 0 : 1);
                Grid.SetRow(tag.Item3, narrow ? 1 : 0);
                tag.Item3.HorizontalAlignment = narrow ? HorizontalAlignment.Center : HorizontalAlignment.Left;
                tag.Item3.Margin = new(0, narrow ? 2 : 0, 0, 0);
            }
        }
        // The label row starts at the first bed's lower edge so each column lines up with the
        // spans measured from it.
        Canvas.SetLeft(_labels, _field.X + (spans.Count > 0 ? spans[0].Lower : 0));
        Canvas.SetTop(_labels, _field.Y + _field.Height + LabelGap);
        // The overlay depends on the spans and the field rectangle, so it is rebuilt after every
        // layout.
        DrawOverlay();
    }

    // The ground under the field: a soft hill across the card's width that
    // runs down below the field's lower edge.
    private Geometry Ground(double w)
    {
        // The hill starts 4 above the field and its flat bottom is 6 below it; the left end begins
        // 16 below that top and the right end 2 above it.
        var top = _field.Y - 4;
        var bottom = _field.Y + _field.Height + 6;
        // Invariant formatting keeps a decimal point in the path data whatever the culture.
        return Pieces.Geometry(
            FormattableString.Invariant($"M0,{top + 16} C{w * 0.18},{top - 14} {w * 0.42},{top - 2} {w * 0.6},{top - 6} ") +
            FormattableString.Invariant($"C{w * 0.78},{top - 10} {w * 0.9},{top - 6} {w},{top - 2} L{w},{bottom} L0,{bottom} Z"));
    }

    /// <summary>
    /// 1 until the card is attached to a root.
    /// </summary>
    private double PixelScale => XamlRoot?.RasterizationScale ?? 1;

    // One whole-field sheet per layout, drawn on whole device pixels, so a
    // plant's ink lands at the pixel the layout placed it on.
    private async Task DrawPlantsAsync()
    {
        // A call during a draw only raises _again; the running loop then reads the latest _layout
        // on its next pass.
        if (_drawing) { _again = true; return; }
        _drawing = true;
        try
        {
            do
            {
                _again = false;
                // Leaving here still runs the finally block, so a detached card does not stay
                // marked as drawing.
                if (_layout is null || _beds is null || XamlRoot is null) return;
                var scale = PixelScale;
                // Sprites are drawn at a given scale, so a new scale empties both caches.
                if (scale != _spriteScale)
                {
                    _sprites.Clear();
                    _lensSprites.Clear();
                    _spriteScale = scale;
                }
                // Held in a local so that a later reference comparison tells whether Layout
                // replaced it during an await.
                var layout = _layout;
                var stages = _beds.Select(b => b.Stage).ToArray();
                var needed = new HashSet<(PlantStage, int)>();
                foreach (var p in layout.Plants)
                {
                    // Sizes are in device pixels; a plant whose bed index is past the stage list
                    // asks for no sprite.
                    var size = p.Bed < stages.Length ? SpriteSize(p.Rect.Width * scale) : 0;
                    if (size > 0) needed.Add((stages[p.Bed], size));
                }
                // Only stage and size pairs not already cached go to SheetAsync.
                var missing = needed.Where(n => !_sprites.ContainsKey(n)).ToList();
                if (missing.Count > 0)
                    foreach (var (key, sprite) in await PlantArt.SheetAsync(_spriteHost, missing, scale))
                        _sprites[key] = sprite;
                // A resize during the await drops this sheet; the next one
                // draws the size the user is looking at.
                if (!ReferenceEquals(layout, _layout) || scale != PixelScale) {_again = true; continue;}
                // A copy of the cache, so the background paint reads a fixed set while the UI
                // thread may change the original.
                var sprites = new Dictionary<(PlantStage, int), PlantArt.Sprite>(_sprites);
                // The beds' paint runs off the UI thread.
                var pixelsWide = FieldSprites.Pixels(layout.Width, scale);
                var pixelsHigh = FieldSprites.Pixels(layout.Height, scale);
                var pixels = await Task.Run(() =>
                {
                    // Four bytes per pixel, starting all zero, so every pixel where no plant lands
                    // stays fully transparent.
                    var sheet = new byte[pixelsWide * pixelsHigh * 4];
                    foreach (var p in layout.Plants)
                        if (p.Bed < stages.Length)
                        {
                            var stage = stages[p.Bed];
                            // The sprite's top sits (96 + PlantStages.Height(stage)) × wanted /
                            // 120 device pixels above the plant's bottom edge; for wanted 24 and a
                            // height of 4 that is 20 pixels.
                            var wanted = p.Rect.Width * scale;
                            if (!sprites.TryGetValue((stage, SpriteSize(wanted)), out var sprite)) continue;
                            // Small plants are shrunk from their sprite; the
                            // rest take its ink byte for byte.
                            if (wanted <= 32)
                                PlantArt.Shrink(sprite, sheet, pixelsWide, pixelsHigh,
                                    p.Rect.MidX * scale - wanted / 2, p.Rect.MaxY * scale - (96 + PlantStages.Height(stage)) * wanted / 120, wanted);
                            else
                            {
                                // Larger plants are placed by FieldSprites.Place from the plant's
                                // centre and bottom, then stamped whole.
                                var (cellX, cellY) = FieldSprites.Place(p.Rect.MidX, p.Rect.MaxY, scale,
                                    sprite.Width, 96 + PlantStages.Height(stage));
                                PlantArt.Stamp(sprite, sheet, pixelsWide, pixelsHigh, cellX, cellY);
                            }
                        }
                    return sheet;
                });
                // Checked again after the paint, since the layout or scale may have changed while
                // it ran off the UI thread.
                if (!ReferenceEquals(layout, _layout) || scale != PixelScale) { _again = true; continue; }
                _plants.Source = PlantArt.Bitmap(pixels, pixelsWide, pixelsHigh);
                Appear();
                // The lens sprites are fetched after the field shows, so until then the lens draws
                // from the field's sprites.
                await LensSheetAsync(layout, stages, scale);
            }
            while (_again);
        }
        finally
        {
            _drawing = false;
        }
    }

    // A plant too small for a sprite of its own is shrunk from the fine art.
    private static int SpriteSize(double pixels) => pixels <= 32 ? FieldSprites.Fine(pixels) : FieldSprites.Size(pixels);

    // The plants fade in once, when the first sheet lands, unless the system
    // has animations turned off.
    private void Appear()
    {
        if (_shown) return;
        _shown = true;
        // Because _shown is already set, a system with animations off never fades later either.
        if (!new Windows.UI.ViewManagement.UISettings().AnimationsEnabled) return;
        _plants.Opacity = 0;
        Fade(_plants, 600);
    }

    /// <summary>
    /// Animates opacity from 0 to 1 with an ease-out curve over the given milliseconds.
    /// </summary>
    private static void Fade(UIElement element, int ms)
    {
        var animation = new DoubleAnimation {From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new CubicEase {EasingMode = EasingMode.EaseOut}};
        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var board = new Storyboard();
        board.Children.Add(animation);
        board.Begin();
    }

    /// <summary>
    /// Lens sprites are sized for the magnified plant, Zoom times its width in device pixels;
    /// results are kept only if the scale is still the one the caches were drawn at.
    /// </summary>
    private async Task LensSheetAsync(EveryoneFieldLayout layout, PlantStage[] stages, double scale)
    {
        var needed = new HashSet<(PlantStage, int)>();
        foreach (var p in layout.Plants)
            if (p.Bed < stages.Length) needed.Add((stages[p.Bed], FieldSprites.LensSize(p.Rect.Width * Zoom * scale)));
        var missing = needed.Where(n => !_lensSprites.ContainsKey(n)).ToList();
        if (missing.Count == 0) return;
        foreach (var ((stage, size), sprite) in await PlantArt.SheetAsync(_spriteHost, missing, scale))
            if (scale == _spriteScale) _lensSprites[(stage, size)] = sprite;
    }

    // The lines between beds, the cover over every bed but the lit one, and
    // the "you" tag stand above the plants, in the field's own coordinates.
    /// <summary>
    /// Lights one bed while its label is hovered or focused: its label's back takes the brand
    /// wash and every other bed is covered. Turning it off clears both, unless another bed has
    /// been lit since.
    /// </summary>
    private void Light(int at, bool on)
    {
        int? lit = on ? at : _lit == at ? null : _lit;
        if (lit == _lit) return;
        _lit = lit;
        for (var i = 0; i < _labelBacks.Count; i++)
            _labelBacks[i].Background = i == lit ? GardenKit.B("SXBrandWashBrush") : null;
        DrawOverlay();
    }

    private void DrawOverlay()
    {
        // All three canvases are emptied and rebuilt from scratch on each call.
        _paths.Children.Clear();
        _dims.Children.Clear();
        _overlay.Children.Clear();
        // The waiting card and a card not yet laid out end with empty overlays.
        if (_layout is null || _words is null) return;
        var spans = _layout.Beds;

        // The line between beds.
        for (var i = 1; i < spans.Count; i++)
        {
            // Each divider is 4 wide and 14 taller than the field.
            var line = new Rectangle {Width = 4, Height = _field.Height + 14, RadiusX = 2, RadiusY = 2,
                Fill = GardenKit.RoleAt("SXPage", 0.7)};
            // The divider's left is 5 before the bed's lower edge; its top works out to 11 above
            // the field, so it runs from 11 above to 3 below the field.
            Canvas.SetLeft(line, _field.X + spans[i].Lower - 3 - 2);
            Canvas.SetTop(line, _field.Y + _field.Height / 2 - 4 - (_field.Height + 14) / 2);
            _paths.Children.Add(line);
        }
        // Every bed but the lit one is covered, so that the bed under the
        // pointer is told apart from the rest by more than a colour edge.
        if (_lit is {} lit)
            for (var i = 0; i < spans.Count; i++)
                if (i != lit)
                {
                    // Each cover is 6 wider than its bed, 3 on each side, and reaches 2 past the
                    // field's top and bottom.
                    var cover = new Rectangle {Width = spans[i].Width + 6, Height = _field.Height + 4, Fill = GardenKit.RoleAt("SXSurface", 0.68)};
                    Canvas.SetLeft(cover, _field.X + spans[i].Lower - 3);
                    Canvas.SetTop(cover, _field.Y - 2);
                    _dims.Children.Add(cover);
                }
        if (_layout.You is {} you)
        {
            // The personal plant's rectangle is in field coordinates; adding the field's origin
            // gives card coordinates.
            var cx = _field.X + you.MidX;
            var cy = _field.Y + you.MaxY;
            var halo = new Ellipse {Width = 78, Height = 50,
                Fill = new RadialGradientBrush
                {
                    GradientStops =
                    {
                        new() {Color = PlantArt.C(0xa08cf3, 0.65), Offset = 0},
                        new() {Color = PlantArt.C(0xa08cf3, 0.2), Offset = 0.5},
                        new() {Color = PlantArt.C(0xa08cf3, 0), Offset = 1},
                    },
                }};
            // The 78 by 50 halo is centred on the plant's middle, with its centre 0.45 of the
            // plant's height above its bottom.
            Canvas.SetLeft(halo, cx - 39);
            Canvas.SetTop(halo, cy - you.Height * 0.45 - 25);
            _overlay.Children.Add(halo);
            var tag = new StackPanel();
            var bubble = new Border {Height = BubbleHeight, CornerRadius = new(9),
                Background = PlantArt.Paint(0xa08cf3, 1),
                Padding = new(8, 0, 8, 0)};
            var word = GardenKit.Nunito(_words.You, 11, FontWeights.Black, GardenKit.B("SXOnBrandBrush"), false);
            word.VerticalAlignment = VerticalAlignment.Center;
            bubble.Child = word;
            tag.Children.Add(bubble);
            tag.Children.Add(new Polygon
            {
                Points = {new(0, 0), new(8, 0), new(4, 5)},
                Fill = PlantArt.Paint(0xa08cf3, 1),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            // Measured by hand so its desired size is known now, before layout, to centre it.
            tag.Measure(new(200, 100));
            Canvas.SetLeft(tag, cx - tag.DesiredSize.Width / 2);
            // The tag's centre sits 1.15 plant heights plus 12 above the plant's bottom.
            Canvas.SetTop(tag, cy - you.Height * 1.15 - 12 - tag.DesiredSize.Height / 2);
            _overlay.Children.Add(tag);
        }
    }

    private void Look(Windows.Foundation.Point? at)
    {
        // All four lens parts hide when the pointer leaves, when there is no layout, or before any
        // field sprite exists.
        if (at is not {} point || _layout is null || _beds is null || _sprites.Count == 0)
        {
            _lens.Visibility = _lensRim.Visibility = _lensRing.Visibility = _lensShadow.Visibility = Visibility.Collapsed;
            return;
        }
        // The lens redraws the plants near the pointer, magnified, into a
        // 168-pixel circle.
        var halo = 84.0;
        // The lens bitmap is sized in device pixels at the current scale.
        var drawn = FieldSprites.Pixels(Lens, PixelScale);
        var pixels = new byte[drawn * drawn * 4];
        // Assumes the leaf tint resource is a solid colour brush.
        var paper = ((SolidColorBrush)GardenKit.B("SXLeafTintBrush")).Color;
        // Fills the circle with the opaque ground colour, written blue, green, red, alpha per
        // pixel.
        for (var i = 0; i < drawn * drawn; i++)
        {
            pixels[i * 4] = paper.B;
            pixels[i * 4 + 1] = paper.G;
            pixels[i * 4 + 2] = paper.R;
            pixels[i * 4 + 3] = 255;
        }
        // Plants are drawn only if their centre is within 84 / 3.5 + 30 = 54 DIPs of the pointer
        // across and their extent comes within 54 DIPs up or down.
        var range = halo / Zoom + 30;
        var scale = PixelScale;
        foreach (var plant in _layout.Plants)
            if (plant.Bed < _beds.Count && Math.Abs(plant.Rect.MidX - point.X) < range
                && plant.Rect.MaxY > point.Y - range && plant.Rect.MinY < point.Y + range)
            {
                var stage = _beds[plant.Bed].Stage;
                // The magnified width in device pixels; unit is one 120th of it, the grid the
                // art's offsets use.
                var size = plant.Rect.Width * Zoom * scale;
                var unit = size / 120;
                // Drawn from the lens's own sprite when there is one for this
                // size, the field's sprite otherwise.
                if (!_lensSprites.TryGetValue((stage, FieldSprites.LensSize(size)), out var sprite)
                    && !_sprites.TryGetValue((stage, SpriteSize(plant.Rect.Width * scale)), out sprite)) continue;
                // Field position turned into lens pixels: a plant 10 DIPs right of the pointer at
                // scale 1 lands at 10 × 3.5 + 84 = 119.
                var left = ((plant.Rect.MidX - point.X) * Zoom + halo) * scale;
                var top = ((plant.Rect.MaxY - point.Y) * Zoom + halo) * scale;
                // A sprite at or past the lens size is shrunk; a smaller one
                // is scaled up.
                if (sprite.Width >= size) PlantArt.Shrink(sprite, pixels, drawn, drawn,
                    left - size / 2, top - (96 + PlantStages.Height(stage)) * unit, size);
                else PlantArt.Blit(sprite, pixels, drawn, drawn,
                    left - size / 2, top - (96 + PlantStages.Height(stage)) * unit, size, size * sprite.Height / sprite.Width, drawn / 2.0);
            }
        // A new bitmap on every pointer move.
        _lens.Fill = new ImageBrush {ImageSource = PlantArt.Bitmap(pixels, drawn, drawn), Stretch = Stretch.Fill};
        // The glass is placed in card coordinates so its centre lies under the pointer.
        var x = _field.X + point.X - halo;
        var y = _field.Y + point.Y - halo;
        foreach (var element in new UIElement[] {_lens, _lensRim})
        {
            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
            element.Visibility = Visibility.Visible;
        }
        // The ring is 3 wider, so moving it 1.5 up and left keeps it concentric with the glass.
        Canvas.SetLeft(_lensRing, x - 1.5);
        Canvas.SetTop(_lensRing, y - 1.5);
        _lensRing.Visibility = Visibility.Visible;
        // The shadow reaches round the glass and sits a little below it.
        Canvas.SetLeft(_lensShadow, x - 18);
        // The shadow is 36 wider, so 18 centres it; ShadowDrop then pushes it 10 lower.
        Canvas.SetTop(_lensShadow, y - 18 + ShadowDrop);
        _lensShadow.Visibility = Visibility.Visible;
    }
}
