/*
 * TrayIcon keeps one icon on the notification area, turning a stage number and tone into a picture
 * and a window's messages into events. ShowAsync asks MakeIconAsync for a new icon handle, swaps
 * it in and calls Put, which adds or updates the tray entry. If the tray refuses, Put retries once
 * a second on the current thread's DispatcherQueue. Handle receives the hidden window's messages
 * and raises the matching event. _wanted, _making and _drawn settle overlapping ShowAsync calls,
 * _added and _put spare repeated tray calls, and _gone makes every later step do nothing once
 * Dispose has run.
 */
using CalneTo.Core.Languages;
using CalneTo.Core.Tray;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace CalneTo.App.Tray;

/// <summary>The tray icon wearing the current stage, with a left click
/// (opens the app) and a right click (opens the menu).</summary>
internal sealed class TrayIcon : IDisposable
{
    public event Action? Clicked;
    public event Action? OpenAsked;
    public event Action? QuitAsked;
    /// <summary>
    /// Raised with true when a command's w equals TrayNative.Program, and with false for any other
    /// command that is neither Remove nor a page.
    /// </summary>
    public event Action<bool /*program*/>? ShowAsked;
    public event Action? RemoveAsked;
    public event Action<string /*page*/>? PageAsked;

    /// <summary>
    /// The ids passed to TrayNative.Menu and matched against its result; any other result raises no
    /// event.
    /// </summary>
    private const int OpenItem = 1, QuitItem = 2;

    private readonly nint _window;
    private nint _icon;
    /// <summary>
    /// The stage and tone that _icon was drawn from.
    /// </summary>
    private (int, TrayTone)? _drawn;
    private bool _added;
    /// <summary>
    /// _wanted is the latest request; _making is the request being drawn now, or null when none is.
    /// </summary>
    private (int, TrayTone)? _wanted;
    private (int, TrayTone)? _making;
    private bool _gone;
    private bool _retrying;
    /// <summary>
    /// The icon handle and tip the tray last accepted; Put compares against it to skip a call that
    /// would change nothing.
    /// </summary>
    private (nint, string)? _put;
    private string _tip = "CalneTo";

    public TrayIcon()
    {
        _window = TrayNative.MakeWindow(Handle);
    }

    /// <summary>The hidden window that owns the icon.</summary>
    public nint Window => _window;

    /// <summary>
    /// Shows a stage and its tone. The latest request wins: while one is being
    /// drawn another may ask for something else, and the one drawn last is the
    /// one that ends up on the tray.
    /// </summary>
    public async Task ShowAsync(int stage, TrayTone tone, string tip)
    {
        _tip = tip;
        _wanted = (stage, tone);
        // Example: A is requested, then B while A draws, then A again. The third call finds A in
        // _making, so it only refreshes the tip. A's draw ends with _wanted still A, so A goes up,
        // and B's draw is freed when it ends.
        if (_drawn != _wanted && _making != _wanted)
        {
            _making = (stage, tone);
            var icon = await MakeIconAsync(stage, tone);
            _making = null;
            // A zero handle means MakeIconAsync failed.
            if (icon != 0 && _wanted == (stage, tone) && !_gone)
            {
                var old = _icon;
                _icon = icon;
                _drawn = (stage, tone);
                Put();
                // The old handle is freed only after Put has handed the tray the new one.
                TrayNative.FreeIcon(old);
                return;
            }
            TrayNative.FreeIcon(icon);
            // A newer request owns the tray now, so this one stops without putting anything. A
            // failed draw that is still wanted falls through and puts the existing icon with the
            // new tip.
            if (_wanted != (stage, tone)) return;
        }
        Put();
    }

    /// <summary>Puts the drawn icon on the tray, and keeps trying until it is
    /// there. A launch agent started at logon usually asks before Windows has
    /// built its tray, so the first attempt fails and nothing else changes the
    /// icon: the app ran, but showed itself nowhere. The retry is what makes it
    /// the moment the taskbar is ready rather than the moment the app started.</summary>
    private void Put()
    {
        if (_window == 0 || _icon == 0 || _gone) return;
        if (_added && _put == (_icon, _tip)) return;
        // When the entry is believed present, Modify is tried first and Add is the fallback.
        // Otherwise Add comes first, and Modify covers an entry the tray already holds.
        bool done = _added ? TrayNative.Modify(_window, _icon, _tip) || TrayNative.Add(_window, _icon, _tip)
                           : TrayNative.Add(_window, _icon, _tip) || TrayNative.Modify(_window, _icon, _tip);
        _added |= done;
        if (done) _put = (_icon, _tip);              // only into a tray that took it may this be filed away
        // _retrying keeps at most one timer pending.
        if (done || _retrying) return;
        _retrying = true;
        var dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        var timer = dispatcher?.CreateTimer();       // the window's own queue, the thread the tray was made on
        // On a thread without a DispatcherQueue no retry is scheduled.
        if (timer == null) return;
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => { _retrying = false; Put(); };
        timer.Start();
    }

