/*
 * Runs one hidden embedded-browser page per window that draws animated embers for every EmberView
 * and sends their frames back. For builds the player or hands back the live one, and the page
 * loads in the background from StartAsync. Until the page posts "ready", messages are queued. The
 * ready step sends the app's awake state, the reduce-motion choice and the trace flag, then the
 * queued messages, then tells each ember. Messages that carry an id go to the ember that claimed
 * that id. A failure closes the player and tells its embers; after two failures in the process no
 * new player is built.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using CalneTo.App.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading.Tasks;

namespace CalneTo.App.Shell;

/// <summary>
/// One hidden WebView2 that animates the embers in the window. Every
/// <see cref="EmberView"/> claims the player under an id across the bridge and is
/// answered with messages and shared buffers. When the player fails, the embers
/// are told and keep their own glyphs.
///
/// The page is a host resource pinned to its virtual host and cannot navigate away.
/// It stays transparent and out of every accessibility tree, and the system's
/// "reduce motion" toggle is passed on to it.
/// </summary>
internal sealed class EmberPlayer
{
    #region fields & properties

    private const string HostName = "ember.calneto.example";

    /// <summary>
    /// One player for the whole process, cleared only by that same player's Close.
    /// </summary>
    private static EmberPlayer? s_player;
    /// <summary>
    /// Counts failures across all players and is never reset here; at two, For and Warm stop
    /// building.
    /// </summary>
    private static int s_failures;

    /// <summary>
    /// Once set, this task is never replaced, so every caller gets the result of the first
    /// creation.
    /// </summary>
    private static Task<CoreWebView2Environment?>? s_environment;

    private readonly Panel _anchor;
    private readonly WebView2 _web;
    private CoreWebView2Environment? _environment;
    /// <summary>
    /// Maps ids handed out by Claim to their views; Heard sends id-bearing messages through it.
    /// </summary>
    private readonly Dictionary<int, EmberView> _embers = new();
    /// <summary>
    /// Messages posted before ready, kept in posting order and flushed after the ready-time
    /// settings.
    /// </summary>
    private readonly List<string> _owed = new();
    /// <summary>
    /// _ready is set only by the page's ready message, and _dead only by Close, which never clears
    /// it, so a dead player is replaced rather than revived.
    /// </summary>
    private bool _ready, _dead;
    /// <summary>
    /// Incremented before use, so ids start at 1 and are not reused within one player.
    /// </summary>
    private int _next;
    private int _spares;

    public CoreWebView2Environment? Environment => _ready ? _environment : null;

    #endregion

    #region construction

    private EmberPlayer(Panel anchor)
    {
        _anchor = anchor;
        _web = new WebView2
        {
            Width = 1,
            Height = 1,
            IsHitTestVisible = false,
            IsTabStop = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            DefaultBackgroundColor = Colors.Transparent
        };
        AutomationProperties.SetAccessibilityView(_web, AccessibilityView.Raw);
        // Index 0 puts the view ahead of the anchor's other children, so it is drawn beneath them.
        anchor.Children.Insert(0, _web);
        // The page stays visible whatever else sets its visibility.
        _web.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) =>
        {
            if (_web.Visibility != Visibility.Visible)
                _web.Visibility = Visibility.Visible;
        });
        // Not awaited: errors are caught inside and turned into Fail.
        StartAsync();
    }

    /// <summary>The window's single ember player -- built the first time it is
    /// wanted, rebuilt after a crash -- or null when one can't be had: two players
    /// have already failed, or the root's content isn't a panel to draw under.</summary>
    public static EmberPlayer? For(XamlRoot? root)
    {
        // A live player whose anchor is still in a XamlRoot is reused; otherwise a new one is
        // built, if allowed.
        if (s_player is { _dead: false } p && p._anchor.XamlRoot is not null)
            return p;
        if (s_failures >= 2 || root?.Content is not Panel anchor) return null;
        // Close clears s_player only while it still refers to that player, and the assignment that
        // follows installs the new one.
        s_player?.Close();
        return s_player = new(anchor);
    }

    /// <summary>Readies the window's one player ahead of the first spell. A player
    /// already alive is left alone; after two failures none is built, as For leaves
    /// it.</summary>
    public static void Warm(Panel root)
    {
        if (s_player is { _dead: false } || s_failures >= 2) return;
        s_player?.Close();
        s_player = new(root);
    }

    /// <summary>Takes one of the player's banked surfaces, or says there is none.</summary>
    public static bool TakeSpare()
    {
        var p = s_player;
        // Only a ready, live player with a page-reported count above zero can give one up.
        if (p is null || p._dead || !p._ready || p._spares <= 0) return false;
        p._spares--;
        return true;
    }

    #endregion

    #region per-ember

    /// <summary>Names an ember to the player and says what to draw, marked still
    /// when <paramref name="still"/> is set. Returns the id the page answers to.</summary>
    public int Claim(EmberView ember, string look, bool still = false)
    {
        var id = ++_next;
        _embers[id] = ember;
        // look is spliced in raw, so it must already be valid JSON; for id 3 marked still this
        // gives {"id":3,"claim":<look>,"still":true}.
        Post(still ? $"{{\"id\":{id},\"claim\":{look},\"still\":true}}"
                   : $"{{\"id\":{id},\"claim\":{look}}}");
        return id;
    }

    /// <summary>Gives an ember back.</summary>
    public void Drop(int id)
    {
        // An unknown or already dropped id posts nothing, so dropping twice is harmless.
        if (!_embers.Remove(id)) return;
        Post($"{{\"id\":{id},\"drop\":true}}");
    }

    /// <summary>Speaks to the page. Dead players are silent; a player not yet ready
    /// keeps the words in order to be spoken first on arrival.</summary>
    public void Post(string json)
    {
        if (_dead) return;
        if (!_ready || _web.CoreWebView2 is not { } core)
        {
            _owed.Add(json);
            return;
        }
        // A send that throws is lost without notice.
        try { core.PostWebMessageAsJson(json); }
        catch (Exception) { }
    }

    /// <summary>Hands the page one finished frame: the buffer's surface, and which
    /// ember to draw it for. False when the page can't take buffers.</summary>
    public bool Share(int id, CoreWebView2SharedBuffer buffer, int width, int height)
    {
        // Unlike Post there is no queue: before ready or after death the caller gets false and
        // keeps the frame.
        if (_dead || !_ready || _web.CoreWebView2 is not { } core) return false;
        try
        {
            core.PostSharedBufferToScript(buffer, CoreWebView2SharedBufferAccess.ReadWrite,
                $"{{\"id\":{id},\"width\":{width},\"height\":{height}}}");
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Tells the page whether the app is awake.</summary>
    public void SetAwake(bool awake)
        => Post(awake ? "{\"awake\":true}" : "{\"awake\":false}");

    #endregion

    #region startup and messages

    /// <summary>The shared environment, built once for every player.</summary>
    internal static Task<CoreWebView2Environment?> EnvironmentAsync()
        => s_environment ??= MakeEnvironmentAsync();

    private static async Task<CoreWebView2Environment?> MakeEnvironmentAsync()
    {
        // Transparent from the first paint, with the profile in the app's own data folder.
        System.Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "0");
        var options = new CoreWebView2EnvironmentOptions
        {
            AdditionalBrowserArguments = "--disable-background-networking"
        };
        return await CoreWebView2Environment.CreateWithOptionsAsync(
            "", Path.Combine(AppInfo.DataFolder, "WebView2"), options);
    }

    /// <summary>Builds the page behind the player. A page that won't come up fails
    /// the player.</summary>
    private async Task StartAsync()
    {
        try
        {
            var environment = await EnvironmentAsync();
            // Close may run while this awaits, so a closed player stops here rather than setting
            // up a removed view.
            if (_dead) return;
            _environment = environment;
            await _web.EnsureCoreWebView2Async(environment);
            if (_dead) return;

            // Set again after EnsureCoreWebView2Async, which can replace it.
            _web.DefaultBackgroundColor = Colors.Transparent;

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

            // The page comes from the app's own folder -- pinned, and the only
            // thing the bridge will talk to.
            core.SetVirtualHostNameToFolderMapping(HostName,
                Path.Combine(AppContext.BaseDirectory, "Assets", "Ember", "web"),
                CoreWebView2HostResourceAccessKind.Deny);
            // Any navigation outside the pinned host, even a redirect, is cancelled; the first
            // load to ember.html passes.
            core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith("https://" + HostName + "/", StringComparison.Ordinal)) e.Cancel = true; };
            // Marking the request handled without giving a window means no new window opens.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.WebMessageReceived += (_, e) => Heard(e.WebMessageAsJson);
            // A browser process failure counts toward the two-failure limit like any other.
            core.ProcessFailed += (_, _) => Fail();
            core.Navigate($"https://{HostName}/ember.html");
        }
        catch (Exception) { Fail(); }
    }

    private void Heard(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Messages with an integer id belong to an ember and return here, so they are never
            // read as ready, spares or failed; ids with no claim are dropped.
            if (root.TryGetProperty("id", out var id) && id.TryGetInt32(out var owner))
            {
                if (_embers.TryGetValue(owner, out var ember)) ember.Heard(root);
                return;
            }
            if (root.TryGetProperty("ready", out _))
            {
                // Sent in this order so the page knows the awake and reduce-motion state before
                // any queued claim reaches it.
                _ready = true;
                var core = _web.CoreWebView2;
                core.PostWebMessageAsJson(EmberView.Awake ? "{\"awake\":true}" : "{\"awake\":false}");
                core.PostWebMessageAsJson(EmberView.ReduceMotion ? "{\"reduce\":true}" : "{\"reduce\":false}");
                if (EmberView.TraceFile is not null) core.PostWebMessageAsJson("{\"trace\":true}");
                foreach (var m in _owed) core.PostWebMessageAsJson(m);
                _owed.Clear();
                // A copy is iterated so a view can claim or drop inside PlayerReady without
                // breaking the enumeration.
                foreach (var e in _embers.Values.ToArray()) e.PlayerReady();
            }
            else if (root.TryGetProperty("spares", out var s) && s.TryGetInt32(out var spares))
                _spares = spares;
            // The page's trace lines go to the trace file, one message a line.
            else if (root.TryGetProperty("trace", out _) && EmberView.TraceFile is { } file)
                File.AppendAllText(file, json + System.Environment.NewLine);
            else if (!root.TryGetProperty("trace", out _) && root.TryGetProperty("failed", out _))
                Fail();
        }
        catch (Exception) { }
    }

    /// <summary>The player is gone. Its embers are told, and the next spell builds
    /// a new one. After two failures no new player is built.</summary>
    private void Fail()
    {
        // Guarded so a player is counted at most once, even if the process and the page both
        // report failure.
        if (_dead) return;
        s_failures++;
        Close();
        // Close has already cleared s_player, so an ember that asks For again here gets a fresh
        // player while fewer than two failures have occurred.
        foreach (var e in _embers.Values.ToArray()) e.PlayerFailed();
        _embers.Clear();
    }

    #endregion

    #region teardown

    private void Close()
    {
        // Flags go first so any Post or Share made during teardown returns at once.
        _dead = true;
        _ready = false;
        _owed.Clear();
        if (ReferenceEquals(s_player, this)) s_player = null;
        _anchor.Children.Remove(_web);
        // Errors from closing the view are ignored; the player counts as closed regardless.
        try { _web.Close(); } catch (Exception) { }
    }

    #endregion
}
