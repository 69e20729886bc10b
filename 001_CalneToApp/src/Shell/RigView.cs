/*
 * Hosts the mascot's animated body in a locked-down WebView2 page on a virtual host and drives it
 * with JSON web messages. The page first answers "ready", which lets the view send layout
 * ("show"), the scene ("live") and any still requests. It then answers "loaded", which unlocks
 * spin, tricks and full opacity. Show lays the WebView out to the clip of the canvas behind,
 * snapped to device pixels, and passes that canvas's glow ellipses and the backdrop colour to the
 * page. StillAsync asks the page for PNG renders, shares pending requests, and memoises the
 * results in a process-wide capped table. Any failure tears the WebView down for good, shows the
 * native EmberStill picture and releases every waiter with null.
 */
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using CalneTo.App.Shop;
using CalneTo.Core.Journey;
using CalneTo.Core.Kip;
using CalneTo.Core.Languages;
using Windows.Storage.Streams;
using Rect = Windows.Foundation.Rect;
using Path = System.IO.Path;

namespace CalneTo.App.Shell;

/// <summary>Kip-Ember's rendered body, hosted in its own sandboxed WebView2 on a virtual host. The
/// glow ellipses of the canvas behind are handed to the page as layers so it can draw them itself, and
/// <see cref="EmberStill"/>'s native picture stands in when the page can't run.</summary>
public sealed class RigView : Grid
{
    /// <summary>
    /// Serves as the mapped virtual host and as the prefix every allowed navigation must start
    /// with.
    /// </summary>
    private const string HostName = "rig.calneto.example";
    /// <summary>The memo table of rendered stills is capped rather than left to grow with the life of
    /// the process.</summary>
    private const int CacheMost = 600;

    /// <summary>The portrait's reference box.</summary>
    public static readonly (double X, double Y, double Width, double Height) Body =
        (0.0, 0.0, 260.0, 270.0);

    /// <summary>Every rig picture that has been drawn, by the key it was asked for under.</summary>
    private static readonly Dictionary<string, byte[]> s_stills = new();
    /// <summary>
    /// Keys in the order they entered s_stills, so eviction drops the oldest first; both are
    /// static, so every RigView shares one memo.
    /// </summary>
    private static readonly Queue<string> s_stillOrder = new();

    /// <summary>
    /// Null before StartAsync has built it and again after Stop.
    /// </summary>
    private WebView2? _web;
    /// <summary>
    /// _ready comes from the page's "ready" message and gates every post; _loaded comes from
    /// "loaded" and gates spin and tricks; _failed is never reset, so a failed view never starts
    /// again and stills return null.
    /// </summary>
    private bool _ready, _loaded, _failed;

    /// <summary>The last spin the rig was given, <c>NaN</c> before its first.</summary>
    private double _sentSpin = double.NaN;
    /// <summary>
    /// True while Turning is subscribed to Rendering, which keeps it from being subscribed twice.
    /// </summary>
    private bool _turning;

    private RigView.Spec _spec;

    /// <summary>
    /// A Canvas so Show can place the WebView with Canvas.SetLeft and SetTop.
    /// </summary>
    private readonly Canvas _layer = new() { IsHitTestVisible = false };

    /// <summary>EmberStill's still picture, drawn natively as the last resort when WebView2 doesn't.
    /// Hidden until it's needed.</summary>
    private readonly Grid _fallback = new() { Visibility = Visibility.Collapsed };

    public RigView(RigView.Spec spec)
    {
        _spec = spec;
        IsHitTestVisible = false;
        AutomationProperties.SetName(this, Lang.T("Ember"));
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        Children.Add(_layer);
        Children.Add(_fallback);
        foreach (var element in new UIElement[] { _layer, _fallback })
            AutomationProperties.SetAccessibilityView(element, AccessibilityView.Raw);
        // Loaded can fire again after Unloaded; Stop nulled _web, so StartAsync builds a fresh
        // WebView unless the view has failed.
        Loaded += (_, _) =>
        {
            EmberView.AwakeChanged += Awoke;
            // Fire-and-forget is possible because StartAsync catches its own exceptions and routes
            // them to Fail.
            _ = StartAsync();
        };
        Unloaded += (_, _) => { EmberView.AwakeChanged -= Awoke;
            if (_turning) { _turning = false; CompositionTarget.Rendering -= Turning; }
            Stop(); };
        LayoutUpdated += (_, _) => Show();
        // The backdrop may come from the theme, so clearing _shownJson forces a resend even when
        // the rest of the layout is unchanged.
        ActualThemeChanged += (_, _) => { _shownJson = null; Show(); };
    }

