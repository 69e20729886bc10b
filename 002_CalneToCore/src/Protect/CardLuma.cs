/*
 * Turns an 8-bit luma plane into one mean brightness, sampling a 16×16 grid, and compares that
 * mean with a fixed dark line. CardScanner.Frame takes the mean and asks IsDark each frame.
 */
namespace CalneTo.Core.Protect;

/// <summary>
///     How bright a camera frame is, as one number on a scale of 0 to 255.
/// </summary>
/// <remarks>
///     Read from the Y plane, which every webcam delivers with its colour — so nothing
///     depends on which colour format a camera happens to use. Pure, so it is tested
///     away from any camera. Sampled every 16th pixel both ways: a lens is dark or it
///     isn't, and reading every pixel of a 720p frame thirty times a second isn't needed for that.
/// </remarks>
public static class CardLuma
{
    /// <summary>A mean below this reads as a covered or absent lens, not as a room.</summary>
    public const double DarkLine = 42.0;

    public static bool IsDark(double mean)
    {
        // Strictly below: a mean of exactly 42 is not dark.
        return mean < DarkLine;
    }

    /// <summary>Mean of <paramref name="plane" />, which holds one byte per pixel.</summary>
    /// <param name="stride">Bytes per row, at least <paramref name="width" />.</param>
    /// <returns>
    ///     A frame that cannot be measured reads as bright, so a camera that has stopped
    ///     feeding is never mistaken for one that is covered.
    /// </returns>
    public static double Mean(ReadOnlySpan<byte> plane, int width, int height, int stride)
    {
        // Sizes that cannot describe a frame give 255, the bright end, so they never count as
        // dark.
        if (width <= 0 || height <= 0 || stride < width) return 255.0;

        long sum = 0;
        long count = 0;

        for (int y = 0; y < height; y += 16)
        {
            int row = y * stride;
            // A buffer shorter than the rows claim ends the scan at the last whole row. If even
            // the first row is missing, count stays 0 and the result is 255.
            if (row + width > plane.Length) break;
            for (int x = 0; x < width; x += 16)
            {
                // For 1280×720, x takes 0…1264 (80 samples) and y takes 0…704 (45 rows), 3600
                // bytes in all; a long sum cannot overflow here.
                sum += plane[row + x];
                count++;
            }
        }

        return count == 0 ? 255.0 : (double)sum / count;
    }
}
