/*
 * Builds the app's modal sheets as full-window overlays. Each public factory fills a column of
 * content and hands it to the private constructor, which wraps it in a scrolling, centred card
 * over a translucent scrim; tapping the scrim or pressing Escape runs the caller's close action.
 * The factories cover the protection ladder, the outfit tray, good news, the two-beat turn-off
 * flow, the Strict steps, leaving Strict and the Strict upsell. Shared helpers such as Head,
 * Centered, Ghost, Wide and the row builders keep the sheets alike. Callers pass in plain
 * callbacks, and only the tray and turn-off sheets await results and rewrite themselves when the
 * answer comes back.
 */
namespace CalneTo.App.Today;

using global::Windows.UI;
using global::Windows.UI.Text;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.FirstRun;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Billing;
using CalneTo.Core.FirstRun;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using CalneTo.Core.Today;

/// <summary>
/// A sheet over the whole window: a dimmed scrim with one card in
/// its middle. The scrim closes it, and so does Escape. The card's
/// width is its own business.
/// </summary>
public sealed class TodaySheet : Grid
{
    /// <summary>
    /// A comma-separated font family list: the first family installed on the machine is used, and
    /// the second is the fallback.
    /// </summary>
    private const string Icons = "Segoe Fluent Icons,Segoe MDL2 Assets";

    /// <summary>
    /// The scrim's close, and Escape's.
    /// </summary>
    private readonly Action _close;
    /// <summary>
    /// Kept so factories can restyle the card, as the tray does with its background, or animate it,
    /// as the ladder does with its rise.
    /// </summary>
    private readonly Border _card;
    /// <summary>
    /// Kept so the Inset setter can change the padding around the content after construction.
    /// </summary>
    private readonly ScrollViewer _scroll;

    /// <summary>
    /// An icon from the system icon fonts.
    /// </summary>
    private static FontIcon Glyph(string glyph, double size, Brush ink) => new()
    {
        Glyph = glyph,
        FontSize = size,
        FontFamily = new FontFamily(Icons),
        Foreground = ink,
    };

    /// <summary>
    /// Maps each level to its icon. Any level not listed falls back to the last glyph, the same one
    /// the Strict steps use for the uninstall lock row.
    /// </summary>
    private static string LevelGlyph(LevelId id) => id switch
    {
        LevelId.Adult => "\uEA18",
        LevelId.SafeSearch => "\uE721",
        LevelId.EveryBrowser => "\uE774",
        LevelId.Sleep => "\uE708",
        _ => "\uE72E",
    };

    /// <summary>
    /// The ladder, opened from the needle. One card, every level in
    /// order, each row either done, open, or saying what it needs.
    /// </summary>
    public static TodaySheet Level(LevelWords level, EmberStage stage, Action<LevelId> onRow, Action close)
    {
        // The column is handed to the constructor empty and filled afterwards; the card shows
        // whatever is in it by the time it loads.
        var col = new StackPanel { Spacing = 12 };
        var sheet = new TodaySheet(col, close, width: 460);

        // Tighter top and bottom padding than the constructor's default of 24 on every side.
        sheet.Inset = new(24, 16, 24, 14);

        var art = new Grid { Width = 240, Height = 130, HorizontalAlignment = HorizontalAlignment.Center };
        var arc = new List<UIElement>();
        // GuardArc fills arc with its pieces, one entry per step. Below, those pieces are paired
        // by index with the ladder's lit groups for the staged fade-in.
        art.Children.Add(TodayCompanionKit.GuardArc(level.On, level.WarriorLocked, 240, 130, arc));
        // The translate lowers Ember 6 pixels inside the art, toward the bottom edge where it is
        // aligned.
        var ember = new EmberView(96, EmberMood.Happy, stage) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, RenderTransform = new TranslateTransform { Y = 6 } };
        art.Children.Add(ember);
        // The art is decoration only; the sheet's spoken name, set further down, carries what it
        // shows.
        AutomationProperties.SetAccessibilityView(art, AccessibilityView.Raw);
        col.Children.Add(art);

        // Where you are now: the level's name, and what it is.
        var head = new StackPanel { Spacing = 0 };
        // The overline is muted when level.On is 0 and takes the leaf ink for any other value.
        head.Children.Add(Centered(Kit.Text(TodayWords.LevelTitle.ToUpperInvariant(), "SXOverline", level.On == 0 ? "SXText3Brush" : "SXLeafInkBrush")));
        var name = Centered(Kit.Text(level.Name, "SXDisplay", "SXTextBrush"));
        AutomationProperties.SetHeadingLevel(name, AutomationHeadingLevel.Level1);
        head.Children.Add(name);
        head.Children.Add(Centered(Kit.Text(level.Line, "SXBody", "SXText2Brush")));
        col.Children.Add(head);

        // Each reached rung of the ladder hands back its pieces, so
        // they light up as the arc reaches them.
        var lit = new List<List<UIElement>>();
        // Ladder appends one group to lit for each reached rung, in ladder order.
        col.Children.Add(Ladder(level, lit));

        var rows = new StackPanel();
        for (var i = 0; i < level.Rows.Count; i++)
        {
            var row = level.Rows[i];
            // A separator goes between rows, never above the first. Its 48 left margin equals the
            // 36-wide icon plus the row's 12 column spacing, so the line starts under the titles.
            if (i > 0)
            {
                rows.Children.Add(new Border { Height = 1, Background = Theme.Get("SXLineSoftBrush"), Margin = new(48, 0, 0, 0) });
            }
            // The sheet closes first, and then onRow gets the row's id. row is a fresh variable on
            // each pass, so each closure sees its own row.
            rows.Children.Add(LevelRow(row, () => { close(); onRow(row.Id); }));
        }
        col.Children.Add(new Border
        {
            Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineSoftBrush"),
            BorderThickness = new(1),
            CornerRadius = new(16),
            Padding = new(14, 2, 12, 2),
            Child = rows,
        });