    /// <summary>The turning the spin is sent from. Null means nobody is handling: the rig turns on its
    /// own instead.</summary>
    public RigTurntable? Turntable { get; init; }

    /// <summary>The canvas whose clip bounds the rig and whose visible radial-gradient ellipses are
    /// handed to the page as layers. Null keeps the rig at its own full size.</summary>
    public Canvas? Behind
    {
        get => _behind;
        // Clearing _shownJson makes Show post even if the new canvas produces identical JSON.
        set { _behind = value; _shownJson = null; Show(); }
    }
    private Canvas? _behind;
    private string? _shownJson;

    /// <summary>The stage, mood and look on screen. Setting it re-sends the scene.</summary>
    public RigView.Spec Current { get => _spec; set { if (_spec == value) return; _spec = value; Apply(); } }

    /// <summary>Plays a trick, or holds it until the page has loaded.</summary>
    public void Play(string trick)
    {
        // Only the latest trick is held; a second call before "loaded" replaces the first.
        if (!_loaded) { _owedTrick = trick; return; }
        Post(new JsonObject { ["play"] = trick });
    }
    private string? _owedTrick;

    /// <summary>The turning has moved: the spin is sent now, and then once a frame from
    /// <c>Rendering</c> until <see cref="RigTurntable.Moving"/> goes false.</summary>
    public void Turned()
    {
        // Forced, so the current phase goes out even if it matches the last one; the per-frame
        // loop starts only with a turntable and a loaded page.
        SendSpin(force: true);
        if (_turning || Turntable is null || !_loaded) return;
        _turning = true;
        CompositionTarget.Rendering += Turning;
    }

    private void Turning(object? sender, object e)
    {
        SendSpin(force: false);
        // Stays subscribed while the turntable reports Moving and the page is loaded, otherwise
        // unsubscribes itself.
        if (Turntable is { Moving: true } && _loaded) return;
        _turning = false;
        CompositionTarget.Rendering -= Turning;
    }

    private void Awoke()
    {
        Post(new JsonObject { ["pause"] = !EmberView.Awake });
    }

    private async Task StartAsync()
    {
        // One WebView at a time, and none once failed.
        if (_web is not null || _failed) return;
        try
        {
            // Every await here resumes on the UI thread, so Fail and the settings below touch XAML
            // safely.
            var environment = await EmberView.EnvironmentAsync();
            // Opacity 0 until "loaded", so nothing half-drawn shows over the native picture underneath.
            _web = new WebView2
            { IsHitTestVisible = false, IsTabStop = false, Width = 1, Height = 1, Opacity = 0 };
            AutomationProperties.SetAccessibilityView(_web, AccessibilityView.Raw);
            _layer.Children.Add(_web);

            await _web.EnsureCoreWebView2Async(environment);
            var core = _web.CoreWebView2;
            var s = core.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDevToolsEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsStatusBarEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPinchZoomEnabled = false;
            s.IsSwipeNavigationEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            // The virtual host, not file:// — the host mapping reads the same Assets/Ember/rig/ directory
            // from any working directory.
            core.SetVirtualHostNameToFolderMapping(
                HostName, Path.Combine(AppContext.BaseDirectory, "Assets", "Ember", "rig"),
                CoreWebView2HostResourceAccessKind.Deny);
            core.NavigationStarting += (_, e) =>
            {
                // Cancels every navigation outside the virtual host, including other schemes and
                // hosts.
                if (!e.Uri.StartsWith($"https://{HostName}/", StringComparison.Ordinal)) e.Cancel = true;
            };
            // Marking new-window requests handled without supplying a window suppresses popups.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.WebMessageReceived += (_, e) => Heard(e.WebMessageAsJson);
            // A crashed browser process tears the view down the same way a load error does.
            core.ProcessFailed += (_, _) => Fail();
            // Reduce motion lands in the URL rather than in a message the page would have to wait for.
            core.Navigate($"https://{HostName}/rig.html{(EmberView.ReduceMotion ? "?reduce=1" : "")}");
        }
        catch (Exception) { Fail(); }
    }

