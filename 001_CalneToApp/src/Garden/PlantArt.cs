/*
 * Builds WinUI shapes for plant stages and pots from shared path ops, then turns them into pixels
 * for display. Plant and Pot return unscaled canvases in designer units, and Framed scales them by
 * width over 120 and moves their origin into a fixed-size frame. SheetAsync lays many framed
 * stages onto off-screen sheet canvases at positions chosen by FieldSprites.Pack. It attaches each
 * sheet to the given host panel, renders it once with RenderTargetBitmap and crops one BGRA sprite
 * per request from the result. Stamp, Shrink and Blit composite those sprites into plain BGRA
 * buffers, and Bitmap wraps a buffer as a WriteableBitmap.
 */
using WinColor = global::Windows.UI.Color;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Shapes = Microsoft.UI.Xaml.Shapes;
using WinPoint = global::Windows.Foundation.Point;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using CalneTo.Core.Garden;
using static CalneTo.App.FirstRun.Pieces;

namespace CalneTo.App.Garden;

/// <summary>
/// Plants and pots for the garden, drawn from the path data in
/// <i>CalneTo.Core/Garden/PlantShapes.cs</i>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Coordinates are straight path-data numbers</b> in designer units; the
/// stage is 120 units wide and everything is scaled from there.
/// </para>
/// <para>
/// Stages can also be rendered once into sprites and composited into
/// bitmaps with <see cref="Stamp"/>, <see cref="Shrink"/> and
/// <see cref="Blit"/>.
/// </para>
/// </remarks>
internal static class PlantArt
{
    // Both pots are two-tone ceramics: a face, a shading step and a rim.
    private static readonly (uint Face, uint Shade, uint Rim) Clay = (0xE0855A, 0xF09A6C, 0xC86E45);
    /// <summary>
    /// Pot chooses between these two by its gold flag: Face fills the first pot op, Shade fills the
    /// second, and Rim strokes the third.
    /// </summary>
    private static readonly (uint Face, uint Shade, uint Rim) Gold = (0xF5B82E, 0xFFD25E, 0xD99A16);

    /// <summary>
    /// The colours of the short tag on a pot's front: a light plate with
    /// the ink as type, in the UI's own display face.
    /// </summary>
    private const uint TagFace = 0xFFF4E0;
    public const uint TagInk = 0x7A4A12;

    /// <summary>
    /// Both helpers forward to Hex from FirstRun.Pieces, and Paint builds a new brush on every call
    /// rather than sharing one.
    /// </summary>
    public static WinColor C(uint rgb, double alpha = 1) => Hex(rgb, alpha);
    public static SolidColorBrush Paint(uint rgb, double alpha = 1) => new(C(rgb, alpha));

    /// <summary>
    /// One path op, shifted by (-134, -60) so the path numbers in
    /// <i>CalneTo.Core/Garden/PlantShapes.cs</i> can stay verbatim; only the
    /// coordinate shift lives here.
    /// </summary>
    private static Shapes.Path Shape(PlantShapes.Op op,
        uint? fillOverride = null, uint? strokeOverride = null)
    {
        var geometry = FirstRun.Pieces.Geometry(op.D);
        // The shift sits on the geometry rather than on the shape, which leaves the shape's Canvas
        // position and RenderTransform free for callers such as Framed.
        geometry.Transform = new TranslateTransform
        {
            X = -134, Y = -60,
        };
        var shape = new Shapes.Path
        {
            Data = geometry, Opacity = op.Alpha, IsHitTestVisible = false,
        };
        // An override beats the op's own colour. When both are null, Fill stays unset and the
        // shape draws no fill.
        if ((fillOverride ?? op.Fill) is uint fill)
            shape.Fill = Paint(fill);
        // Width, caps and join are set only when some stroke colour exists, so a fill-only op
        // keeps the Path defaults.
        if ((strokeOverride ?? op.Stroke) is uint stroke)
        {
            shape.Stroke = Paint(stroke);
            shape.StrokeThickness = op.Width;
            // Path defaults are flat-and-miter; round ops ask for round
            // terminals and joins.
            var cap = op.Round ? PenLineCap.Round : PenLineCap.Flat;
            shape.StrokeStartLineCap = shape.StrokeEndLineCap = cap;
            shape.StrokeLineJoin = op.Join ? PenLineJoin.Round : PenLineJoin.Miter;
        }
        return shape;
    }

    /// <summary>
    /// The stage's plant-only drawing, designer units: the stage's ops in
    /// order. No pot.
    /// </summary>
    public static Canvas Plant(PlantStage stage)
    {
        var canvas = new Canvas { IsHitTestVisible = false };
        // Stages holds, per stage, a list of indexes into Ops. Several stages can reuse an op, and
        // children are added in list order, so later ops paint over earlier ones.
        foreach (int p in PlantShapes.Stages[(int)stage])
            canvas.Children.Add(Shape(PlantShapes.Ops[p]));
        return canvas;
    }

