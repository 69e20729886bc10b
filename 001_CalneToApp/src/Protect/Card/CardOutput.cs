/*
 * gets a card out of the window in two ways: PngAsync renders an element into premultiplied BGRA
 * pixels and encodes them as PNG bytes, which SaveAsync writes to a file the user picks, while
 * PrintAsync hands the element itself to the print system as a single page. The picker and the
 * print manager are both bound to the given window handle. Failures of the platform calls are
 * caught and turned into a CardOutputResult of Unavailable, Failed or Cancelled instead of being
 * thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Printing;
using CalneTo.Core.Languages;
using CalneTo.Core.Protect;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace CalneTo.App.Protect.Card;

/// <summary>
/// where a card leaves the window: a png rendered from an element, or out to the printer.
/// </summary>
internal static class CardOutput
{
    /// <summary>
    /// the element rendered at the given scale and encoded as a png, or null when it has no
    /// size or the render fails.
    /// </summary>
    public static async Task<byte[]?> PngAsync(FrameworkElement element, int scale)
    {
        // a layout pass first so ActualWidth and ActualHeight are current; an element that was
        // never measured reports zero and gives null.
        element.UpdateLayout();
        // e.g. a 300 by 200 element at scale 4 renders 1200 by 800 pixels.
        var width = (int)Math.Round(element.ActualWidth * scale);
        var height = (int)Math.Round(element.ActualHeight * scale);
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        try
        {
            var target = new RenderTargetBitmap();
            await target.RenderAsync(element, width, height);
            var pixels = await target.GetPixelsAsync();
            using var stream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // the size comes from the rendered bitmap, so it always matches the pixel buffer
            // handed over.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                (uint)target.PixelWidth, (uint)target.PixelHeight, 96, 96, pixels.ToArray());
            await encoder.FlushAsync();
            var bytes = new byte[stream.Size];
            // the encoder leaves the position at the end of the stream, and reading from there
            // would fill nothing.
            stream.Seek(0);
            await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
            return bytes;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// asks the user where to keep the png and writes it there; a dialog backed out of is
    /// cancelled, not a failure.
    /// </summary>
    public static async Task<CardOutputResult> SaveAsync(IntPtr window, string fileName, byte[] png)
    {
        StorageFile? file;
        try
        {
            var picker = new FileSavePicker { SuggestedFileName = fileName, SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            picker.FileTypeChoices.Add(Lang.T("PNG picture"), [".png"]);
            // a picker in a desktop window has to be given its owner handle before it is shown.
            InitializeWithWindow.Initialize(picker, window);
            file = await picker.PickSaveFileAsync();
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException)
        {
            // a picker that cannot be shown is Unavailable, kept apart from a write that fails,
            // which is Failed.
            return CardOutputResult.Unavailable;
        }
        if (file is null)
        {
            return CardOutputResult.Cancelled;
        }
        try
        {
            await FileIO.WriteBytesAsync(file, png);
            return CardOutputResult.Done;
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException)
        {
            return CardOutputResult.Failed;
        }
    }

    /// <summary>
    /// the page is laid out in the host's tree while the print dialog is open and removed
    /// again afterwards; a job that reports nothing within ten minutes counts as cancelled.
    /// </summary>
    public static async Task<CardOutputResult> PrintAsync(IntPtr window, Panel host, FrameworkElement page,
        string title)
    {
        PrintManager manager;
        try
        {
            if (!PrintManager.IsSupported())
            {
                return CardOutputResult.Unavailable;
            }
            manager = PrintManagerInterop.GetForWindow(window);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
        {
            return CardOutputResult.Unavailable;
        }
        // continuations run asynchronously, so setting the result inside the print task's
        // Completed handler does not run the rest of PrintAsync inline on that callback.
        var done = new TaskCompletionSource<CardOutputResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var document = new PrintDocument();
        IPrintDocumentSource source = document.DocumentSource;
        // always exactly one final page, and the preview and the printed page are the same
        // element.
        document.Paginate += (_, _) => document.SetPreviewPageCount(1, PreviewPageCountType.Final);
        document.GetPreviewPage += (_, e) => document.SetPreviewPage(e.PageNumber, page);
        document.AddPages += (_, _) =>
        {
            document.AddPage(page);
            document.AddPagesComplete();
        };
        // Submitted maps to Done, Failed to Failed and any other completion to Cancelled;
        // TrySetResult makes a second completion, or one after the timeout, do nothing.
        TypedEventHandler<PrintManager, PrintTaskRequestedEventArgs> requested = (_, e) => e.Request.CreatePrintTask(title,
            ask => ask.SetSource(source)).Completed += (_, c) => done.TrySetResult(c.Completion switch
            {
                PrintTaskCompletion.Submitted => CardOutputResult.Done,
                PrintTaskCompletion.Failed => CardOutputResult.Failed,
                _ => CardOutputResult.Cancelled,
            });
        // the page joins the host's tree before the dialog opens so it is laid out when the
        // preview asks for it.
        host.Children.Add(page);
        manager.PrintTaskRequested += requested;
        try
        {
            if (!await PrintManagerInterop.ShowPrintUIForWindowAsync(window))
            {
                return CardOutputResult.Unavailable;
            }
            // whichever ends first wins; after ten minutes the job counts as cancelled even if it
            // completes later.
            var finished = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(10)));
            return finished == done.Task ? done.Task.Result : CardOutputResult.Cancelled;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException
            or UnauthorizedAccessException)
        {
            return CardOutputResult.Unavailable;
        }
        finally
        {
            // runs on every exit, early Unavailable returns included: unsubscribing keeps a later
            // print request on this window from building a task for this page, and the page leaves
            // the host's tree.
            manager.PrintTaskRequested -= requested;
            host.Children.Remove(page);
        }
    }

    /// <summary>
    /// the scale a saved card picture is rendered at.
    /// </summary>
    public const int SaveScale = 4;
}