        // Got it does nothing but close.
        var ok = Ghost(TodayWords.GotIt, close);
        ok.HorizontalAlignment = HorizontalAlignment.Center;
        col.Children.Add(ok);

        // This is registered after the constructor's own Loaded handler, which focuses the first
        // focusable element, so focus ends on Got it rather than on the first row's control.
        sheet.Loaded += (_, _) => ok.Focus(FocusState.Programmatic);

        // The whole page is one sentence for someone reading it: the
        // level, and what it is.
        AutomationProperties.SetName(
            sheet,
            $"{TodayWords.LevelTitle}: {level.Name}. {level.Line}");

        // It rises in once, the first time it is loaded.
        var card = sheet._card;
        // The scale pivots on the card's centre because of the origin set just below.
        var rise = new CompositeTransform();
        card.RenderTransform = rise;
        card.RenderTransformOrigin = new(0.5, 0.5);

        // steps[i] joins arc[i] with lit[i], and the longer list sets the count. With 3 arc pieces
        // and 2 lit groups, the third step holds only the arc piece.
        var steps = new List<List<UIElement>>();
        for (var i = 0; i < System.Math.Max(arc.Count, lit.Count); i++)
        {
            var group = new List<UIElement>();
            if (i < arc.Count) group.Add(arc[i]);
            if (i < lit.Count) group.AddRange(lit[i]);
            // Every piece starts invisible, and only the timeline below reveals it.
            foreach (var p in group) p.Opacity = 0;
            steps.Add(group);
        }

