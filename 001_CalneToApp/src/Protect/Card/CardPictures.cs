/*
 * Decodes a saved picture, scales it so its longest side is at most 4096 pixels with EXIF rotation
 * applied, and passes the BGRA result to CardCamera.Grey, so pictures reach the scanner in the
 * same packed grey form as camera frames.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using CalneTo.Core.Protect;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Search;

namespace CalneTo.App.Protect.Card;

/// <summary>
/// Still pictures read as grey for the card scan, the same way a camera frame is.
/// </summary>
internal static class CardPictures
{
    /// <summary>
    /// The longest side a picture is scaled down to, since more only costs memory.
    /// </summary>
    private const double Largest = 4096;

    public static async Task<(byte[] Gray, int Width, int Height)?> GreyAsync(StorageFile file)
    {
        try
        {
            using var source = await file.OpenReadAsync();
            var decoder = await BitmapDecoder.CreateAsync(source);
            // The scale comes from the oriented size and never exceeds 1, so small pictures are
            // not enlarged, and Max(1u, ...) stops a zero size from dividing by zero; an 8000x6000
            // picture gets 0.512 and becomes 4096x3072.
            var scale = Math.Min(1.0, Largest / Math.Max(1u, Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight)));
            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
                ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)),
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.DoNotColorManage);
            var (gray, width, height) = CardCamera.Grey(bitmap);
            // A bitmap Grey cannot read gives null, the same answer as a damaged file.
            return gray is null ? null : (gray, width, height);
        }
        // The picture is the user's and some of them are damaged or in a format no codec on the
        // machine reads.
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { return null; }
    }
}