    /// <summary>
    /// One pot, designer units. <paramref name="tag"/> is a short word
    /// ("TIP"), printed on a plate on the pot's front face.
    /// </summary>
    public static Canvas Pot(bool gold, string? tag = null)
    {
        // Pot[0..2] index into Ops, and only their colours are replaced; the ops' paths, stroke
        // widths and opacities are kept.
        var (face, shade, rim) = gold ? Gold : Clay;
        var back = new Canvas { IsHitTestVisible = false };
        back.Children.Add(Shape(PlantShapes.Ops[PlantShapes.Pot[0]], fillOverride: face));
        back.Children.Add(Shape(PlantShapes.Ops[PlantShapes.Pot[1]], fillOverride: shade));
        back.Children.Add(Shape(PlantShapes.Ops[PlantShapes.Pot[2]], strokeOverride: rim));

        // Only null skips the tag. An empty string still draws the plate, with an empty text block
        // on it.
        if (tag is not null)
        {
            // The plate sits centred on the pot's front.
            var plate = new Shapes.Rectangle
            {
                Width = 30, Height = 18, RadiusX = 5, RadiusY = 5,
                Fill = Paint(TagFace),
            };
            // A left of −15 and a width of 30 centre the plate on x = 0, which Framed moves to the
            // middle of the frame. A top of 13 and a height of 18 span y = 13 to 31.
            Canvas.SetLeft(plate, -15); Canvas.SetTop(plate, 13);
            back.Children.Add(plate);
            // The text box is centred on the plate, in fixed colours so the
            // theme doesn't change the tag.
            var text = new TextBlock
            {
                Text = tag,
                FontFamily = (FontFamily)global::Microsoft.UI.Xaml.Application.Current.Resources["SXDisplayFont"],
                FontWeight = FontWeights.SemiBold,
                FontSize = tag.Length < 3 ? 15 : 12.5, Foreground = Paint(TagInk),
                Width = 40, TextAlignment = TextAlignment.Center,
                LineHeight = 18, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
            // The 40-unit box at left −20 is centred on x = 0 like the plate, and its 18-unit line
            // from top 12.5 ends at 30.5, inside the plate. Tags shorter than three characters get
            // size 15, and longer ones get 12.5.
            Canvas.SetLeft(text, -20); Canvas.SetTop(text, 12.5);
            back.Children.Add(text);
        }
        return back;
    }

    /// <summary>
    /// A stage framed to <paramref name="width"/>, with the frame height
    /// from <c>PlantStages.FrameHeight</c> so the stages share a baseline.
    /// Hit-testing off and outside the accessibility tree: an ornament.
    /// </summary>
    /// <remarks>
    /// Scale is width over the designer's 120-unit stage, and both the plant
    /// and the pot ride it.
    /// </remarks>
    public static FrameworkElement Framed(PlantStage stage, double width,
        bool pot = true, bool gold = false)
    {
        // For example, width 240 gives scale 2. The inner origin then moves 120 px right, to the
        // frame's centre, and (96 + Height(stage)) × 2 px down.
        double scale = width / 120;
        var frame = new Canvas
        {
            Width = width, Height = PlantStages.FrameHeight(stage, width, pot),
            IsHitTestVisible = false,
        };
        // Centred horizontally, with the baseline dropped by the stage's
        // height.
        var inner = new Canvas
        {
            RenderTransform = new CompositeTransform
            {
                ScaleX = scale, ScaleY = scale,
                TranslateX = 60 * scale,
                TranslateY = (96 + PlantStages.Height(stage)) * scale,
            },
        };
        // The plant goes in first, so the pot, when shown, paints over the plant's lower end.
        inner.Children.Add(Plant(stage));
        if (pot) inner.Children.Add(Pot(gold));
        frame.Children.Add(inner);
        AutomationProperties.SetAccessibilityView(frame, AccessibilityView.Raw);
        return frame;
    }

    /// <summary>
    /// Renders the stages in <paramref name="wanted"/> — widths in physical
    /// px, with <paramref name="scale"/> physical px per WinUI px — without
    /// pots into sheet pages packed by <c>FieldSprites.Pack</c>, then crops
    /// each cell back out. Returns one <see cref="Sprite"/> per want; the
    /// temporary tree is removed before returning. Must run on the UI thread
    /// (RenderTargetBitmap).
    /// </summary>
    /// <remarks>
    /// One <c>RenderTargetBitmap</c> per sheet page (2048 px), each read back
    /// as raw BGRA and cropped. Within <paramref name="wanted"/> a repeat of
    /// the same pose overwrites the earlier one.
    /// </remarks>
    public static async Task<Dictionary<(PlantStage, int), Sprite>> SheetAsync(
        Panel host, IReadOnlyList<(PlantStage Stage, int Width)> wanted, double scale)
    {
        var result = new Dictionary<(PlantStage, int), Sprite>();
        // An empty request returns at once, without touching host.
        if (wanted.Count == 0) return result;

        // Cells come back in the same order as wanted, and each cell's size is physical px. The
        // height is ceil(width × (100 + Height) / 120) + 1; for width 120 and a stage height of 20
        // that is ceil(120) + 1 = 121.
        var (cells, pages) = FieldSprites.Pack(
            wanted.Select(w => (w.Width,
                (int)Math.Ceiling(w.Width * (100.0 + PlantStages.Height(w.Stage)) / 120.0) + 1)).ToList(),
            2048, 2);

        for (int page = 0; page < pages.Count; page++)
        {
            var (pageWidth, pageHeight) = pages[page];
            // The canvas is sized in WinUI px, physical size divided by scale. Its transparent
            // background makes any area without art read back with zero alpha.
            var sheet = new Canvas
            {
                Width = pageWidth / scale, Height = pageHeight / scale,
                IsHitTestVisible = false,
                Background = new SolidColorBrush(Colors.Transparent),
            };
            for (int i = 0; i < wanted.Count; i++)
            {
                if (cells[i].Page != page) continue;
                // Widths are converted back to WinUI px, and pots are left out so that only the
                // plant is baked.
                var art = Framed(wanted[i].Stage, wanted[i].Width / scale, pot: false);
                Canvas.SetLeft(art, cells[i].X / scale);
                Canvas.SetTop(art, cells[i].Y / scale);
                sheet.Children.Add(art);
            }
            // The sheet joins host only for the render. The finally removes it even when layout or
            // rendering throws.
            host.Children.Add(sheet);
            try
            {
                // Layout runs first so the placed children have sizes and positions before they
                // are rendered.
                sheet.UpdateLayout();
                var bitmap = new RenderTargetBitmap();
                await bitmap.RenderAsync(sheet);
                byte[] pixels = (await bitmap.GetPixelsAsync()).ToArray();
                int w = bitmap.PixelWidth, h = bitmap.PixelHeight;
                // The bitmap may not come out exactly at the packed page size, so cell rectangles
                // are rescaled by the real ratio. For example, a 2048-px page rendered 1024 px
                // wide gives unit 0.5, and a cell at X 300 is read from x 150. A zero-sized page
                // falls back to a ratio of 1.
                double unit = pageWidth > 0 ? (double)w / pageWidth : 1;
                double row = pageHeight > 0 ? (double)h / pageHeight : 1;
                for (int i = 0; i < wanted.Count; i++)
                {
                    var c = cells[i];
                    if (c.Page != page) continue;
                    int x = (int)Math.Round(c.X * unit), y = (int)Math.Round(c.Y * row);
                    // Crops are cut at the bitmap's edge. A cell that ends up empty is skipped and
                    // gets no entry in the result.
                    int cw = Math.Min((int)Math.Round(c.Width * unit), w - x);
                    int ch = Math.Min((int)Math.Round(c.Height * row), h - y);
                    if (cw <= 0 || ch <= 0) continue;
                    // Each crop row is contiguous in the source at a stride of w × 4 bytes, so the
                    // cell is copied one row at a time.
                    var crop = new byte[cw * ch * 4];
                    for (int r = 0; r < ch; r++)
                        Buffer.BlockCopy(pixels, ((y + r) * w + x) * 4, crop, r * cw * 4, cw * 4);
                    result[wanted[i]] = new Sprite(cw, ch, crop);
                }
            }
            finally { host.Children.Remove(sheet); }
        }
        return result;
    }

    /// <summary>
    /// One art cell, BGRA straight from the sheet's render.
    /// </summary>
    public sealed record Sprite(int Width, int Height, byte[] Bgra);

    /// <summary>
    /// Copies a sprite into a BGRA buffer at (<paramref name="x"/>,
    /// <paramref name="y"/>), the same shape a <c>WriteableBitmap</c> wears.
    /// </summary>
    public static void Stamp(Sprite sprite, byte[] to, int toWidth, int toHeight, int x, int y)
        => FieldPixels.Stamp(sprite.Bgra, sprite.Width, sprite.Height, to, toWidth, toHeight, x, y);

    /// <summary>
    /// <see cref="Stamp"/> rescaled to width <paramref name="w"/>.
    /// </summary>
    public static void Shrink(Sprite sprite, byte[] to, int toWidth, int toHeight,
        double x, double y, double w)
        => FieldPixels.Shrink(sprite.Bgra, sprite.Width, sprite.Height,
            to, toWidth, toHeight, x, y, w);

    /// <summary>
    /// Composites the sprite, bilinearly scaled to <paramref name="w"/> ×
    /// <paramref name="h"/>, over the destination: source plus destination
    /// times one minus source alpha.
    ///
    /// With <paramref name="clipR"/> above zero, only pixels within that
    /// radius of the destination's centre are drawn.
    /// </summary>
    public static void Blit(Sprite sprite, byte[] to, int toWidth, int toHeight,
        double x, double y, double w, double h, double clipR = 0)
    {
        // A target under half a pixel in either direction draws nothing.
        if (w < 0.5 || h < 0.5) return;
        // Only destination pixels that both fall inside the buffer and overlap the target
        // rectangle are visited.
        int x0 = Math.Max((int)Math.Floor(x), 0), y0 = Math.Max((int)Math.Floor(y), 0);
        int x1 = Math.Min((int)Math.Ceiling(x + w), toWidth);
        int y1 = Math.Min((int)Math.Ceiling(y + h), toHeight);
        // sx and sy are source pixels per destination pixel, so drawing a 100-px sprite at w = 50
        // gives sx = 2.
        double sx = sprite.Width / w, sy = sprite.Height / h;
        // The clip circle is centred on the whole destination buffer, not on the sprite's
        // rectangle.
        double cx = toWidth / 2.0, cy = toHeight / 2.0;
        var px = sprite.Bgra;
        int sw = sprite.Width, sh = sprite.Height;
        for (int py = y0; py < y1; py++)
        {
            // This maps a destination pixel centre to source coordinates. With sy = 2 and y = 0,
            // row py = 0 maps to gy = 0.5 × 2 − 0.5 = 0.5, halfway between source rows 0 and 1,
            // with fy = 0.5.
            double gy = (py + 0.5 - y) * sy - 0.5;
            // Rows more than half a source pixel outside the sprite are skipped. Rows within that
            // margin clamp to the first or last source row.
            if (gy < -0.5 || gy > sh - 0.5) continue;
            int a = (int)Math.Floor(gy);
            double fy = gy - a;
            int ay = Math.Clamp(a, 0, sh - 1), by = Math.Clamp(a + 1, 0, sh - 1);
            for (int ppx = x0; ppx < x1; ppx++)
            {
                if (clipR > 0)
                {
                    double cdx = ppx + .5 - cx, cdy = py + .5 - cy;
                    // Squared distances are compared, so no square root is needed.
                    if (cdx * cdx + cdy * cdy > clipR * clipR) continue;
                }
                double gx = (ppx + 0.5 - x) * sx - 0.5;
                if (gx < -0.5 || gx > sw - 0.5) continue;
                int b = (int)Math.Floor(gx);
                double fx = gx - b;
                int ax = Math.Clamp(b, 0, sw - 1), bx = Math.Clamp(b + 1, 0, sw - 1);
                int i00 = (ay * sw + ax) * 4, i01 = (ay * sw + bx) * 4;
                int i10 = (by * sw + ax) * 4, i11 = (by * sw + bx) * 4;
                double w00 = (1 - fx) * (1 - fy), w01 = fx * (1 - fy);
                double w10 = (1 - fx) * fy, w11 = fx * fy;
                double alpha = px[i00 + 3] * w00 + px[i01 + 3] * w01 + px[i10 + 3] * w10 + px[i11 + 3] * w11;
                // Samples that are almost fully transparent leave the destination pixel untouched.
                if (alpha < 0.5) continue;
                int di = (py * toWidth + ppx) * 4;
                double keep = 1 - alpha / 255.0;
                for (int c = 0; c < 3; c++)
                {
                    double v = px[i00 + c] * w00 + px[i01 + c] * w01
                             + px[i10 + c] * w10 + px[i11 + c] * w11;
                    // Colour is added without being multiplied by alpha, so the sprite is treated
                    // as premultiplied, the form in which RenderTargetBitmap returns its pixels.
                    // The clamp keeps rounding overshoot within byte range before the cast.
                    to[di + c] = (byte)Math.Clamp(v + to[di + c] * keep, 0, 255);
                }
                to[di + 3] = (byte)Math.Clamp(alpha + to[di + 3] * keep, 0, 255);
            }
        }
    }

    /// <summary>
    /// A BGRA buffer on screen as a <c>WriteableBitmap</c>, at least one
    /// pixel each way; extra or missing bytes are cut to the bitmap's size.
    /// </summary>
    public static WriteableBitmap Bitmap(byte[] bgra, int width, int height)
    {
        // A width or height of zero still makes a 1×1 bitmap.
        var bitmap = new WriteableBitmap(Math.Max(width, 1), Math.Max(height, 1));
        using (var stream = bitmap.PixelBuffer.AsStream())
            stream.Write(bgra, 0, Math.Min(bgra.Length, width * height * 4));
        // Invalidate makes the bitmap show the bytes just written to its pixel buffer.
        bitmap.Invalidate();
        return bitmap;
    }
}