    private void Heard(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            // Order matters: Show sizes the frame, Apply sends the scene and replays pending
            // stills, and only then is the page paused if Ember is asleep.
            if (e.TryGetProperty("ready", out _)) { _ready = true; Show(); Apply();
                if (!EmberView.Awake) Post(new JsonObject { ["pause"] = true }); return; }
            if (e.TryGetProperty("still", out var key))
                { Answer(key.GetString() ?? "", e.TryGetProperty("png", out var png) ? png.GetString() : null); return; }
            if (e.TryGetProperty("loaded", out _))
            {
                _loaded = true;
                if (_web is not null) _web.Opacity = 1;
                // Turned sends the current spin at once and starts the per-frame loop if the
                // turntable is moving.
                Turned();
                // _loaded is now true, so Play posts instead of holding the trick again.
                if (_owedTrick is { } trick) { _owedTrick = null; Play(trick); }
                return;
            }
            // Unrecognised messages fall through; malformed JSON is swallowed below.
            if (e.TryGetProperty("failed", out _)) Fail();
        }
        catch (JsonException) { }
    }

    /// <summary>Every message the rig is sent is built as a JsonObject, so no value is ever pasted into
    /// code the page runs.</summary>
    private void Apply()
    {
        // Before "ready" nothing is sent; Heard calls Apply again once the page stands.
        if (!_ready) return;
        var (X, Y, W, H) = _spec.View;
        Post(new JsonObject
        {
            ["live"] = new JsonObject
            {
                ["stage"] = (int)_spec.Stage,
                ["mood"] = _spec.Mood,
                ["look"] = Engine(_spec.Look),
                ["view"] = new JsonArray(X, Y, W, H),
                ["aura"] = _spec.Aura,
                ["shadow"] = _spec.Shadow
            }
        });
        // Stills asked for before the page stood are asked again now that it does.
        foreach (var json in _stillJson.Values) PostJson(json);
    }

    private static JsonObject Engine(RigLook look)
    {
        var engine = new JsonObject();
        // If a role repeats, the later hex wins.
        foreach (var (role, hex) in look.Engine())
            engine[role] = hex;
        return engine;
    }

    /// <summary>Send the turning's phase; unless forced, only when it has moved off the last one sent.</summary>
    private void SendSpin(bool force)
    {
        if (Turntable is null || !_loaded) return;
        var spin = Turntable.Value(DateTimeOffset.Now, EmberView.ReduceMotion);
        // _sentSpin starts as NaN, and any comparison with NaN is false, so the first unforced
        // send after Stop always goes through.
        if (!force && Math.Abs(spin - _sentSpin) < 1e-5) return;
        _sentSpin = spin;
        Post(new JsonObject { ["spin"] = spin });
    }

    private void Post(JsonObject json) => PostJson(json.ToJsonString());

    private void PostJson(string json)
    {
        // Drops the message silently when the page isn't ready or the WebView is gone; callers
        // rely on Apply and Show to resend later.
        if (!_ready || _web?.CoreWebView2 is not { } core) return;
        try { core.PostWebMessageAsJson(json); }
        catch (Exception) { /* the page is gone mid-frame; the rest of the window still draws */ }
    }

    private void Fail()
    {
        _failed = true;
        Stop();
        // Hand the spec's still to the native scene so a failed rig still shows Kip rather than nothing.
        if (_fallback.Children.Count == 0)
            _fallback.Children.Add(new EmberStill(_spec.Stage, _spec.View));
        _fallback.Visibility = Visibility.Visible;
        // Nothing will be answered now: let any waiter move on rather than hang.
        foreach (var tcs in _asked.Values) tcs.TrySetResult(null);
        // Cleared so nothing is left for Apply to replay.
        _asked.Clear(); _stillJson.Clear();
    }

    /// <summary>
    /// Resets the page flags so sends wait for the next "ready"; _failed is left alone, so Fail's
    /// outcome sticks.
    /// </summary>
    private void Stop()
    {
        if (_web is not null)
        {
            _layer.Children.Remove(_web);
            _web.Close(); // out of the heap now rather than when the GC next gets round to the handle
            _web = null;
        }
        _ready = _loaded = false;
        _sentSpin = double.NaN;
        _shownJson = null;
    }

    /// <summary>Sizes and places the WebView to this panel, cut to the clip of <see cref="Behind"/> and
    /// snapped to whole device pixels, and tells the page its backdrop, the glow layers behind it and
    /// where its drawing sits.</summary>
    private void Show()
    {
        // Runs on every LayoutUpdated, so it bails quickly until the page is ready and the panel
        // has a size.
        if (!_ready || _web is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        var box = new Rect(0, 0, ActualWidth, ActualHeight);
        GeneralTransform? toThis = null;
        if (_behind is not null)
        {
            try
            {
                toThis = _behind.TransformToVisual(this);
                var clip = _behind.Clip?.Rect ?? new Rect(0, 0, _behind.ActualWidth, _behind.ActualHeight);
                // The clip is inset 8 units on each side horizontally (width clamped at 0), mapped
                // into this panel's coordinates and intersected with the panel.
                box.Intersect(toThis.TransformBounds(
                    new Rect(clip.X + 8, clip.Y, Math.Max(0, clip.Width - 16), clip.Height)));
            }
            catch (ArgumentException) { return; }
        }
        // Intersect leaves Rect.Empty when there is no overlap.
        if (box.IsEmpty || box.Width < 1 || box.Height < 1) return;

        // Rounds inward so the WebView stays inside the box: at scale 1.5, X 10.1 gives 15.15 px,
        // ceiling 16, left about 10.667; Right 200.3 gives 300.45 px, floor 300, so width is 200 −
        // 10.667 = 189.333.
        var scale = XamlRoot?.RasterizationScale ?? 1;
        var left = Math.Ceiling(box.X * scale) / scale;
        var top = Math.Ceiling(box.Y * scale) / scale;
        var width = Math.Floor(box.Right * scale) / scale - left;
        var height = Math.Floor(box.Bottom * scale) / scale - top;

        var layers = new JsonArray();
        if (_behind is not null && toThis is not null)
        {
            // Walks the children from last to first, so the layers are listed top-most first.
            foreach (var child in Enumerable.Reverse(_behind.Children))
            {
                // Only visible ellipses filled with a radial gradient become layers.
                if (child is not Ellipse { Fill: RadialGradientBrush brush, Visibility: Visibility.Visible } ellipse) continue;
                var r = toThis.TransformBounds(new Rect(Canvas.GetLeft(ellipse), Canvas.GetTop(ellipse), ellipse.Width, ellipse.Height));
                var stops = new JsonArray();
                foreach (var stop in brush.GradientStops)
                    stops.Add(new JsonArray(stop.Offset, Css(stop.Color, brush.Opacity * ellipse.Opacity)));
                layers.Add(new JsonObject
                {
                    ["cx"] = r.X + r.Width / 2 - left,
                    ["cy"] = r.Y + r.Height / 2 - top,
                    ["rx"] = r.Width / 2,
                    ["ry"] = r.Height / 2,
                    ["stops"] = stops
                });
            }
        }

        var json = new JsonObject
        {
            ["show"] = new JsonObject
            {
                ["bg"] = Css(Backdrop(), 1),
                ["layers"] = layers,
                ["svg"] = new JsonObject { ["x"] = -left, ["y"] = -top, ["w"] = ActualWidth, ["h"] = ActualHeight }
            }
        }.ToJsonString();

        // Written only when something changed, because every write can trigger another layout pass
        // and another Show.
        if (_web.Width != width || _web.Height != height || Canvas.GetLeft(_web) != left || Canvas.GetTop(_web) != top)
        {
            _web.Width = width;
            _web.Height = height;
            Canvas.SetLeft(_web, left);
            Canvas.SetTop(_web, top);
        }
        // An unchanged layout is not posted again.
        if (json == _shownJson) return;
        _shownJson = json;
        PostJson(json);
    }

    /// <summary>The first visible solid background up the tree, else the theme's plain one.</summary>
    private Windows.UI.Color Backdrop()
    {
        // Walks up the visual tree and takes the first Panel, Border or Control background that is
        // a visible solid colour.
        for (var node = VisualTreeHelper.GetParent(this); node is not null; node = VisualTreeHelper.GetParent(node))
        {
            var background = node switch
            {
                Panel panel => panel.Background,
                Border border => border.Background,
                Control control => control.Background,
                _ => null
            };
            // The colour is returned without the brush's opacity.
            if (background is SolidColorBrush solid && solid.Color.A > 0 && solid.Opacity > 0) return solid.Color;
        }
        // Any theme other than Dark falls back to white.
        return ActualTheme != ElementTheme.Dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot; A 255 with opacity 0.5 yields
    /// "rgba(r,g,b,0.5)", with at most four decimals.
    /// </summary>
    private static string Css(Windows.UI.Color c, double opacity) =>
        $"rgba({c.R},{c.G},{c.B},{(c.A / 255.0 * opacity).ToString("0.####", CultureInfo.InvariantCulture)})";

    /// <summary>
    /// The order is memo hit, then failed (null), then a pending request shared, then a new
    /// request; the key covers every input plus pixel size and ReduceMotion.
    /// </summary>
    public Task<byte[]?> StillAsync(RigView.Still still, int width, int height)
    {
        var view = still.View;
        // Spin uses the round-trip format, so phases that differ only in late digits get separate
        // keys.
        var key = $"{(int)still.Stage}|{still.Mood}|{still.Look.Key}|{view.X},{view.Y},{view.Width},{view.Height}|{still.Spin:R}|{still.Aura}|{still.Shadow}|{width}x{height}|{EmberView.ReduceMotion}";
        if (s_stills.TryGetValue(key, out var memo)) return Task.FromResult<byte[]?>(memo);
        if (_failed) return Task.FromResult<byte[]?>(null);
        // Concurrent callers asking for the same still await one request.
        if (_asked.TryGetValue(key, out var pending)) return pending.Task;

        var tcs = new TaskCompletionSource<byte[]?>();
        _asked[key] = tcs;
        var json = new JsonObject
        {
            ["still"] = new JsonObject
            {
                ["key"] = key,
                ["stage"] = (int)still.Stage,
                ["mood"] = still.Mood,
                ["look"] = Engine(still.Look),
                ["trick"] = still.Look.Trick,
                ["view"] = new JsonArray(view.X, view.Y, view.Width, view.Height),
                ["spin"] = still.Spin,
                ["aura"] = still.Aura,
                ["shadow"] = still.Shadow,
                ["w"] = width,
                ["h"] = height
            }
        }.ToJsonString();
        _stillJson[key] = json; // held even while WebView2 loads — see Apply()
        // Before "ready" the request waits in _stillJson until Apply sends it.
        if (_ready) PostJson(json);
        return tcs.Task;
    }

    /// <summary>A still asked for and not yet answered, by the key it was asked for under, so
    /// <see cref="Apply"/> can replay the request once the page stands.</summary>
    private readonly Dictionary<string, string> _stillJson = new();
    private readonly Dictionary<string, TaskCompletionSource<byte[]?>> _asked = new();

    /// <summary>
    /// Completes a still request, caching the bytes only when decoding succeeded.
    /// </summary>
    private void Answer(string key, string? dataUrl)
    {
        byte[]? png = null;
        const string prefix = "data:image/png;base64,";
        // Only a base64 PNG data URL is accepted; anything else, or bad base64, resolves as null.
        if (dataUrl?.StartsWith(prefix, StringComparison.Ordinal) == true)
        {
            try { png = Convert.FromBase64String(dataUrl[prefix.Length..]); }
            catch (FormatException) { }
        }
        // A key already cached is not enqueued again, so queue and table stay in step; past 600
        // entries the oldest keys are dropped.
        if (png is not null && !s_stills.ContainsKey(key))
        {
            s_stills[key] = png; s_stillOrder.Enqueue(key);
            while (s_stillOrder.Count > CacheMost) s_stills.Remove(s_stillOrder.Dequeue());
        }
        _stillJson.Remove(key);
        // Null results still complete the waiter; a key nobody is waiting on is ignored.
        if (_asked.Remove(key, out var tcs)) tcs.TrySetResult(png);
    }

    /// <summary>Bytes into a bitmap, never touching the disk. Null on anything that can't be
    /// decoded.</summary>
    public static async Task<BitmapImage?> PictureAsync(byte[] png)
    {
        try
        {
            // Anything that fails, from the write to decoding, is caught below and returns null.
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(png.AsBuffer());
            // Writing leaves the stream at its end, so it is rewound before the bitmap reads it.
            stream.Seek(0);
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(stream);
            return bmp;
        }
        catch (Exception) { return null; }
    }

    /// <param name="Aura">Whether the rig's ground aura renders in the WebView.</param>
    /// <param name="Shadow">Whether the rig's cast shadow renders.</param>
    public sealed record Spec(EmberStage Stage, string Mood, RigLook Look, (double X, double Y, double Width, double Height) View,
        bool Aura = true, bool Shadow = true);

    /// <summary>What <see cref="StillAsync"/> asks Kip-Ember to draw: stage, look, his box in his own
    /// frame, a phase of turning, whether his aura and cast shadow render, and his mood — <c>"happy"</c>
    /// unless said otherwise.</summary>
    public sealed record Still(EmberStage Stage, RigLook Look, (double X, double Y, double Width, double Height) View,
        double Spin = 0, bool Aura = false, bool Shadow = false, string Mood = "happy");
}
