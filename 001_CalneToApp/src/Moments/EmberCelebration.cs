/*
 * Plays celebration scenes from a bundled web page inside a locked-down WebView2, turning C# calls
 * into page scripts and page messages into properties. When the control loads, StartAsync builds
 * the view, restricts its settings and navigation, maps the virtual host to the Assets folder,
 * injects a message bridge and the fonts, then navigates. PlayDay and PlayMoment store one pending
 * script call. It goes out at once if the page is ready, otherwise when the page's "ready" message
 * arrives, and always after the localized words. Messages set Ready, SceneId and Resting and raise
 * Changed. A crash or load error sets Failed and removes the view for good, while unloading only
 * removes the view.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using CalneTo.Core.Languages;
using CalneTo.Core.Moments;

namespace CalneTo.App.Moments;

/// <summary>The celebration player: one WebView2 over the bundled player page, driven by
/// script calls and answering with web messages.</summary>
public sealed class EmberCelebration : Grid
{
    /// <summary>The virtual host the bundled assets are served from.</summary>
    private const string HostName = "calneto-player.local";

    /// <summary>
    /// Null until StartAsync creates it, and set back to null by Stop, so every use checks for
    /// null.
    /// </summary>
    private WebView2 _web;
    /// <summary>
    /// Holds only the latest call, so a second Play before the page is ready replaces the first.
    /// </summary>
    private string _pending;
    /// <summary>
    /// Chooses which day's words Send passes to the page; null for moments without a day.
    /// </summary>
    private int? _pendingDay;

    /// <summary>The player page has reported that it is ready.</summary>
    public bool Ready { get; private set; }

    /// <summary>The player's page could not load.</summary>
    public bool Failed { get; private set; }

    /// <summary>Whatever is playing has ended and the screen has come to rest.</summary>
    public bool Resting { get; private set; }

    /// <summary>The scene the page reported as started, null between scenes.</summary>
    public string SceneId { get; private set; }

    /// <summary>Something the page reports has changed.</summary>
    public event System.Action Changed;

    /// <summary>The background colour shown before the page has painted.</summary>
    public static readonly Windows.UI.Color Night = Windows.UI.Color.FromArgb(255, 16, 12, 36);

    public EmberCelebration()
    {
        Background = new SolidColorBrush(Night);
        AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        // Loaded can fire again after Unloaded, and since Stop cleared the view, StartAsync builds
        // a new one.
        Loaded += (_, _) => StartAsync();
        Unloaded += (_, _) => Stop();
    }

    /// <summary>Plays the scene of one day, marking the given weekday.</summary>
    public void PlayDay(EmberScene scene, int weekday, int weekFrom) =>
        Play($"EmberPlayer.playDay({System.Math.Max(1, scene.Day)}, {System.Math.Clamp(weekday, 0, 6)}, {Literal(scene.Id)}, {System.Math.Clamp(weekFrom, 0, 6)})", scene.Day);

    /// <summary>Plays a moment that has no day of its own.</summary>
    public void PlayMoment(string id, int? day) => Play($"EmberPlayer.playMoment({Literal(id)})", day);

    /// <summary>The screen back to rest, without a whole page being built again.</summary>
    public void Rest() => _web?.CoreWebView2?.ExecuteScriptAsync("EmberPlayer.rest()");

    /// <summary>
    /// Clears SceneId and Resting so listeners stop seeing the previous scene's state until the
    /// page reports again.
    /// </summary>
    private void Play(string call, int? day)
    {
        _pending = call;
        _pendingDay = day;
        SceneId = null;
        Resting = false;
        if (Ready) Send();
    }

    /// <summary>Sends the words for the pending day, then the pending call.</summary>
    private void Send()
    {
        // Without a core the call stays pending, and the "ready" message sends it later.
        if (_pending is null || _web?.CoreWebView2 is not { } core) return;

        JsonObject words = new();
        foreach (var (key, text) in EmberSceneWords.PlayerWords(_pendingDay))
            words[key] = text;

        // ShortestDayNames starts on Sunday, so i % 7 over 1..7 picks indices 1..6 then 0, a
        // Monday-first list like the English one.
        var names = Lang.Current == "en"
            ? new[] { "Mo", "Tu", "We", "Th", "Fr", "Sa", "Su" }
            : Enumerable.Range(1, 7).Select(i => CultureInfo.CurrentCulture.DateTimeFormat.ShortestDayNames[i % 7]).ToArray();

        JsonArray strips = new();
        foreach (var name in names) strips.Add(name);

        // Words go before the call so the scene has its texts when it starts. The JSON
        // serialization turns every value, including the language code, into a quoted script
        // literal.
        core.ExecuteScriptAsync($"EmberPlayer.words({words.ToJsonString()}, {strips.ToJsonString()}, {JsonValue.Create(Lang.Current)!.ToJsonString()})");
        core.ExecuteScriptAsync(_pending);
        // Cleared after sending so a later "ready", for example after a reload, does not replay
        // the scene.
        _pending = null;
    }

    /// <summary>An id as a script literal — a word or a dotted name, else null.</summary>
    internal static string Literal(string id)
        => id is { Length: > 0 } && id.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '.'))
            ? '"' + id + '"'
            : "null";

    private async Task StartAsync()
    {
        // Stops a second start while a view exists, and any start after a failure.
        if (_web is not null || Failed) return;
        try
        {
            CoreWebView2 core;
            var environment = await CalneTo.App.Shell.EmberView.EnvironmentAsync();
            _web = new WebView2
            {
                DefaultBackgroundColor = Night,
                IsHitTestVisible = false,
                IsTabStop = false,
            };
            AutomationProperties.SetAccessibilityView(_web, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            Children.Add(_web);
            await _web.EnsureCoreWebView2Async(environment);
            // Stop can run during the await when the control unloads, which leaves _web null.
            if (_web is null) return;
            _web.DefaultBackgroundColor = Night;
            core = _web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;
            core.Settings.IsSwipeNavigationEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Deny blocks pages from other origins from loading these files. The player page is
            // served from this host, so its own same-origin loads still work.
            core.SetVirtualHostNameToFolderMapping(HostName,
                Path.Combine(AppContext.BaseDirectory, "Assets"), CoreWebView2HostResourceAccessKind.Deny);

            // Only the bundled host may be navigated to.
            core.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith($"https://{HostName}/", StringComparison.Ordinal)) e.Cancel = true;
            };
            // Marking the request handled without supplying a window suppresses every popup.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.WebMessageReceived += (_, e) => Heard(e.WebMessageAsJson);
            core.ProcessFailed += (_, _) => Fail();

            // A message bridge for the page's scripts, and the bundled fonts.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.webkit={messageHandlers:{ember:{postMessage:function(m){window.chrome.webview.postMessage(m);}}}};"
                + FontsScript());
            core.Navigate($"https://{HostName}/Ember/player/ember_player.html");
        }
        catch (Exception) { Fail(); }
    }

    private static string FontsScript()
    {
        // Each row is family, CSS weight and the font file name under Fonts.
        string[][] faces =
        {
            new[] { "Fredoka", "500", "fredoka_600" },
            new[] { "Fredoka", "600", "fredoka_600" },
            new[] { "Fredoka", "700", "fredoka_700" },
            new[] { "Nunito", "700", "nunito_700" },
            new[] { "Nunito", "800", "nunito_800" },
            new[] { "Nunito", "900", "nunito_900" },
        };
        // Each face sits in its own try so one failing font does not stop the rest, and the
        // wrapping function keeps f out of global scope.
        var body = string.Concat(faces.Select(f =>
            "try{var f=new FontFace(\"" + f[0] + "\",\"url(https://" + HostName + "/Fonts/" + f[2] + ".ttf)\",{weight:\""
            + f[1] + "\",style:\"normal\"});document.fonts.add(f);f.load();}catch(e){}"));
        return "(function(){" + body + "})();";
    }

    /// <summary>Handles a message posted by the player page.</summary>
    private void Heard(string json)
    {
        try
        {
            // Malformed or typeless messages are dropped without raising Changed.
            if (JsonNode.Parse(json) is not JsonObject message) return;
            if (message["type"] is not JsonValue { } type || !type.TryGetValue<string>(out var kind)) return;
            switch (kind)
            {
                case "ready":
                    Ready = true;
                    // With nothing to play, warm is called instead.
                    if (_pending is not null) Send();
                    else if (_web?.CoreWebView2 is { } core) core.ExecuteScriptAsync("EmberPlayer.warm()");
                    break;
                case "started":
                    // A missing or non-string id leaves SceneId null.
                    SceneId = message["id"] is JsonValue { } id && id.TryGetValue<string>(out var sceneId) ? sceneId : null;
                    break;
                case "rest":
                    Resting = true;
                    break;
                default:
                    // Unknown message types return before Changed is raised.
                    return;
            }
            Changed?.Invoke();
        }
        catch (System.Text.Json.JsonException) { }
    }

    private void Fail()
    {
        // Failed is never reset, so this control will not load the page again.
        Failed = true;
        Stop();
        Changed?.Invoke();
    }

    private void Stop()
    {
        if (_web is null) return;
        Children.Remove(_web);
        _web.Close();
        _web = null;
        // With Ready cleared, a later Play waits for the next page's "ready"; _pending survives so
        // that call still plays.
        Ready = false;
    }
}
