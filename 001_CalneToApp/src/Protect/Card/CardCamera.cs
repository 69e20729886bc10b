/*
 * Lists enabled video cameras, opens one through MediaCapture with a colour frame reader and a
 * preview on the same frame source, and turns sampled frames into packed grey bytes for the card
 * scanner. StartAsync and StopAsync take turns on one gate, and a shared generation counter lets a
 * stop that was asked for during a start undo that start once its setup is done. Frames arrive on
 * the capture thread, where a counter picks which ones to read and a flag allows only one
 * read-and-scan at a time. The scan runs on the thread pool and reports through Looked, and Grey
 * is also used for still pictures.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using CalneTo.Core.Protect;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace CalneTo.App.Protect.Card;

/// <summary>
/// ICardFrames over the Windows camera. A MediaFrameReader hands over the frames, which are read
/// as grey and passed to the scanner; the MediaPlayerElement behind Preview shows the same frame
/// source. The arrival callback runs on an arbitrary thread, so it keeps only the frames the
/// scanner wants and getting its result back to the UI thread is the caller's problem.
/// </summary>
internal sealed class CardCamera : ICardFrames
{
    /// <summary>
    /// Held for the whole of StartAsync and StopAsync, so setup and teardown of the fields below
    /// never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private MediaSource? _source;
    private MediaPlayerElement? _preview;
    /// <summary>
    /// Count of arrived frames; its value before the increment is the zero-based frame number
    /// handed to CardScanner.Looks.
    /// </summary>
    private long _frames;
    /// <summary>
    /// 1 while a frame is being read or scanned, 0 otherwise; OnFrame claims it by compare-exchange
    /// and it is cleared when the scan task ends or the frame gave no grey.
    /// </summary>
    private int _reading;
    /// <summary>
    /// Raised by every start and every stop, so a start that finds it changed after its setup knows
    /// a stop came in and undoes itself.
    /// </summary>
    private int _generation;

    public event Action<LookedFrame>? Looked;
    public event Action? Failed;

    /// <summary>
    /// What goes in the column. Nothing before Start and nothing after Stop: this is the
    /// hardware's picture and it is only there while it is the hardware being asked.
    /// </summary>
    public UIElement? Preview => _preview;

    /// <summary>
    /// Forwards a capture failure with no details, on whichever thread MediaCapture raises it; the
    /// session is not released here.
    /// </summary>
    private void OnFailed(MediaCapture sender, MediaCaptureFailedEventArgs args) => Failed?.Invoke();

    /// <summary>
    /// The video capture cameras there are. Cameras that are plugged in but disabled are left
    /// out: a camera that is off cannot be picked.
    /// </summary>
    public async Task<IReadOnlyList<CameraInfo>> CamerasAsync()
    {
        try
        {
            var found = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            var cameras = new List<CameraInfo>();
            // Disabled devices are dropped; the third CameraInfo value is true unless the device
            // reports that it sits on the front panel, so a camera with no enclosure information
            // counts as not front.
            cameras.AddRange(found.Where(d => d.IsEnabled)
                .Select(d => new CameraInfo(d.Id, d.Name,
                    d.EnclosureLocation is null || d.EnclosureLocation.Panel != Windows.Devices.Enumeration.Panel.Front)));
            return cameras;
        }
        // The enumeration can throw, for instance when a camera's driver is a stub. No cameras is
        // then the answer, and the panel says there is no camera, rather than taking the scan page down.
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException) { return Array.Empty<CameraInfo>(); }
    }

    /// <summary>
    /// Opens the camera, reads its colour frames and shows the same frame source as the preview.
    /// Whatever was set up is released again when a step fails or a stop came in between.
    /// </summary>
    public async Task<CameraStart> StartAsync(CameraInfo camera)
    {
        await _gate.WaitAsync();
        try
        {
            // Taken inside the gate, so before the check further down only a StopAsync can change
            // the counter, because it increments before it waits for the gate.
            var generation = Interlocked.Increment(ref _generation);
            try
            {
                _capture = new MediaCapture();
                _capture.Failed += OnFailed;
                await _capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = camera.Id,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                });
            }
            // A camera that cannot be opened ends the start, not the page.
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException or NullReferenceException)
            {
                // Release covers this and what was established further down, however far it got.
                return Release(CameraStart.Busy);
            }

            // Colour sources only, preferring a preview stream, then a record stream, then any
            // other; OrderBy is stable, so among sources of the same kind the first one the
            // capture lists wins.
            var source = _capture.FrameSources.Values
                .Where(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
                .OrderBy(s => s.Info.MediaStreamType == MediaStreamType.VideoPreview ? 0
                    : s.Info.MediaStreamType == MediaStreamType.VideoRecord ? 1 : 2)
                .FirstOrDefault();
            if (source is null)
            {
                return Release(CameraStart.NoCamera);
            }

            try
            {
                // Frames are asked for as BGRA, which Grey converts to grey; a reader that does
                // not report Success is released just like one that threw.
                _reader = await _capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
                var status = await _reader.StartAsync();
                if (status != MediaFrameReaderStartStatus.Success)
                {
                    return Release(CameraStart.NoCamera);
                }
            }
            catch (COMException)
            {
                return Release(CameraStart.NoCamera);
            }

            // The preview plays from the same frame source the reader reads, so what is shown is
            // the stream being scanned.
            _source = MediaSource.CreateFromMediaFrameSource(source);
            _preview = new MediaPlayerElement { AutoPlay = true, Source = _source };
            // The handler is attached only after the preview exists, and only then is the
            // generation checked: a stop that came in meanwhile detaches it, stops the reader and
            // releases everything, and the start reports Busy.
            _reader.FrameArrived += OnFrame;
            if (generation != _generation)
            {
                _reader.FrameArrived -= OnFrame;
                await _reader.StopAsync();
                return Release(CameraStart.Busy);
            }

            return CameraStart.Started;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Unhooks frames, detaches the preview, disposes reader, frame source and capture, then clears
    /// every field so Preview becomes null; it returns its argument so each exit of StartAsync is a
    /// single return. It does not stop a running reader, so StopAsync and the generation branch do
    /// that first.
    /// </summary>
    private CameraStart Release(CameraStart said)
    {
        if (_reader is not null)
            _reader.FrameArrived -= OnFrame;
        if (_preview is not null)
            _preview.Source = null;
        // Swallowed here rather than by the callers: all three are the same thing, a session the
        // machine has already taken away and an object disposed twice by the two sides of a race.
        static void NoPipeline(Action a) { try { a(); } catch (Exception ex) when (ex is COMException or ObjectDisposedException or InvalidOperationException) { } }
        NoPipeline(() => _reader?.Dispose());
        NoPipeline(() => _source?.Dispose());
        NoPipeline(() => _capture?.Dispose());
        _reader = null;
        _source = null;
        _capture = null;
        _preview = null;
        return said;
    }

    public async Task StopAsync()
    {
        // Incremented before waiting, so a start that is still setting up sees the change at its
        // generation check and releases itself; this stop then finds nothing left and its Release
        // only clears nulls.
        Interlocked.Increment(ref _generation);
        // A start only releases the gate once it is done, so stopping waits for it and then
        // tears down whatever it left running.
        await _gate.WaitAsync();
        try
        {
            // Unhooked before stopping so no new frame handler starts while the reader winds down;
            // a scan task already running can still raise Looked afterwards.
            if (_reader is not null)
                _reader.FrameArrived -= OnFrame;
            if (_reader is not null)
            {
                try { await _reader.StopAsync(); }
                // A reader the machine has already shut down on its own throws here, and its
                // stopping was the point of the call, which finishes just below regardless.
                catch (Exception ex) when (ex is COMException or ObjectDisposedException or InvalidOperationException) { }
            }
            Release(CameraStart.Busy);
        }
        finally { _gate.Release(); }
    }

    /// <remarks>
    /// Only the frames the scanner asks for are read, and only one at a time: a frame that
    /// arrives while the previous one is still being read is skipped.
    /// </remarks>
    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Frames are numbered from 0, and the counter moves on for every arrival, including the
        // frames that are skipped.
        if (!CardScanner.Looks(Interlocked.Increment(ref _frames) - 1)) return;
        // Claims the reading flag; while an earlier frame is still being read or scanned, this one
        // is dropped rather than queued.
        if (Interlocked.CompareExchange(ref _reading, 1, 0) != 0) return;

        byte[]? gray = null;
        var width = 0;
        var height = 0;
        try
        {
            // Takes the newest frame, not necessarily the one that raised the event, and disposes
            // it once the grey copy exists; no frame or no software bitmap leaves gray null.
            using var frame = sender.TryAcquireLatestFrame();
            if (frame?.VideoMediaFrame?.SoftwareBitmap is { } bitmap)
                (gray, width, height) = Grey(bitmap);
        }
        // The frame is the camera's and some machines hand back one that never arrived.
        catch (Exception ex) when (ex is COMException or ObjectDisposedException or InvalidOperationException or ArgumentException) { gray = null; }

        // Nothing to scan, so the flag is freed here; otherwise the scan task frees it.
        if (gray is null)
        {
            Volatile.Write(ref _reading, 0);
            return;
        }

        // Off the capture thread, so the next frame is not held up by the scan.
        Task.Run(() =>
        {
            try
            {
                // The grey bytes are packed, so the row stride passed for luma equals the width.
                var luma = CardLuma.Mean(gray, width, height, width);
                Looked?.Invoke(new LookedFrame(luma, CardCode.Read(gray, width, height)));
            }
            finally { Volatile.Write(ref _reading, 0); }
        });
    }

    /// <summary>
    /// A frame out as one byte of grey per pixel with no padding, or none when the camera
    /// hands back something this cannot read. Grey and NV12 frames are taken as they are, since
    /// the first plane of NV12 is its luma; anything else is converted. The plane's stride is
    /// checked before the copy because it is what an untrusted capture driver is least likely
    /// to get right.
    /// </summary>
    internal static (byte[]? Gray, int Width, int Height) Grey(SoftwareBitmap bitmap)
    {
        // Holds only a bitmap this method made by converting, so the caller's bitmap is never
        // disposed here.
        SoftwareBitmap? converted = null;
        try
        {
            bool usable = bitmap.BitmapPixelFormat is BitmapPixelFormat.Gray8 or BitmapPixelFormat.Nv12;
            // Gray8 and NV12 are read in place because both begin with a full-size 8-bit plane;
            // any other format, such as BGRA from the reader, is converted to Gray8 first.
            var grey = usable ? bitmap : converted = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Gray8);

            var width = grey.PixelWidth;
            var height = grey.PixelHeight;
            int stride;
            using (var access = grey.LockBuffer(BitmapBufferAccessMode.Read))
            {
                var plane = access.GetPlaneDescription(0);
                stride = plane.Stride;
                // The first plane must start at offset 0 and have rows at least as many bytes as
                // there are pixels across, or the copy below could not be cut into rows.
                if (plane.StartIndex != 0 || stride < width) return (null, 0, 0);
            }

            // Room for twice the first plane, which also covers an NV12 chroma plane of half the
            // luma's size; for a 640x480 NV12 frame with stride 640 that is 614,400 bytes against
            // the bitmap's 460,800.
            var buffer = new Windows.Storage.Streams.Buffer((uint)(stride * height * 2));
            grey.CopyToBuffer(buffer);
            var bytes = buffer.ToArray();
            // A copy shorter than the first plane's rows is rejected rather than read past its
            // end.
            if (bytes.Length < stride * height) return (null, 0, 0);

            // Without padding the rows are already packed and at most the tail is cut off;
            // otherwise each row is copied without its padding.
            if (stride == width)
                return (bytes.Length == width * height ? bytes : bytes[..(width * height)], width, height);
            // Padded rows: with width 640 and stride 704 over 480 rows, row i is read from offset
            // i*704 and written at i*640, giving 307,200 bytes out of at least 337,920.
            var packed = new byte[width * height];
            for (var i = 0; i < height; i++) Array.Copy(bytes, i * stride, packed, i * width, width);
            return (packed, width, height);
        }
        finally { converted?.Dispose(); }
    }
}