        // Loaded can fire again if the sheet is put back into the tree. The flag keeps the
        // entrance and the stagger from replaying.
        var entered = false;
        sheet.Loaded += (_, _) =>
        {
            if (entered)
            {
                return;
            }

            entered = true;
            // Over 240 ms the card fades from 0 to 1, scales from 0.96 to 1 and slides up from 12
            // pixels below. At p = 0.5 that is scale 0.98 and 6 pixels down.
            Tween.Run(240, Curve.Emph, p =>
            {
                card.Opacity = p;
                rise.ScaleX = rise.ScaleY = 0.96 + 0.04 * p;
                rise.TranslateY = 12 * (1 - p);
            });
            // Step i starts at 160 + 90·i ms and lasts 220 ms, so the last step ends exactly at
            // the total. With 3 steps: 160 + 180 + 220 = 560 ms, and step 2 runs from 340 to 560.
            var total = 160 + 90 * System.Math.Max(steps.Count - 1, 0) + 220;
            // The Linear ease has its control points on the diagonal, so t grows with elapsed time
            // and ms below tracks real milliseconds into the timeline.
            Tween.Run(total, Linear, t =>
            {
                var ms = t * total;
                for (var i = 0; i < steps.Count; i++)
                {
                    // Each step's opacity follows Curve.Out over its own window, so later steps
                    // are still fading in after earlier ones have finished.
                    var p = Curve.Out[Time.Span(ms, 160 + 90 * i, 160 + 90 * i + 220)];
                    foreach (var el in steps[i])
                    {
                        el.Opacity = p;
                    }
                }
            });
        };
        return sheet;
    }

    /// <summary>
    /// The ladder under the level's name: one column per rung, joined
    /// by half arches that light up as far as the rung you stand on.
    /// Each reached rung's pieces go into lit, one group per rung.
    /// </summary>
    private static Grid Ladder(LevelWords level, List<List<UIElement>> lit)
    {
        // rule is the rung list for this level and lock state; its order sets the columns from
        // left to right.
        var rule = TodayWords.Ladder(level.On, level.WarriorLocked);

        // Row 0, 16 high, holds the dots and arches; row 1 holds the rung names.
        var ladder = new Grid { RowSpacing = 4, Margin = new(0, 2, 0, 2) };
        ladder.RowDefinitions.Add(new() { Height = new(16) });
        ladder.RowDefinitions.Add(new() { Height = GridLength.Auto });
        AutomationProperties.SetName(ladder, TodayWords.LadderSpoken(level.On));

        var sunk = Theme.Get("SXSunkBrush");
        // The leaf colour is copied out because the standing-rung patch needs it at another
        // opacity. These casts assume the theme brushes are solid colours.
        var leafColor = ((SolidColorBrush)Theme.Get("SXLeafBrush")).Color;
        Brush leaf = new SolidColorBrush(leafColor);
        // The Warrior rungs' dot fill: the sun colour at 0.55 opacity.
        var tie = new SolidColorBrush(((SolidColorBrush)Theme.Get("SXSunBrush")).Color) { Opacity = 0.55 };

        // Both Off and On count as reached. Any other step, Warrior included, does not.
        bool Reached(LadderRung w) => w.Step is LadderStep.Ahead or LadderStep.Reached;

        // One half of an arch in one column of a cell: a sunk track,
        // with the lit stroke over it when that half is reached.
        // Returns the lit stroke, or null.
        Border HalfArch(Grid cell, int half, bool lights)
        {
            var track = new Border { Height = 3, CornerRadius = new(1.5), Background = sunk, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(track, half);
            cell.Children.Add(track);
            if (!lights)
            {
                return null;
            }

            var stroke = new Border { Height = 3, CornerRadius = new(1.5), Background = leaf, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(stroke, half);
            cell.Children.Add(stroke);
            return stroke;
        }

        // pending carries the previous rung's lit right half forward to the rung whose reaching
        // lights it.
        Border pending = null;
        for (var i = 0; i < rule.Count; i++)
        {
            var w = rule[i];
            var on = Reached(w);

            ladder.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var cell = new Grid();
            cell.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            cell.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var group = new List<UIElement>();

            // The half towards the rung before lights when this rung is
            // reached, the half towards the rung after when that one is.
            var behind = i > 0 ? HalfArch(cell, 0, on) : null;
            var ahead = i < rule.Count - 1 ? HalfArch(cell, 1, Reached(rule[i + 1])) : null;

            // The lit half from the rung before belongs with this rung,
            // since it is this rung being reached that lights it.
            if (on)
            {
                if (pending is not null)
                {
                    group.Add(pending);
                }

                if (behind is not null)
                {
                    group.Add(behind);
                }
            }

            // pending is reset on every pass, so a lit half only ever joins the very next rung's
            // group.
            pending = ahead;

            // Only the On step is the rung you stand on; Off rungs are reached but already passed.
            var here = w.Step == LadderStep.Reached;

            // The rung you stand on sits on a light wash of the leaf
            // colour.
            if (here)
            {
                var patchFill = new SolidColorBrush(leafColor) { Opacity = 0.22 };
                var patch = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new(12),
                    Background = patchFill,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new(0, -4, 0, -4),
                };
                // Spanning both halves centres the patch on the rung. The negative margins let it
                // overhang the 16-high row.
                Grid.SetColumnSpan(patch, 2);
                cell.Children.Add(patch);
                group.Add(patch);
            }

            // The dot is 14 wide on the rung you stand on and 10 wide everywhere else.
            var dotSize = here ? 14d : 10;
            var dot = new Border
            {
                Width = dotSize,
                Height = dotSize,
                CornerRadius = new(dotSize / 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = on ? leaf
                    : w.Step == LadderStep.Warrior ? tie
                    : sunk,
            };

            // The rung you stand on gets a halo in the page's own
            // background.
            if (here)
            {
                dot.BorderBrush = Theme.Get("SXPageBrush");
                dot.BorderThickness = new(2);
            }

            Grid.SetColumnSpan(dot, 2);
            // A reached rung's lit dot fades in with its group, so a sunk mark of the unlit size
            // is laid under it first. Before and during the fade the rung shows as an unlit dot.
            // Unreached dots belong to no group and show from the start.
            if (on)
            {
                var mark = new Border
                {
                    Width = 10,
                    Height = 10,
                    CornerRadius = new(5),
                    Background = sunk,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumnSpan(mark, 2);
                cell.Children.Add(mark);
                group.Add(dot);
            }
            cell.Children.Add(dot);
            ladder.Children.Add(cell);
            Grid.SetColumn(cell, i);
            // Only reached rungs add a group, so lit's index counts reached rungs, not columns.
            if (on)
            {
                lit.Add(group);
            }

            // The name's colour follows the step: On takes the text colour, Off the leaf ink,
            // Warrior the sun ink, and anything else the muted text.
            var text = Kit.Nunito(
                w.Name,
                11.5,
                here ? FontWeights.Black : FontWeights.ExtraBold,
                w.Step switch { LadderStep.Reached => "SXTextBrush", LadderStep.Ahead => "SXLeafInkBrush", LadderStep.Warrior => "SXSunInkBrush", _ => "SXText3Brush" },
                wrap: false);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.TextAlignment = TextAlignment.Center;
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetRow(text, 1);
            Grid.SetColumn(text, i);
            ladder.Children.Add(text);
        }

        // None of the ladder's pieces is read on its own: the grid's
        // name says it all.
        foreach (var el in ladder.Children)
        {
            AutomationProperties.SetAccessibilityView(el, AccessibilityView.Raw);
        }

        return ladder;
    }

    /// <summary>
    /// One level's row: its icon, its name, and its mark or what it
    /// needs.
    /// </summary>
    private static Grid LevelRow(LevelRow row, Action open)
    {
        // Three columns: the icon, the title taking the rest, and the end mark.
        var grid = new Grid { ColumnSpacing = 12, Padding = new(0, 6, 0, 6), MinHeight = 48 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // This local Tick is the row's filled done mark. It is separate from the static Tick that
        // Compare uses.
        FrameworkElement Tick()
        {
            var tick = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new(12),
                Background = Theme.Get("SXLeafBrush"),
                Child = Glyph("\uE73E", 12, new SolidColorBrush(Colors.White)),
            };
            AutomationProperties.SetName(tick, TodayWords.On);
            return tick;
        }

        Button Chevron(string title, Action k)
        {
            // The chevron has no text of its own, so the row title serves as both its spoken name
            // and its tooltip.
            var b = new Button { Style = (Style)Application.Current.Resources["SXPlainButton"], Width = 28, Height = 28, CornerRadius = new(8), Content = Glyph("\uE76C", 12, Theme.Get("SXText3Brush")) };
            AutomationProperties.SetName(b, title);
            ToolTipService.SetToolTip(b, title);
            b.Click += (_, _) => k();
            return b;
        }

        // color is only a prefix. The tint and ink brushes are found by adding TintBrush or
        // InkBrush, so any colour picked here needs both theme keys.
        var color = row.State switch
        {
            LevelState.On => "SXLeaf",
            LevelState.Warrior => "SXSun",
            _ => "SXBrand",
        };
        grid.Children.Add(new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new(11),
            Background = Theme.Get($"{color}TintBrush"),
            Child = Glyph(LevelGlyph(row.Id), 17, Theme.Get($"{color}InkBrush")),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var name = Kit.Text(row.Title, "SXSubtitle", "SXTextBrush");
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        // Only On gets a mark with no action. Act shows the row's action text as a button, with
        // a null action becoming an empty label. Warrior gets the badge, and any other state a
        // chevron; all of them run open.
        FrameworkElement mark = row.State switch
        {
            LevelState.On => Tick(),
            LevelState.Act => TodayKit.SmallButton(row.Action ?? "", false, open),
            LevelState.Warrior => WarriorMark(open),
            _ => Chevron(row.Title, open),
        };
        if (mark is not null)
        {
            mark.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(mark, 2);
            grid.Children.Add(mark);
        }

        // The row's spoken name adds the same word its end mark shows, so the state is heard along
        // with the title.
        AutomationProperties.SetName(
            grid,
            row.State == LevelState.On ? $"{row.Title}: {TodayWords.On}"
            : row.State == LevelState.Warrior ? $"{row.Title}: {TodayWords.Warrior}"
            : row.State == LevelState.Act ? $"{row.Title}: {row.Action}"
            : row.Title);
        return grid;
    }

    /// <summary>
    /// The Warrior badge: a crown and the word, opening what the row
    /// opens.
    /// </summary>
    private static Button WarriorMark(Action open)
    {
        var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // A fixed vector shape in sun ink, scaled uniformly into an 11 by 11 box beside the word.
        label.Children.Add(new Path
        {
            Data = Pieces.Geometry("M1.5,4.5 L5,8 L8,2.5 L11,8 L14.5,4.5 L13.3,12 L2.7,12 Z M2.7,13 L13.3,13 L13.3,14.8 L2.7,14.8 Z"),
            Fill = Theme.Get("SXSunInkBrush"),
            Stretch = Stretch.Uniform,
            Width = 11,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center,
        });
        label.Children.Add(Kit.Nunito(TodayWords.Warrior, 12, FontWeights.Black, "SXSunInkBrush", wrap: false));
        // With no button padding, the inner border draws the pill itself, and its corners match
        // the button's.
        var b = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Padding = new(0),
            CornerRadius = new(10),
            Content = new Border
            {
                Background = Theme.Get("SXSunTintBrush"),
                CornerRadius = new(10),
                Padding = new(8, 3, 8, 3),
                Child = label,
            },
        };
        AutomationProperties.SetName(b, TodayWords.Warrior);
        b.Click += (_, _) => open();
        return b;
    }

    /// <summary>
    /// The outfit tray: nothing, and every outfit won. A pick that
    /// fails says so under them instead of closing, and Close is the
    /// way back.
    /// </summary>
    public static TodaySheet Tray(
        IReadOnlyList<EmberOutfit> outfits,
        string wearing,
        EmberStage stage,
        Func<string, Task<bool>> pick,
        Action shop,
        Action close)
    {
        var col = new StackPanel { Spacing = 16 };
        var sheet = new TodaySheet(col, close, width: 520);
        // Replaces the card's page background with the surface colour, so the page-coloured tiles
        // stand out against it.
        sheet._card.Background = Theme.Get("SXSurfaceBrush");

        // The title and the sentence under it read as one block.
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var title = Kit.Text(TrayWords.Title, "SXTitle", "SXTextBrush");
        title.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        var line = Kit.Text(TrayWords.Line(outfits), "SXBody", "SXText2Brush");
        line.TextWrapping = TextWrapping.Wrap;
        // Title and line are stacked 3 apart in the stretching column, and the round close button
        // sits in the auto column beside them.
        head.Children.Add(Kit.Stack(3, title, line));
        var done = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Width = 32,
            Height = 32,
            Padding = new(0),
            CornerRadius = new(16),
            Background = Theme.Get("SXLineSoftBrush"),
            Content = Glyph("\uE711", 12, Theme.Get("SXText2Brush")),
            VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(done, TrayWords.Close);
        done.Click += (_, _) => close();
        Grid.SetColumn(done, 1);
        head.Children.Add(done);
        col.Children.Add(head);

        // The message stays hidden until a pick fails. The assertive live setting makes a screen
        // reader announce it when it appears.
        var failed = Kit.Nunito(TrayWords.Failed, 14, FontWeights.Bold, "SXCoralInkBrush");
        failed.Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(failed, AutomationLiveSetting.Assertive);

        // Each tile owns its grid so it can put a ring up while it
        // waits, and take it down again when it is told.
        if (outfits is not null)
        {
            // saving is shared by every tile's handler, so only one pick runs at a time.
            var tiles = new List<(string Piece, Button Button, Grid Face)>();
            var saving = false;
            var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
            // The Nothing tile comes first with a null piece, then one tile per outfit in the
            // given order.
            var faces = new[] { (Piece: (string)null, Wear: EmberWear.None, Name: TrayWords.Nothing) }
                .Concat(outfits.Select(o => (Piece: o.Id, Wear: o.Wear, Name: o.Name)));
            foreach (var (piece, wear, face) in faces)
            {
                // When wearing is null, the Nothing tile is the one marked as worn. on is fixed
                // when the sheet is built and is not updated after a pick.
                var on = piece == wearing;
                var art = new Grid { MinHeight = 112, Padding = new(0, 8, 0, 8) };
                var pictures = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

                pictures.Children.Add(new EmberView(56, EmberMood.Happy, stage, wear: wear)
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                });

                var label = Kit.Nunito(face, 13, FontWeights.Bold, "SXTextBrush");
                label.TextAlignment = TextAlignment.Center;
                label.MaxLines = 2;
                label.HorizontalAlignment = HorizontalAlignment.Center;
                pictures.Children.Add(label);
                art.Children.Add(pictures);

                if (on)
                {
                    // The worn tile's check badge sits in the art's top-right corner, pulled up 2
                    // pixels.
                    art.Children.Add(new Border
                    {
                        Width = 20,
                        Height = 20,
                        CornerRadius = new(10),
                        Background = Theme.Get("SXBrandBrush"),
                        Child = Glyph("\uE73E", 10, Theme.Get("SXOnBrandBrush")),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new(0, -2, 6, 0),
                    });
                }

                var tile = new Button
                {
                    Style = (Style)Application.Current.Resources["SXPlainButton"],
                    Content = art,
                    Padding = new(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    CornerRadius = new(16),
                    Background = Theme.Get(on ? "SXBrandTintBrush" : "SXPageBrush"),
                    BorderBrush = Theme.Get(on ? "SXBrandBrush" : "SXLineBrush"),
                    BorderThickness = new(on ? 2 : 1),
                    MinWidth = 92,
                };
                AutomationProperties.SetName(tile, face);
                // The item status marks the worn tile for screen readers; every other tile gets an
                // empty status.
                AutomationProperties.SetItemStatus(tile, on ? Lang.T("Selected") : "");

                tile.Click += async (_, _) =>
                {
                    // Pressing the one already worn answers nothing.
                    if (on || saving)
                    {
                        return;
                    }

                    // The flag is set before any await, so a second press while this pick runs
                    // returns at the check above.
                    saving = true;

                    // A try that failed moments ago does not still stand
                    // over this one until it has answered back.
                    failed.Visibility = Visibility.Collapsed;

                    // Every tile steps back while one is being tried, so
                    // it is plain which one is holding the picture now.
                    foreach (var t in tiles)
                    {
                        t.Button.Opacity = t.Piece == piece ? 1 : 0.6;
                    }

                    // The ring goes into this tile's own art grid, top right, in the corner the
                    // worn badge uses.
                    var working = new ProgressRing
                    {
                        Width = 16,
                        Height = 16,
                        IsActive = true,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new(0, 0, 6, 0),
                    };
                    art.Children.Add(working);

                    // Whatever the answer, the ring goes, the flag clears and every tile returns
                    // to full opacity. Success closes the sheet; failure leaves it open and shows
                    // the message.
                    var ok = await pick(piece);
                    saving = false;
                    art.Children.Remove(working);
                    foreach (var t in tiles)
                    {
                        t.Button.Opacity = 1;
                    }

                    if (ok)
                    {
                        close();
                    }
                    else
                    {
                        failed.Visibility = Visibility.Visible;
                    }
                };
                tiles.Add((piece, tile, art));
            }

            // Four columns. Seven tiles give (7 + 3) / 4 = 2 rows, and tile 5 lands at row 5 / 4 =
            // 1, column 5 % 4 = 1.
            var perRow = System.Math.Max(1, 4);
            for (var i = 0; i < perRow; i++)
            {
                grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            }
            for (var row = 0; row < (tiles.Count + perRow - 1) / perRow; row++)
            {
                grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            }
            for (var i = 0; i < tiles.Count; i++)
            {
                Grid.SetColumn(tiles[i].Button, i % perRow);
                Grid.SetRow(tiles[i].Button, i / perRow);
                grid.Children.Add(tiles[i].Button);
            }
            col.Children.Add(grid);
        }

        // Added after the grid so the failure message sits under the tiles. It is added even when
        // outfits is null and no tiles exist.
        col.Children.Add(failed);

        // The shop button is stretched to the card's full width.
        var lockCards = Kit.Secondary(TrayWords.Shop, (_, _) => shop());
        lockCards.HorizontalAlignment = HorizontalAlignment.Stretch;
        col.Children.Add(lockCards);

        AutomationProperties.SetName(sheet, TrayWords.Title);
        return sheet;
    }

    /// <summary>
    /// Good news, with the ember celebrating it.
    /// </summary>
    public static TodaySheet News(string title, string line, EmberStage stage, Action done)
    {
        var col = new StackPanel { Spacing = 10 };
        // done is also the constructor's close, so the scrim, Escape and the button all end the
        // sheet the same way.
        var sheet = new TodaySheet(col, done, width: 440);
        // Unlike the ladder's art, this Ember is exposed to screen readers under its own name.
        var ember = new EmberView(120, EmberMood.Triumphant, stage, EmberPose.Cheer)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetName(ember, TodayNewsWords.EmberName);
        AutomationProperties.SetAccessibilityView(ember, AccessibilityView.Content);
        col.Children.Add(ember);

        var heading = Centered(Kit.Fredoka(title, 28, "SXTextBrush"));
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        col.Children.Add(heading);
        col.Children.Add(Centered(Kit.Nunito(line, 17, FontWeights.Bold, "SXText2Brush")));

        var ok = Wide(Kit.Primary(TodayWords.GotIt, (_, _) => done()));
        ok.Margin = new(0, 4, 0, 0);
        col.Children.Add(ok);

        AutomationProperties.SetName(sheet, $"{title}. {line}");
        return sheet;
    }

    /// <summary>
    /// A cubic ease with control points on the diagonal, used for the ladder's stagger timeline.
    /// </summary>
    private static readonly Ease Linear = new(0, 0, 1, 1);

    /// <summary>
    /// Write-only: setting it changes the scroll viewer's padding.
    /// </summary>
    private Thickness Inset
    {
        set => _scroll.Padding = value;
    }

    private TodaySheet(UIElement content, Action close, double width = 440)
    {
        _close = close;
        // A tap on the translucent scrim closes the sheet. The card is a sibling added after it,
        // so the card draws on top and taps on the card never reach the scrim.
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)) };
        scrim.Tapped += (_, _) => close();
        Children.Add(scrim);

        // Vertical only. Without this the ScrollViewer also scrolls
        // sideways, and wide content leaves the sheet drifting away
        // from the middle it is supposed to be in.
        _scroll = new ScrollViewer
        {
            Content = content,
            Padding = new(24),
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        // Width and MaxWidth together pin the card to the given width. MaxHeight caps it at 640,
        // and the scroll viewer takes any overflow. The 16 margin keeps the card off the window
        // edges.
        _card = new Border
        {
            Width = width,
            MaxWidth = width,
            MaxHeight = 640,
            Margin = new(16),
            Background = Theme.Get("SXPageBrush"),
            BorderBrush = Theme.Get("SXLineBrush"),
            BorderThickness = new(1),
            CornerRadius = new(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = _scroll,
        };
        Children.Add(_card);

        // KeyDown on the sheet catches Escape from any focused element inside it. Marking the
        // event handled stops outer handlers from also reacting.
        KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Escape)
            {
                return;
            }

            e.Handled = true;
            close();
        };

        // Focus goes in when the sheet is actually open.
        Loaded += (_, _) => (FocusManager.FindFirstFocusableElement(_card) as Control)?.Focus(FocusState.Programmatic);

        AutomationProperties.SetName(this, Lang.T("Sheet"));
    }

    /// <summary>
    /// Centres and wraps the text, clears any trimming a style may have set, and returns the same
    /// block so it can be used inline.
    /// </summary>
    private static TextBlock Centered(TextBlock text)
    {
        text.TextAlignment = TextAlignment.Center;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.TextWrapping = TextWrapping.Wrap;
        text.TextTrimming = TextTrimming.None;
        return text;
    }

    /// <summary>
    /// The shared heading block: Ember at 96 in a 104-high box, an optional eyebrow upper-cased in
    /// sun ink, then the title and line centred.
    /// </summary>
    private static StackPanel Head(string title, string line, EmberMood mood, EmberPose pose, EmberStage stage, string eyebrow = null)
    {
        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch };
        var ember = new EmberView(96, mood, stage, pose) { Height = 104, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(ember);
        if (eyebrow is not null)
        {
            stack.Children.Add(Centered(Kit.Text(eyebrow.ToUpperInvariant(), "SXOverline", "SXSunInkBrush")));
        }

        stack.Children.Add(Centered(Kit.Text(title, "SXHeadline", "SXTextBrush")));
        stack.Children.Add(Centered(Kit.Text(line, "SXBody", "SXText2Brush")));
        return stack;
    }

    private static Button Wide(Button button)
    {
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        return button;
    }

    /// <summary>
    /// Uses the first-run link. Coral ink is applied only when danger is set and the link's content
    /// is a TextBlock; any other content is left as it is.
    /// </summary>
    private static Button Ghost(string text, Action action, bool danger = false)
    {
        // The shared link, tinted where the sheet must say goodbye.
        var button = FirstRun.Pieces.Link(text, action);
        if (danger && button.Content is TextBlock content)
        {
            content.Foreground = Theme.Get("SXCoralInkBrush");
        }

        return button;
    }

    /// <summary>
    /// Both formats use local time and the current culture's month names, but keep a fixed order of
    /// parts.
    /// </summary>
    private static string Day(System.DateTimeOffset at) => at.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture);

    private static string DayTime(System.DateTimeOffset at) =>
        at.ToLocalTime().ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture);

    /// <summary>
    /// The same sheet at both beats. It keeps its card and its size, so
    /// Ember barely moves when the answer lands: the first beat asks the
    /// real question, the second tells you what the service said and
    /// gives one button back.
    /// </summary>
    public static TodaySheet TurnOff(int? days, EmberStage stage, TurnOffAnswer known, Func<Task<TurnOffAnswer>> turnOff, Action close, Action onReset = null)
    {
        // body is where both beats draw. Answered clears and refills it, so the card and the sheet
        // stay the same objects across beats.
        var body = new StackPanel { Spacing = 12 };
        var sheet = new TodaySheet(body, close, width: 440);

        // What it asked before it was sent: the same sheet at its second
        // beat, so a sheet re-entered after a lost answer does not show
        // the same asking twice.
        if (known is { })
        {
            Answered(known);
            return sheet;
        }

        // Three phrasings: a null days says nothing of a streak, a positive count names it, and
        // zero or less says the streak ends without a number.
        var streak = days is null
            ? Lang.T("I’ll stop blocking adult content.")
            : days > 0 ? Lang.F("I’ll stop blocking adult content, and your {0}-day streak ends.", days) : Lang.T("I’ll stop blocking adult content, and your streak ends.");
        // Declared ahead so Off can disable both. off is assigned near the end, before the sheet
        // is returned, so it is set before any click can run Off.
        Button off = null, keep = null;

        body.Children.Add(Head(Lang.T("Turn off the guard?"), streak, EmberMood.Sad, EmberPose.Inspect, stage));

        // Slipping up is not the same thing as turning the guard off, so
        // it is the one thing this sheet adds: a way to start the streak
        // again without leaving here.
        if (onReset is not null && days is not null)
        {
            body.Children.Add(Ghost(ResetWords.Slipped, onReset));
        }

        var keepButton = Wide(Kit.Primary(Lang.T("Keep Ember on guard"), (_, _) => close()));
        keepButton.Margin = new(0, 8, 0, 0);
        keep = keepButton;
        body.Children.Add(keep);

        // Both buttons are disabled first, so no second request can be sent while this one waits.
        // The label changes only when the link's content is a TextBlock.
        async void Off()
        {
            off.IsEnabled = false;
            keep.IsEnabled = false;

            if (off.Content is TextBlock busy)
            {
                busy.Text = Lang.T("Turning off") + "…";
            }

            var answer = await turnOff();

            // A service away answered nothing and returned null: the
            // sheet closes, no worse off than when it opened.
            if (answer is null)
            {
                close();
                return;
            }

            // Any non-null answer replaces the question with its own words on the same card.
            Answered(answer);
        }

        // The second beat: what the service said, and one button back.
        void Answered(TurnOffAnswer answer)
        {
            // Clearing drops the question and both buttons, so nothing left on the card can send
            // the request again.
            body.Children.Clear();
            var words = Words(answer);
            var title = words.Title;
            var line = words.Line;

            // Every answer shows the same winning mood and celebrating pose; only the words
            // differ.
            body.Children.Add(Head(title, line, EmberMood.Triumphant, EmberPose.Cheer, stage));

            var done = Wide(Kit.Primary(Lang.T("Got it"), (_, _) => close()));
            done.Margin = new(0, 8, 0, 0);
            body.Children.Add(done);
            // The spoken name goes on body; the sheet itself keeps the constructor's generic name.
            AutomationProperties.SetName(body, $"{title}. {line}");
        }

        // Added last, so the danger link sits under the keep button.
        off = Ghost(Lang.T("Turn off"), Off, danger: true);
        body.Children.Add(off);
        return sheet;
    }

    /// <summary>
    /// What the service said, in words that can only be true about what
    /// it did. Waiting is not a setting going off: until the date
    /// passes the guard is still on.
    /// </summary>
    public static (string Title, string Line) Words(TurnOffAnswer answer)
    {
        // Locked and Waiting each read their own Until. With a date, the title includes it through
        // DayTime; without one it is a plain title. Every answer of any other type falls to the
        // last arm.
        return answer switch
        {
            TurnOffAnswer.Locked locked => (
                locked.Until is { } until ? Lang.F("Locked until {0}", DayTime(until)) : Lang.T("Uninstall lock"),
                Lang.T("Uninstall lock is on, so this stays on until then. You chose this on a strong day, so a hard night can’t undo it.")),
            TurnOffAnswer.Waiting w => (
                w.Until is { } until ? Lang.F("Ready to turn off on {0}", DayTime(until)) : Lang.T("Ready to turn off"),
                Lang.T("Until then, it stays on")),
            _ => (Lang.T("CalneTo can’t reach its protection"), Lang.T("Nothing was switched off. Try again in a moment.")),
        };
    }

    /// <summary>
    /// The two things Strict needs, each with its own way to turn it
    /// on.
    /// </summary>
    public static TodaySheet StrictSteps(bool sitesOn, bool lockOn, Action onSites, Action onLock, Action close)
    {
        var col = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                Head(Lang.T("Two steps to Strict"), Lang.T("Turn both on, and Strict starts by itself."), EmberMood.Excited, EmberPose.Cheer, EmberStage.Sun),
            },
        };

        var rows = new StackPanel();
        // Each row shows an On pill once its step is done, and otherwise a small button running
        // its own callback.
        rows.Children.Add(StepRow(Lang.T("Block adult websites"), Lang.T("Sites, even in private tabs"), "\uEA18", "SXBrandBrush", sitesOn, Lang.T("Turn on"), onSites));
        rows.Children.Add(new Border { Height = 1, Background = Theme.Get("SXLineSoftBrush"), Margin = new(56, 0, 0, 0) });
        rows.Children.Add(StepRow(Lang.T("Uninstall lock"), Lang.T("Until a date you choose"), "\uE72E", "SXNightBrush", lockOn, Lang.T("Set up"), onLock));

        col.Children.Add(new Border
        {
            Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineBrush"),
            BorderThickness = new(1),
            CornerRadius = new(16),
            Padding = new(14, 4, 14, 4),
            Child = rows,
        });
        col.Children.Add(Ghost(Lang.T("Not now"), close));
        // The sheet is built last, once the column is full.
        return new TodaySheet(col, close, width: 440);
    }

    private static Grid StepRow(string title, string line, string glyph, string hue, bool on, string action, Action go)
    {
        var row = new Grid { ColumnSpacing = 12, Padding = new(0, 10, 0, 10) };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        row.Children.Add(new Border
        {
            Width = 40,
            Height = 40,
            CornerRadius = new(12),
            Background = hue == "SXNightBrush" ? Pieces.Paint(Pieces.Hex(0x33297A, 1)) : Theme.Get(hue),
            Child = new FontIcon { Glyph = glyph, FontSize = 18, FontFamily = new(Icons), Foreground = hue == "SXNightBrush" ? Pieces.Paint(Pieces.Hex(0xFFD76A, 1)) : Theme.Get("SXOnBrandBrush") },
        });

        var labels = Kit.Stack(2, Kit.Text(title, "SXSubtitle"), Kit.Text(line, "SXCaption", "SXText2Brush"));
        labels.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(labels, 1);
        row.Children.Add(labels);

        // A done step gets a pill that is not a button, so a finished step offers nothing to
        // press.
        FrameworkElement end = on
            ? Kit.Pill(Lang.T("On"), "SXLeafTintBrush", "SXLeafInkBrush")
            : TodayKit.SmallButton(action, false, go);
        end.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(end, 2);
        row.Children.Add(end);
        return row;
    }

    /// <summary>
    /// Leaving Strict: it says when the uninstall lock opens, and
    /// offers a way to see it.
    /// </summary>
    public static TodaySheet LeaveStrict(System.DateTimeOffset? until, Action seeLock, Action close)
    {
        var col = new StackPanel { Spacing = 12 };
        // With a date, the line names the day through Day, month and day only. Without one, it
        // falls back to the key-or-card wording.
        var when = until is { } d ? Lang.F("Strict ends when your uninstall lock opens on {0}.", Day(d)) : Lang.T("Strict ends when your key or card opens your uninstall lock.");
        col.Children.Add(Head(Lang.T("Leave Strict?"), when, EmberMood.Excited, EmberPose.Cheer, EmberStage.Sun));

        // Stay only closes. See my lock runs seeLock and does not close the sheet itself.
        var stay = Wide(Kit.Primary(Lang.T("Stay Strict"), (_, _) => close()));
        stay.Margin = new(0, 8, 0, 0);
        col.Children.Add(stay);
        col.Children.Add(Ghost(Lang.T("See my lock"), seeLock));
        return new TodaySheet(col, close, width: 440);
    }

    /// <summary>
    /// The asking sheet. What unlocks is money, and it is said plainly.
    /// </summary>
    public static TodaySheet StrictUpsell(Action unlock, Action close)
    {
        var col = new StackPanel { Spacing = 14 };
        col.Children.Add(Head(
            Lang.T("Strict is for Warriors"),
            Lang.T("Everything On does, plus what makes Ember hard to get around."),
            EmberMood.Excited, EmberPose.Cheer, EmberStage.Sun, Lang.T("Warrior")));

        // Each pair is a feature and whether the On column ticks it. The Strict column ticks all
        // four.
        col.Children.Add(Compare([
            (Lang.T("Adult websites"), true),
            (Lang.T("Private and incognito tabs"), true),
            (Lang.T("Nobody can delete CalneTo"), false),
            (Lang.T("Ember can’t be switched off"), false),
        ]));

        // The Purchase button, built for this purpose in the shop kit.
        col.Children.Add(Wide(ShopKit.Sx(
            PlansWords.UnlockStrict,
            ShopKit.Look.Premium,
            unlock,
            large: true)));

        col.Children.Add(Ghost(Lang.T("Not now"), close));
        return new TodaySheet(col, close, width: 440);
    }

    /// <summary>
    /// The features, two columns, nothing highlighted: the plan
    /// page's own grammar rather than a sales table.
    /// </summary>
    private static Border Compare(IReadOnlyList<(string Label, bool OnOnly)> rows)
    {
        var grid = new Grid { ColumnSpacing = 8, RowSpacing = 10 };
        void Put(FrameworkElement e, int r, int c)
        {
            Grid.SetRow(e, r);
            Grid.SetColumn(e, c);
            grid.Children.Add(e);
        }

        // Labels take the remaining width, and On and Strict get fixed 56-wide columns. Row 0
        // holds the headers, so feature i lands on row i + 1.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(56) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(56) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var on = Centered(Kit.Text(Lang.T("On"), "SXLabel", "SXText2Brush"));
        var strict = Centered(Kit.Text(Lang.T("Strict"), "SXLabel", "SXSunInkBrush"));
        Put(on, 0, 1);
        Put(strict, 0, 2);

        for (var i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var label = Kit.Text(rows[i].Label, "SXBody", "SXTextBrush");
            label.TextWrapping = TextWrapping.Wrap;
            Put(label, i + 1, 0);
            // The On column follows the flag, while the Strict column always ticks.
            Put(Tick(rows[i].OnOnly), i + 1, 1);
            Put(Tick(true), i + 1, 2);
        }

        // One line per row for a screen reader: the feature, and
        // what each level does about it.
        AutomationProperties.SetName(grid, string.Join(". ", rows.Select(r => r.OnOnly ? $"{r.Label}: {Lang.T("On and Strict")}" : $"{r.Label}: {Lang.T("Strict only")}")));

        return new Border
        {
            Background = Theme.Get("SXSurfaceBrush"),
            BorderBrush = Theme.Get("SXLineBrush"),
            BorderThickness = new(1),
            CornerRadius = new(16),
            Padding = new(16, 12, 16, 12),
            Child = grid,
        };
    }

    /// <summary>
    /// yes draws the check at 14 in leaf ink; no draws the other glyph smaller, at 12, in muted
    /// ink.
    /// </summary>
    private static FrameworkElement Tick(bool yes)
    {
        return new FontIcon
        {
            Glyph = yes ? "\uE73E" : "\uE738",
            FontSize = yes ? 14 : 12,
            FontWeight = FontWeights.Bold,
            FontFamily = new(Icons),
            Foreground = Theme.Get(yes ? "SXLeafInkBrush" : "SXText3Brush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }
}