    private bool Handle(uint message, nint w, nint l)
    {
        if (message == TrayNative.CallbackMessage)
        {
            // The event code is in the low word of l.
            var ev = (uint)(l & 0xFFFF);
            if (ev == WM.CONTEXTMENU)
            {
                switch (TrayNative.Menu(_window, (OpenItem, Lang.T("Open CalneTo")), (QuitItem, Lang.T("Quit CalneTo"))))
                {
                    case OpenItem: OpenAsked?.Invoke(); break;
                    case QuitItem: QuitAsked?.Invoke(); break;
                }
                return true;
            }
            if (ev == 0x0400 /*NIN_SELECT*/ || ev == 0x0401 /*NIN_KEYSELECT*/)
            {
                Clicked?.Invoke();
                return true;
            }
            // Other tray callback events are consumed without raising anything.
            return true;
        }
        switch (message)
        {
            case TrayNative.CommandMessage:
                if (w == TrayNative.Remove) RemoveAsked?.Invoke();
                else if (TrayNative.PageOf(w) is { } page) PageAsked?.Invoke(page);
                else ShowAsked?.Invoke(w == TrayNative.Program);
                return true;
            case WM.CLOSE:                       // the window is never shown, so this is the quit's own
                QuitAsked?.Invoke();
                return true;
        }
        // The zero check stops a zero TaskbarCreated value from matching message 0.
        if (message == TrayNative.TaskbarCreated && TrayNative.TaskbarCreated != 0)
        {
            _added = false;                       // the tray has been rebuilt, ours is gone with it
            Put();
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        // A second call returns here.
        if (_gone) return;
        _gone = true;
        // The tray entry is deleted before its owning window is destroyed.
        if (_added) TrayNative.Delete(_window);
        _added = false;
        TrayNative.Destroy(_window);
        TrayNative.FreeIcon(_icon);
        _icon = 0;
    }

    // ------------------------------------------------------------------
    // Scales the stage's picture down to the tray's icon size, centred,
    // and applies the requested tone before turning it into an icon.
    // ------------------------------------------------------------------
    private static async Task<nint> MakeIconAsync(int stage, TrayTone tone)
    {
        try
        {
            var size = TrayNative.IconSize();
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Ember",
                                    $"EmberStage{Math.Clamp(stage, 0, 8)}.png");
            using var file = File.OpenRead(path);
            var decoder = await BitmapDecoder.CreateAsync(file.AsRandomAccessStream());

            // Example: size 32 and a 256×128 picture give scale 0.125, so w is 32 and h is 16,
            // then left is 0 and top is 8.
            var scale = (double)size / Math.Max(decoder.PixelWidth, decoder.PixelHeight);
            var w = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale));
            var h = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale));
            var transform = new BitmapTransform
            {
                ScaledWidth = w,
                ScaledHeight = h,
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            var pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform,
                ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

            var scaled = pixels.DetachPixelData();
            // The new array starts all zero, so whatever the scaled picture does not cover stays
            // transparent.
            var bgra = new byte[size * size * 4];
            var left = (size - (int)w) / 2;
            var top = (size - (int)h) / 2;
            for (int y = 0; y < h; y++)
                Array.Copy(scaled, y * (int)w * 4, bgra, ((top + y) * size + left) * 4, (int)w * 4);

            if (tone == TrayTone.Quiet) Grey(bgra);
            if (tone == TrayTone.Problem) Dot(bgra, size);
            return TrayNative.MakeIcon(bgra, size);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            return 0;                             // no picture, the tray keeps what it has
        }
    }

    /// <summary>A red dot in a white ring, drawn over the lower right corner.</summary>
    static void Dot(byte[] bgra, int size)
    {
        // Example: size 32 gives radius 7.04, ring 2 and edge 24.46, so the dot's centre sits
        // about half a pixel plus one radius in from the corner.
        var radius = size * .22;
        var ring = Math.Max(1, size / 16.0);
        var edge = size - radius - .5;
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            var distance = Math.Sqrt((x - edge) * (x - edge) + (y - edge) * (y - edge));
            if (distance > radius + .5) continue;

            // Pixels within ring of the rim are white; nearer the centre they take the red fill (B
            // 95, G 90, R 255).
            var onDotB = distance > radius - ring ? 255.0 : 95;
            var onDotG = distance > radius - ring ? 255.0 : 90;
            var onDotR = distance > radius - ring ? 255.0 : 255;

            // Antialiased against the picture under it, as the icon's own edge is.
            var cover = Math.Clamp(radius + .5 - distance, 0, 1);
            // The picture's own alpha counts only in the share the dot leaves uncovered, which
            // lays the dot over the picture with straight alpha.
            var below = bgra[(y * size + x) * 4 + 3] / 255.0 * (1 - cover);
            var alpha = cover + below;
            // Zero alpha would divide by zero below, so such pixels are left as they are.
            if (alpha <= 0) continue;
            bgra[(y * size + x) * 4] = (byte)Math.Round((onDotB * cover + bgra[(y * size + x) * 4] * below) / alpha);
            bgra[(y * size + x) * 4 + 1] = (byte)Math.Round((onDotG * cover + bgra[(y * size + x) * 4 + 1] * below) / alpha);
            bgra[(y * size + x) * 4 + 2] = (byte)Math.Round((onDotR * cover + bgra[(y * size + x) * 4 + 2] * below) / alpha);
            bgra[(y * size + x) * 4 + 3] = (byte)Math.Round(alpha * 255);
        }
    }

    /// <summary>Greys the art in place.</summary>
    static void Grey(byte[] bgra)
    {
        for (int i = 0; i < bgra.Length; i += 4)
        {
            // Rec. 601 luma in BGRA order.
            var luma = (byte)Math.Round(bgra[i] * .114 + bgra[i + 1] * .587 + bgra[i + 2] * .299);
            bgra[i] = bgra[i + 1] = bgra[i + 2] = luma;
            // Alpha is scaled to 80%, so a fully opaque 255 becomes 204.
            bgra[i + 3] = (byte)(bgra[i + 3] * .8);    // and fainter
        }
    }
}
