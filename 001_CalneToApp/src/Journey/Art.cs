/*
 * Builds all the journey artwork as WinUI element trees: each mark is SVG path data normalised by
 * Spell, parsed by Pieces.Geometry, drawn on a Canvas in its own fixed coordinate field, then
 * wrapped by Scaled in a Grid of the requested layout size. Icons go from TrailIcon path sets
 * through Glyph and GlyphOf, while the coin, chest, flag, pot and badge are layered from the Fill,
 * Stroke and At helpers, later children painting over earlier ones. Pressable wraps any of this in
 * a named Button and reports pointer down and up, which fits Lip.Press. WaveAngle yields degrees
 * for the RotateTransform a caller hands to Pot.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CalneTo.App.FirstRun;
using CalneTo.Core.Journey;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CalneTo.App.Journey;

/// <summary>
/// The drawn vocabulary: every mark is SVG path data run through the same
/// Pieces.Geometry parser the First Run art uses, drawn in its own fixed
/// coordinate field and scaled into place.
/// </summary>
internal static class Art
{
    /// <summary>A chevron, also the path an unknown icon falls back to.</summary>
    public const string ChevronPath = "M9.5 5.5 16 12l-6.5 6.5";

    /// <summary>
    /// One tap target: a body named for assistive technology. `press` hears
    /// pointer down and up so a caller can drive its own press motion.
    /// </summary>
    public static Button Pressable(FrameworkElement content, Action action, string name,
        Action<bool>? press = null)
    {
        // Zero padding and top-left alignment let the button take the size of its content rather
        // than stretching.
        var b = new Button
        {
            Style = (Style)Application.Current.Resources["SXPlainButton"],
            Content = content,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The art inside is Raw to automation (see Scaled), so this name is what assistive
        // technology reads for the button.
        AutomationProperties.SetName(b, name);
        b.Click += (_, _) => action();

        // Without a press callback only Click is wired.
        if (press is not null)
        {
            // The final true asks for events already marked handled; Button handles pointer press
            // and release itself, so a plain handler would not see them.
            b.AddHandler(UIElement.PointerPressedEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => press(true)), true);
            b.AddHandler(UIElement.PointerReleasedEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => press(false)), true);
            // Capture loss and pointer exit also report release, so the pressed look ends when the
            // pointer slides away or capture is taken. Exit can fire with no press in progress;
            // sending false again only resets.
            b.AddHandler(UIElement.PointerCaptureLostEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => press(false)), true);
            b.AddHandler(UIElement.PointerExitedEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => press(false)), true);
        }

        return b;
    }

    // ---------- icons ----------

    private static string[] Paths(TrailIcon icon) => icon switch
    {
        TrailIcon.Pledge => new[]
        {
            "M7 11V5.5a1.5 1.5 0 0 1 3 0V10",
            "M10 9.5V4a1.5 1.5 0 0 1 3 0v6",
            "M13 10V5.5a1.5 1.5 0 0 1 3 0V12",
            "M16 9a1.5 1.5 0 0 1 3 0v4.5c0 4-2.7 7-7 7-3 0-4.6-1.5-6-3.6L4 14a1.5 1.5 0 0 1 2.4-1.8L8 14"
        },
        TrailIcon.Book => new[] { "M4.4 5.4c2.8-1.2 5.4-1 7.6.8v13.4c-2.2-1.8-4.8-2-7.6-.8zM19.6 5.4c-2.8-1.2-5.4-1-7.6.8v13.4c2.2-1.8 4.8-2 7.6-.8z" },
        TrailIcon.Moon => new[] { "M19.8 14.6A8.3 8.3 0 1 1 9.4 4.2a6.6 6.6 0 0 0 10.4 10.4z" },
        TrailIcon.Star => new[] { "M 12.00 3.60 L 14.54 9.11 L 20.56 9.82 L 16.11 13.93 L 17.29 19.88 L 12.00 16.92 L 6.71 19.88 L 7.89 13.93 L 3.44 9.82 L 9.46 9.11 Z" },
        TrailIcon.Check => new[] { "M5 12.8l4.4 4.4L19 7.6" },
        TrailIcon.Medal => new[]
        {
            "M6.5 15a5.5 5.5 0 1 0 11 0a5.5 5.5 0 1 0 -11 0Z",
            "M8.5 10.5L6 3h4l2 5 2-5h4l-2.5 7.5",
            "M12 12.5l.9 1.8 2 .3-1.4 1.4.3 2-1.8-1-1.8 1 .3-2-1.4-1.4 2-.3z"
        },
        TrailIcon.Lock => new[]
        {
            "M7.8 10.5H16.2A2.8 2.8 0 0 1 19 13.3V17.7A2.8 2.8 0 0 1 16.2 20.5H7.8A2.8 2.8 0 0 1 5 17.7V13.3A2.8 2.8 0 0 1 7.8 10.5Z",
            "M8 10.5V8a4 4 0 0 1 8 0v2.5M12 14.3v2.6"
        },
        TrailIcon.ArrowUp => new[] { "M12 19.2V4.8M6 10.8l6-6 6 6" },
        TrailIcon.ArrowDown => new[] { "M12 4.8v14.4M6 13.2l6 6 6-6" },
        TrailIcon.Sparkle => new[]
        {
            "M12 3.4c.7 4.6 1.5 5.4 6.1 6.1-4.6.7-5.4 1.5-6.1 6.1-.7-4.6-1.5-5.4-6.1-6.1 4.6-.7 5.4-1.5 6.1-6.1zM18.5 15.5c.3 1.9.7 2.3 2.5 2.5-1.8.3-2.2.7-2.5 2.5-.3-1.8-.7-2.2-2.5-2.5 1.8-.2 2.2-.6 2.5-2.5z"
        },
        TrailIcon.Flag => new[] { "M6 21V4", "M6 4.5c4-2 8 2 12 0v8c-4 2-8-2-12 0" },
        _ => new[] { ChevronPath }
    };

    /// <summary>
    /// Spaces out compact SVG path data so the parser reads each number and
    /// command on its own: a second "." starts a new number, a "-" after digits
    /// starts one too (except an exponent's sign), every command letter stands
    /// apart and commas become spaces.
    /// </summary>
    public static string Spell(string d)
    {
        // The extra 16 chars are headroom for inserted spaces; the builder grows if more are
        // needed.
        var x = new System.Text.StringBuilder(d.Length + 16);
        // digit: in a number. point: it has one "." already, which the next "."
        // closes. sign: the number has an exponent marker, so a "-" stays in it.
        bool digit = false, point = false, sign = false;
        foreach (char c in d)
        {
            // A digit clears the exponent flag, so in "6.7E-1-2" the second minus starts a new
            // number: the result is "6.7E-1 -2".
            if (char.IsDigit(c)) { x.Append(c); digit = true; sign = false; }
            else if (c == '.')
            {
                // A second point closes the number: "1.5.5" becomes "1.5 .5". The new number
                // already owns its point, so point is set again below.
                if (digit && point) { x.Append(' '); point = false; }
                // A bare leading point as in ".7" counts as being in a number, so a following "-"
                // will split.
                x.Append(c); digit = true; point = true;
            }
            // A minus after digits starts the next number, unless it is an
            // exponent's sign: "6.7E-1" is one number.
            else if (c == '-' && digit && !sign) { x.Append(' ').Append(c); point = false; }
            else if ((c == 'E' || c == 'e') && digit) { x.Append(c); sign = true; }
            // Any other letter is a command and stands apart from its numbers.
            else
            {
                // Letters get a space on each side, and a minus with no digits before it (after a
                // command or a space) falls here and is kept as is. For example "M9.5 5.5 16
                // 12l-6.5 6.5" becomes " M 9.5 5.5 16 12 l -6.5 6.5".
                if (char.IsLetter(c)) x.Append(' ').Append(c).Append(' ');
                else x.Append(c == ',' ? ' ' : c);
                // Any separator or command ends the current number, so the next one starts with no
                // point and no exponent.
                digit = false; point = false; sign = false;
            }
        }
        return x.ToString();
    }

    /// <summary>
    /// An icon with no entry in Paths draws the chevron.
    /// </summary>
    public static FrameworkElement Glyph(TrailIcon icon, double size, double stroke, Brush brush) =>
        GlyphOf(Paths(icon), size, stroke, brush);

    public static FrameworkElement GlyphOf(IEnumerable<string> paths, double size,
        double stroke, Brush brush)
    {
        // The paths are drawn in a 24x24 field, and stroke is in field units, so it scales with
        // the glyph: stroke 2 at size 48 draws 4 pixels wide.
        var art = new Canvas { Width = 24, Height = 24 };
        // Each path becomes its own Path sharing one brush and thickness; an empty sequence gives
        // an empty but still sized box.
        foreach (var d in paths)
        {
            art.Children.Add(new Path
            {
                Data = Pieces.Geometry(Spell(d)),
                Stroke = brush,
                StrokeThickness = stroke,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            });
        }
        return Scaled(art, 24, 24, size, size);
    }

    /// <summary>
    /// Scales a fixed-size field into a layout box, pinned to its top left
    /// corner so the scale runs from there.
    /// </summary>
    public static FrameworkElement Scaled(Canvas art, double w, double h, double width, double height)
    {
        // A RenderTransform does not change layout, so the Canvas keeps its w by h slot; pinning
        // it top left makes the default 0,0 transform origin coincide with the box corner.
        art.HorizontalAlignment = HorizontalAlignment.Left;
        art.VerticalAlignment = VerticalAlignment.Top;
        // Example: a 24 field into a 36 box scales by 1.5 on each axis; unequal ratios stretch the
        // art.
        art.RenderTransform = new ScaleTransform { ScaleX = width / w, ScaleY = height / h };
        // IsHitTestVisible off so a chrome image steals no tap.
        var fixedBox = new Grid { Width = width, Height = height, IsHitTestVisible = false, Children = { art } };
        // Raw view keeps the decorative shapes out of the automation tree, leaving the name to an
        // enclosing control.
        AutomationProperties.SetAccessibilityView(fixedBox, AccessibilityView.Raw);
        return fixedBox;
    }

    // ---------- the display art ----------

    private static Path Fill(string d, uint rgb, double alpha = 1) => new()
    {
        Data = Pieces.Geometry(Spell(d)),
        Fill = JourneyColors.P(rgb, alpha)
    };

    /// <summary>
    /// Same round caps and joins as GlyphOf; width is in the art's own field units.
    /// </summary>
    private static Path Stroke(string d, Brush brush, double width) => new()
    {
        Data = Pieces.Geometry(Spell(d)),
        Stroke = brush,
        StrokeThickness = width,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round
    };

    /// <summary>
    /// Sets Canvas attached positions, which take effect only when e sits in a Canvas; returning e
    /// allows use inside collection initialisers.
    /// </summary>
    private static T At<T>(T e, double x, double y) where T : UIElement
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        return e;
    }

    /// <summary>A coin: a dropped shadow, a face lit from its upper left, a rim ring and a leaf mark.</summary>
    public static FrameworkElement Coin(double size)
    {
        // Layers bottom to top: shadow disc, lit face, rim ring, leaf, leaf vein, white highlight
        // arc.
        var art = new Canvas { Width = 24, Height = 24 };
        art.Children.Add(At(new Ellipse { Width = 21, Height = 21, Fill = JourneyColors.P(0xD08A0E, 1) }, 1.5, 2.5));
        // Absolute mapping puts centre and radius in the face ellipse's own 21-unit space: the
        // centre is 35% across and 30% down (7.35/21, 6.3/21) and the radius is 0.8 of the
        // diameter.
        var shine = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(7.35, 6.3),
            GradientOrigin = new Point(7.35, 6.3),
            RadiusX = 16.8,
            RadiusY = 16.8
        };
        shine.GradientStops.Add(new GradientStop { Color = JourneyColors.C(0xFFE48A, 1), Offset = 0 });
        shine.GradientStops.Add(new GradientStop { Color = JourneyColors.C(0xFFC53D, 1), Offset = 0.55 });
        shine.GradientStops.Add(new GradientStop { Color = JourneyColors.C(0xF0A91C, 1), Offset = 1 });
        // The face sits 1.4 units above the shadow disc (1.1 against 2.5), so only a crescent of
        // shadow shows below.
        art.Children.Add(At(new Ellipse { Width = 21, Height = 21, Fill = shine }, 1.5, 1.1));
        // The ring's centre, 4.4+7.6 by 4+7.6, is 12 by 11.6, the same as the face's 1.5+10.5 by
        // 1.1+10.5.
        art.Children.Add(At(new Ellipse { Width = 15.2, Height = 15.2, Stroke = JourneyColors.P(0xE5A01C, 1), StrokeThickness = 1.4 }, 4.4, 4));
        art.Children.Add(Fill("M8.2 15.4C8.2 10.6 11 7.8 16 7.6C16 12.4 13 15.4 8.2 15.4Z", 0xE09A12));
        art.Children.Add(Stroke("M8.6 15C10.4 12.8 12.2 11.2 14.4 9.8", JourneyColors.P(0xFFE7A0, 1), 1.1));
        art.Children.Add(Stroke("M6 8.2C7 6 9 4.8 11 4.6", JourneyColors.P(0xFFFFFF, 0.75), 1.5));
        return Scaled(art, 24, 24, size, size);
    }

    /// <summary>A chest in a 64x60 field: a body, a domed lid, a band, a clasp and a keyhole.</summary>
    public static FrameworkElement Chest(double size)
    {
        // Rounded rectangle with one corner radius for both axes, already placed at x,y on the
        // canvas.
        static Rectangle R(double x, double y, double w, double h, double r, uint rgb)
        {
            var d = new Rectangle { Width = w, Height = h, RadiusX = r, RadiusY = r };
            d.Fill = JourneyColors.P(rgb, 1);
            return At(d, x, y);
        }
        // Order matters: body, base strip, plank line, lid fill, lid outline, vertical strap,
        // band, then the clasp on top.
        var art = new Canvas
        {
            Width = 64,
            Height = 60,
            Children =
            {
                R(8, 28, 48, 28, 5, 0xB07A45),
                R(8, 50, 48, 6, 3, 0x93623A),
                Stroke("M14 34L50 34", JourneyColors.P(0xC9925A, 1), 2),
                Fill("M8 26C8 12 56 12 56 26L56 30L8 30Z", 0xC9864A),
                Stroke("M8 26C8 12 56 12 56 26", JourneyColors.P(0x9C6232, 1), 3),
                R(28, 14, 8, 16, 0, 0xFFC53D),
                R(6, 27, 52, 6, 3, 0xE0A21A),
                R(27, 30, 10, 13, 3, 0xFFC53D)
            }
        };
        // The keyhole on the clasp.
        art.Children.Add(At(new Ellipse { Width = 4, Height = 4, Fill = JourneyColors.P(0x93623A, 1) }, 30, 34));
        // The height keeps the 64:60 field ratio: size 64 gives 60, size 32 gives 30.
        return Scaled(art, 64, 60, size, size * 60 / 64);
    }

    /// <summary>The Summit Flag: a pole and a pennant leaning left or right.</summary>
    public static FrameworkElement BestFlag(bool pointsLeft)
    {
        // Field and box are both 32x40, so the flag draws at scale 1 and a fixed size.
        var flag = Scaled(new Canvas
        {
            Width = 32,
            Height = 40,
            Children =
            {
                Stroke("M16 39L16 5", JourneyColors.B("SXText2Brush"), 2.6),
                Fill("M16 5.6C20.2 3.2 23.6 7.7 30.6 5.6L30.6 15.6C23.6 17.7 20.2 13.2 16 15.6Z", 0xFFC53D, 1),
                Stroke("M16 5.6C20.2 3.2 23.6 7.7 30.6 5.6L30.6 15.6C23.6 17.7 20.2 13.2 16 15.6Z", JourneyColors.P(0xE0A21A, 1), 2)
            }
        }, 32, 40, 32, 40);
        if (pointsLeft)
        {
            // Mirrors about x 16, the pole line, so the pole stays put and the pennant moves from
            // 16 to 30.6 across to 1.4 to 16. This sets the outer Grid's transform; Scaled used
            // only the Canvas's.
            flag.RenderTransform = new ScaleTransform { ScaleX = -1, CenterX = 16 };
        }
        return flag;
    }

    /// <summary>
    /// A potted plant in a 120x158 field, of the given height. A `sway`
    /// rotation turns the plant around the foot of its stem.
    /// </summary>
    public static FrameworkElement Pot(double height, RotateTransform? sway = null)
    {
        // Width follows the 120:158 field: height 158 gives 120, height 79 gives 60.
        var width = height * 120.0 / 158.0;
        var art = new Canvas { Width = 120, Height = 158 };
        // The plant is drawn around x 106 to 162, y 0 to 102; shifting by -74 and 54 lands it at x
        // 32 to 88, y 54 to 156 inside the field.
        var placed = new Canvas { RenderTransform = new TranslateTransform { X = -74, Y = 54 } };
        // Only the plant sways, around the stem's foot (134 60).
        var plant = new Canvas();
        // Pot overwrites the given transform's centre, so any centre the caller set is lost; the
        // angle stays the caller's to drive.
        if (sway is not null)
        {
            // The centre is in the plant's own coordinates, the foot of the stem, because the
            // translate sits on the parent canvas.
            sway.CenterX = 134;
            sway.CenterY = 60;
            plant.RenderTransform = sway;
        }
        // The stem rises from the pivot at 134,60 to 134,18.
        plant.Children.Add(Stroke("M134 60C134 46 132 32 134 18", JourneyColors.P(0x4FA82F, 1), 5.5));
        // Leaves come in pairs: A and B low on the stem, C and D at its top, each lower one with a
        // paler crest line.
        const string scallopA = "M134 48C128.72 35.28 115.72 32.28 108 42C112.318 47.022 125.318 50.022 134 48Z";
        plant.Children.Add(Fill(scallopA, 0x5DBE37, 1));
        var crestA = Stroke("M131.4 47.4Q121.6 42.3 111.6 42.8", JourneyColors.P(0xC4F0A4, 1), 1.6);
        crestA.Opacity = 0.75;
        plant.Children.Add(crestA);
        const string scallopB = "M134 42C145.58 50.22 158.58 45.72 160 33C153.477 30.978 140.477 35.478 134 42Z";
        plant.Children.Add(Fill(scallopB, 0x7BD34E, 1));
        var crestB = Stroke("M136.6 41.1Q147.9 40.2 156.4 34.3", JourneyColors.P(0xC4F0A4, 1), 1.6);
        crestB.Opacity = 0.75;
        plant.Children.Add(crestB);
        const string scallopC = "M134 20C124 21 112 15 108 4C121 1 131 9 134 20Z";
        plant.Children.Add(Fill(scallopC, 0x7BD34E, 1));
        const string scallopD = "M134 18C138 7 149 0 162 2C160 14 148 21 134 18Z";
        plant.Children.Add(Fill(scallopD, 0x5DBE37, 1));
        // The pot stays put while the plant sways.
        placed.Children.Add(plant);
        // Pot body, rim and rim shadow are added after the plant group, so the rim (y 56 to 69)
        // covers the stem's foot at y 60 and the pot never turns.
        placed.Children.Add(Fill("M112 64L156 64L150 98C149 102 119 102 118 98Z", 0xE0855A));
        placed.Children.Add(Fill("M111 56L157 56C159.761 56 162 58.239 162 61L162 64C162 66.761 159.761 69 157 69L111 69C108.239 69 106 66.761 106 64L106 61C106 58.239 108.239 56 111 56Z", 0xF09A6C));
        placed.Children.Add(Stroke("M112 69L156 69", JourneyColors.P(0xC86E45, 1), 2));
        art.Children.Add(placed);
        return Scaled(art, 120, 158, width, height);
    }

    /// <summary>
    /// A short wobble, in degrees, over 1740 ms: cosine-eased between keyframes
    /// and at rest outside them.
    /// </summary>
    public static double WaveAngle(double ms)
    {
        // Each key is milliseconds and degrees.
        var keys = new[] { (0d, 0d), (300d, -13d), (660d, 10d), (1020d, -6d), (1380d, 3d), (1740d, 0d) };
        // Zero, negative and overdue times all rest at 0.
        if (ms <= 0 || ms >= 1740)
        {
            return 0;
        }
        // Example: ms 150 falls in the first span; t is 0.5, e is 0.5, so the angle is -6.5. At a
        // key e is 0 or 1, so each keyframe angle is hit exactly with no speed there.
        for (int i = 1; i < keys.Length; i++)
        {
            if (ms <= keys[i].Item1)
            {
                var t = (ms - keys[i - 1].Item1) / (keys[i].Item1 - keys[i - 1].Item1);
                var e = 0.5 - 0.5 * Math.Cos(Math.PI * t);
                return keys[i - 1].Item2 + (keys[i].Item2 - keys[i - 1].Item2) * e;
            }
        }
        // Reached only when no comparison holds, which for in-range numbers cannot happen, so only
        // NaN ends here.
        return 0;
    }

    /// <summary>The badge shields, one per rarity, with the day count and its unit.</summary>
    public static FrameworkElement Badge(int days, BadgeRarity rarity, double size, bool earned)
    {
        // Eight inks per badge: the shield ramp in [0..6], the unit label's in [7].
        uint[] sets = earned
            ? (rarity switch
            {
                BadgeRarity.Standard => (uint[])[0xFFE6C9, 0xF0AE74, 0xC97B3D, 0x85461A, 0xF6B77C, 0xDB8746, 0xA9581E, 0x7A3F14],
                BadgeRarity.Rare => [0xE8F7FF, 0x8FD3FF, 0x3FA4E6, 0x0C5590, 0x6CCBFF, 0x2CA6F4, 0x1272BA, 0x0B6AA8],
                BadgeRarity.Epic => [0xF1EAFF, 0xBBA2FA, 0x8D63EA, 0x3E1F85, 0xA884FA, 0x8250E6, 0x5429AE, 0x3E1F85],
                _ => [0xFFF8DC, 0xFFD866, 0xE6A41A, 0x8F5A00, 0xFFD75E, 0xFFB82E, 0xDB8A00, 0x7A5000]
            })
            : (JourneyColors.Dark
                ? (uint[])[0x6F6893, 0x4F4872, 0x3B355B, 0x221D3E, 0x575079, 0x443E66, 0x332D52, 0xA9A3C6]
                : [0xF8F7FA, 0xDBD8E6, 0xCBC6DB, 0xA9A3BE, 0xE8E6F0, 0xDDD9E8, 0xC3BED4, 0x8E8A9C]);
        // Earned badges take the rarity's inks, with any unknown rarity using the last set;
        // unearned ones ignore rarity and use one grey set picked by JourneyColors.Dark.
        var cvs = new Canvas { Width = 168, Height = 216 };
        // The full shield moved 6 units down, as a drop shadow.
        cvs.Children.Add(new Path { Data = Pieces.Geometry(Shield(1, 6)), Fill = Gradient((sets[2], 0), (sets[3], 1)) });
        cvs.Children.Add(new Path { Data = Pieces.Geometry(Shield(1, 0)), Fill = Gradient((sets[0], 0), (sets[1], 0.2), (sets[2], 0.6), (sets[1], 0.84), (sets[2], 1)) });
        // Shield(.865) is an inner ring scaled about 84,102 whose ramp runs dark to light, the
        // reverse of the outer face.
        cvs.Children.Add(new Path { Data = Pieces.Geometry(Shield(.865)), Fill = Gradient((sets[3], 0), (sets[2], 0.5), (sets[0], 1)) });
        // The innermost plate, at 0.8 of the full size, takes its own three inks.
        cvs.Children.Add(new Path { Data = Pieces.Geometry(Shield(.8)), Fill = Gradient((sets[4], 0), (sets[5], 0.6), (sets[6], 1)) });

        // Longer counts take a smaller digit so every value fits the shield.
        var value = days.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Text length picks the size: one character 76, two 68, three 54, four or more 44. Culture
        // formatting and any minus sign count toward the length.
        double digitSize = value.Length > 1 ? value.Length == 2 ? 68 : value.Length == 3 ? 54 : 44 : 76;

        // A local factory, since each TextBlock can have only one parent and two copies are
        // needed.
        TextBlock Digits(Brush brush) => new TextBlock
        {
            Text = value,
            FontSize = digitSize,
            FontFamily = (FontFamily)Application.Current.Resources["SXDisplayFont"],
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = brush,
            Width = 168,
            TextAlignment = TextAlignment.Center,
            CharacterSpacing = (int)(digitSize * 0.03 * 1000 / digitSize)
        };

        // Larger digits start higher: 76 gives a top of 42.32, 44 gives 64.08.
        var digitTop = 94 - digitSize * 0.68;
        // A dropped copy of the digits under the face.
        cvs.Children.Add(At(Digits(JourneyColors.P(earned ? sets[3] : sets[2], 1)), 0, digitTop + 5));
        // The face copy is white when earned, otherwise sets[4], and sits 5 units above its
        // shadow.
        cvs.Children.Add(At(Digits(earned ? (Brush)new SolidColorBrush(Microsoft.UI.Colors.White) : JourneyColors.P(sets[4], 1)), 0, digitTop));

        // The ribbon: notched ends either side, a dropped plinth, then the band.
        uint[] band = earned
            ? [0xFFFDF7, 0xF0E1C6, 0xE9D6B4, 0xC4A979, 0x9E8355]
            : (JourneyColors.Dark
                ? (uint[])[sets[0], sets[1], sets[2], sets[3], sets[3]]
                : [0xFFFFFF, 0xE8E6F0, 0xDBD8E6, 0xBDB7CF, 0xA9A3BE]);
        // Notched ribbon tails at each side in band[3], followed by darker fold triangles in
        // band[4].
        cvs.Children.Add(Fill("M24 152L1 152L10 165L1 178L24 178Z", band[3]));
        cvs.Children.Add(Fill("M144 152L167 152L158 165L167 178L144 178Z", band[3]));
        cvs.Children.Add(Fill("M12 167L24 178L24 167Z", band[4]));
        cvs.Children.Add(Fill("M156 167L144 178L144 167Z", band[4]));
        // The same band shape shifted 3 units down shows as a ledge under the gradient band drawn
        // next.
        var plinth = Fill("M12 141C50 150 118 150 156 141L156 167C118 176 50 176 12 167Z", band[3]);
        plinth.RenderTransform = new TranslateTransform { Y = 3 };
        cvs.Children.Add(plinth);
        cvs.Children.Add(new Path { Data = Pieces.Geometry("M12 141C50 150 118 150 156 141L156 167C118 176 50 176 12 167Z"), Fill = Gradient((band[0], 0), (band[1], 1)) });

        // The unit label sits on the band at y 148; unearned badges draw it at 0.7 alpha.
        cvs.Children.Add(At(new TextBlock
        {
            Text = StopWords.BadgeUnit(days),
            FontSize = 17,
            FontFamily = (FontFamily)Application.Current.Resources["SXTextBlackFont"],
            FontWeight = Microsoft.UI.Text.FontWeights.Black,
            Foreground = JourneyColors.P(sets[7], earned ? 1 : 0.7),
            Width = 168,
            TextAlignment = TextAlignment.Center,
            // 0.12em, in thousandths.
            CharacterSpacing = 120
        }, 0, 148));
        // Width follows the 168:216 field: size 216 gives 168, size 108 gives 84.
        return Scaled(cvs, 168, 216, size * 168.0 / 216, size);
    }

    /// <summary>
    /// Each point is scaled by k about 84,102 and then moved down by dy. Example: at k 0.8 the top
    /// point 84,10 becomes 84,28.4.
    /// </summary>
    private static string Shield(double k, double dy = 0)
    {
        // Invariant culture keeps "." as the decimal mark; at most three decimals are written.
        string P(double x, double y) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{84 + (x - 84) * k:0.###},{102 + (y - 102) * k + dy:0.###}");
        return $"M{P(84, 10)} C{P(106, 10)} {P(130, 18)} {P(150, 25)} C{P(155.3, 27)} {P(158, 31)} {P(158, 37)} L{P(157, 98)} " +
            $"C{P(155, 146)} {P(128, 182)} {P(84, 207)} C{P(40, 182)} {P(13, 146)} {P(11, 98)} L{P(10, 37)} " +
            $"C{P(10, 31)} {P(12.7, 27)} {P(18, 25)} C{P(38, 18)} {P(62, 10)} {P(84, 10)} Z";
    }

    /// <summary>A top-to-bottom gradient through opaque colour stops.</summary>
    internal static LinearGradientBrush Gradient(params (uint rgb, double at)[] stops)
    {
        // With relative mapping, 0 is the shape's top edge and 1 its bottom; stops are added in
        // the given order at full alpha.
        var b = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1)
        };
        foreach (var (rgb, at) in stops)
        {
            b.GradientStops.Add(new GradientStop { Color = JourneyColors.C(rgb, 1), Offset = at });
        }
        return b;
    }

    /// <summary>A lip-and-face press target: the base sits `depth` behind the face
    /// and the face sinks into it while pressed.</summary>
    public sealed class Lip : Grid
    {
        /// <summary>
        /// The face sits above the lip and is the element that moves.
        /// </summary>
        private readonly Border _face;
        private readonly double _depth;
        /// <summary>
        /// One transform shared with the face; Press only writes its Y.
        /// </summary>
        private readonly TranslateTransform _sink = new();

        public Lip(double width, double height, double radius, Brush face, Brush lip,
            double depth = 4, Brush? border = null, double borderWidth = 2, UIElement? content = null)
        {
            // A NaN height leaves the Grid to size from its content; otherwise the total grows by
            // depth to hold the lip.
            _depth = depth;
            Width = width;
            if (!double.IsNaN(height))
            {
                Height = height + depth;
            }
            // The lip fills from depth down to the bottom. Example: height 48 and depth 4 give a
            // 52 tall grid, face over 0 to 48, lip over 4 to 52, so a 4-unit strip shows below the
            // face.
            Children.Add(new Border
            {
                CornerRadius = new CornerRadius(radius),
                Background = lip,
                Margin = new Thickness(0, depth, 0, 0)
            });
            _face = new Border
            {
                CornerRadius = new CornerRadius(radius),
                Background = face,
                Margin = new Thickness(0, 0, 0, depth),
                BorderBrush = border,
                BorderThickness = new Thickness(border is null ? 0 : borderWidth),
                RenderTransform = _sink,
                Child = content
            };
            // Added after the lip so the face draws on top of it.
            Children.Add(_face);
        }

        /// <summary>
        /// Exposed so callers can change the face's content, background or border after
        /// construction.
        /// </summary>
        public Border Face => _face;

        /// <summary>
        /// Pressing moves the face down by depth to cover the lip strip; it matches the
        /// Action&lt;bool&gt; that Pressable takes as press.
        /// </summary>
        public void Press(bool down) => _sink.Y = down ? _depth : 0;
    }
}
