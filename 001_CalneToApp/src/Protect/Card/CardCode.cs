/*
 * turns a payload into a square grid of dark modules with the quiet zone cut off, paints that grid
 * as one byte per pixel (black 0x00 on white 0xFF), and gets text back from such a gray buffer
 * through zxing. ReadPicture is the entry for pictures of unknown size: it tries the picture
 * whole, then box-averaged copies at each of PictureSides, then one enlarged copy when the picture
 * is small, and stops at the first text found. Every buffer is row-major with width times height
 * bytes, and the methods share no state.
 */
using System;
using QRCoder;
using ZXing;
using ZXing.Common;

namespace CalneTo.App.Protect.Card;

/// <summary>
/// builds a card's qr modules and gray raster, and reads a qr back out of a gray picture.
/// </summary>
public static class CardCode
{
    /// <summary>
    /// the longer sides a large picture is shrunk to before a read: 2048 first, then 1024.
    /// </summary>
    public static readonly int[] PictureSides = [2048, 1024];

    /// <summary>
    /// a picture whose longer side is under this many pixels is grown by a whole factor
    /// past it for one last read.
    /// </summary>
    private const int GrowBelow = 400;

    /// <summary>
    /// the dark modules of the qr for the payload at level h, without the four-module
    /// quiet zone around it.
    /// </summary>
    public static bool[,] Modules(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.H, false, false, QRCodeGenerator.EciMode.Default, -1);
        var matrix = data.ModuleMatrix;
        // the module matrix carries a four-module quiet zone on every side, so it is 8 wider than
        // the code itself: a 21-module code comes as 29 rows, and n is 21.
        var n = matrix.Count - 8;
        var modules = new bool[n, n];
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                // the offset of 4 skips the top and left quiet zone; the result is indexed [row,
                // column].
                modules[y, x] = matrix[y + 4][x + 4];
            }
        }
        return modules;
    }

    /// <summary>
    /// the modules drawn as gray bytes, scale pixels per module, with a light quiet zone
    /// of the given width around them.
    /// </summary>
    public static (byte[] Gray, int Width, int Height) Raster(bool[,] modules, int scale, int quiet = 4)
    {
        var n = modules.GetLength(0);
        // every side is padded by quiet modules on both ends, e.g. n 21, quiet 4, scale 10 gives
        // (21 + 8) * 10 = 290 pixels square.
        var side = (n + (2 * quiet)) * scale;
        var gray = new byte[side * side];
        // the whole raster starts light, so only dark modules need painting and the quiet zone
        // stays white.
        Array.Fill(gray, (byte)0xFF);
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                if (!modules[y, x])
                {
                    continue;
                }
                for (var dy = 0; dy < scale; dy++)
                {
                    // start of pixel row ((y + quiet) * scale + dy) plus the module's left edge;
                    // with quiet 4, scale 10 and side 290, module (0,0) at dy 0 starts at 40 * 290
                    // + 40 = 11640, and the fill below covers scale bytes from there.
                    var row = (((y + quiet) * scale) + dy) * side + ((x + quiet) * scale);
                    Array.Fill(gray, (byte)0x00, row, scale);
                }
            }
        }
        return (gray, side, side);
    }

    /// <summary>
    /// the first qr zxing finds, or null: searched hard, inverted and rotated too.
    /// </summary>
    public static string? Read(byte[] gray, int width, int height)
    {
        // a buffer shorter than width times height, or a side of zero or less, gives null before
        // zxing sees it; the product is taken as long so large sides cannot overflow, and extra
        // trailing bytes are allowed.
        if (width <= 0 || height <= 0 || gray.Length < (long)width * height)
        {
            return null;
        }
        // TryInverted lets light-on-dark codes read, and PureBarcode false lets the code sit
        // anywhere in a larger picture rather than fill it.
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                PossibleFormats = [BarcodeFormat.QR_CODE],
                TryHarder = true,
                TryInverted = true,
                PureBarcode = false,
            },
        };
        try
        {
            // Decode gives null when no code is found, and ?. carries that null through as the
            // result.
            return reader.Decode(new RGBLuminanceSource(gray, width, height, RGBLuminanceSource.BitmapFormat.Gray8))?.Text;
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// a qr out of a picture of any size: read whole where it fits a picture side, shrunk
    /// to each side where it is larger, and grown once more where it is small.
    /// </summary>
    public static string? ReadPicture(byte[] gray, int width, int height)
    {
        // only the longer side is compared with the picture sides, so a 3000 by 100 picture counts
        // as 3000 long.
        var length = Math.Max(width, height);
        if (length <= 0 || gray.Length < (long)width * height)
        {
            return null;
        }
        // the whole picture fits both 2048 and 1024 when it is 1024 or less, and this flag keeps
        // it from being read twice.
        var readWhole = false;
        // traced: 3000 long is shrunk to 2048 then to 1024; 1500 is read whole, then shrunk to
        // 1024; 800 is read whole once and nothing is shrunk.
        foreach (var side in PictureSides)
        {
            if (length <= side)
            {
                if (!readWhole)
                {
                    readWhole = true;
                    if (Read(gray, width, height) is { } whole)
                    {
                        return whole;
                    }
                }
            }
            else
            {
                var (shrunk, shrunkWidth, shrunkHeight) = Shrink(gray, width, height, side);
                if (Read(shrunk, shrunkWidth, shrunkHeight) is { } read)
                {
                    return read;
                }
            }
        }
        if (length < GrowBelow)
        {
            // a ceiling division, so the grown longer side reaches at least 400: 150 gives (400 +
            // 149) / 150 = 3 and 450 pixels, 200 gives 2 and exactly 400.
            var factor = (GrowBelow + length - 1) / length;
            var (grown, grownWidth, grownHeight) = Grow(gray, width, height, factor);
            if (Read(grown, grownWidth, grownHeight) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    // every pixel repeated factor times in both directions.
    private static (byte[] Gray, int Width, int Height) Grow(byte[] gray, int width, int height, int factor)
    {
        var grownWidth = width * factor;
        var grownHeight = height * factor;
        var grown = new byte[grownWidth * grownHeight];
        for (var y = 0; y < grownHeight; y++)
        {
            // nearest-neighbour: each grown row and column maps back to source row y / factor and
            // column x / factor.
            var source = y / factor * width;
            for (var x = 0; x < grownWidth; x++)
            {
                grown[y * grownWidth + x] = gray[source + x / factor];
            }
        }
        return (grown, grownWidth, grownHeight);
    }

    /// <summary>
    /// the picture box-averaged down until its longer side is the given side; one that
    /// already fits comes back as it is.
    /// </summary>
    public static (byte[] Gray, int Width, int Height) Shrink(byte[] gray, int width, int height, int side)
    {
        // a ratio of 1 or less returns the caller's own array, not a copy.
        var ratio = (double)Math.Max(width, height) / side;
        if (ratio <= 1)
        {
            return (gray, width, height);
        }
        // e.g. 3000 by 2000 to side 2048: ratio about 1.465, width 2048, height round(1365.3) =
        // 1365.
        var shrunkWidth = Math.Max(1, (int)Math.Round(width / ratio));
        var shrunkHeight = Math.Max(1, (int)Math.Round(height / ratio));
        var shrunk = new byte[shrunkWidth * shrunkHeight];
        for (var y = 0; y < shrunkHeight; y++)
        {
            var top = (int)(y * ratio);
            // each output row averages source rows from floor(y * ratio) up to floor((y + 1) *
            // ratio), never fewer than one and never past the last row; with ratio 1.465, row 1
            // takes source row 1 and row 2 takes rows 2 and 3.
            var bottom = Math.Min(height, Math.Max(top + 1, (int)((y + 1) * ratio)));
            for (var x = 0; x < shrunkWidth; x++)
            {
                var left = (int)(x * ratio);
                var right = Math.Min(width, Math.Max(left + 1, (int)((x + 1) * ratio)));
                long sum = 0;
                for (var sy = top; sy < bottom; sy++)
                {
                    var row = sy * width;
                    for (var sx = left; sx < right; sx++)
                    {
                        sum += gray[row + sx];
                    }
                }
                // integer division truncates the mean toward zero.
                shrunk[y * shrunkWidth + x] = (byte)(sum / ((bottom - top) * (right - left)));
            }
        }
        return (shrunk, shrunkWidth, shrunkHeight);
    }
}
