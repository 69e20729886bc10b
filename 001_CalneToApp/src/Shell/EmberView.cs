/*
 * The ember mascot at a given height, mood, stage, pose and wear. It always shows the stage's
 * picture (Assets/Ember/EmberStage0-8.png); when active it also claims the window's ember player
 * (EmberPlayer), which animates it in a hidden page and sends back frames as PNG data that replace
 * the picture. A failed player leaves the picture. The static side holds what every ember shares:
 * whether the app is awake (shown), the system's reduce-motion choice, and the player's warm-up.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CalneTo.Core.Journey;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Storage.Streams;

namespace CalneTo.App.Shell;

/// <summary>The ember mascot: the stage's picture, animated by the ember player when active.</summary>
public sealed class EmberView : Grid
{
    private static bool s_awake = true;

    /// <summary>True while the app is on screen; embers sleep while it is hidden.</summary>
    public static bool Awake => s_awake;

    /// <summary>Fires when Awake changes.</summary>
    public static event Action? AwakeChanged;

    /// <summary>The system's "show animations" setting turned off.</summary>
    public static bool ReduceMotion => !new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;

    /// <summary>Where the player's trace goes, from CALNETO_EMBER_TRACE read once at start; null when
    /// tracing is off, and an empty variable counts the same as an unset one.</summary>
    public static string? TraceFile { get; set; } = Environment.GetEnvironmentVariable("CALNETO_EMBER_TRACE") is { Length: > 0 } path ? path : null;

    /// <summary>Wakes or sleeps every ember, and tells the player.</summary>
    public static void SetAwake(bool awake)
    {
        if (s_awake == awake) return;
        s_awake = awake;
        EmberPlayer.For(null)?.SetAwake(awake);
        AwakeChanged?.Invoke();
    }

    /// <summary>Builds the window's player ahead of the first ember.</summary>
    public static void Warm(Panel root) => EmberPlayer.Warm(root);

    /// <summary>The shared browser environment the ember pages run in.</summary>
    public static Task<CoreWebView2Environment?> EnvironmentAsync() => EmberPlayer.EnvironmentAsync();

    private readonly Image _picture = new() { Stretch = Stretch.Uniform };
    private readonly bool _active, _still;
    private EmberPlayer? _player;
    private int _id;
    private EmberMood _mood;
    private EmberStage _stage;
    private EmberPose _pose;
    private EmberWear _wear;

    /// <param name="height">Drawn height, times scale.</param>
    /// <param name="active">Animated by the player; otherwise the picture alone.</param>
    /// <param name="still">Drawn by the player as one still frame.</param>
    public EmberView(double height, EmberMood mood = EmberMood.Happy, EmberStage ember = EmberStage.Spark,
        EmberPose pose = EmberPose.Idle, EmberWear wear = EmberWear.None, bool active = true, double scale = 1, bool still = false)
    {
        _mood = mood; _stage = ember; _pose = pose; _wear = wear;
        _active = active; _still = still;
        Height = height * scale;
        Width = height * scale;
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        Children.Add(_picture);
        Picture();
        Loaded += (_, _) => Claim();
        Unloaded += (_, _) => Drop();
    }

    /// <summary>The face shown.</summary>
    public EmberMood Mood { get => _mood; set { _mood = value; Restate(); } }

    /// <summary>The growth stage shown.</summary>
    public EmberStage Stage { get => _stage; set { _stage = value; Picture(); Restate(); } }

    /// <summary>The body's pose.</summary>
    public EmberPose Pose { get => _pose; set { _pose = value; Restate(); } }

    /// <summary>What the ember wears.</summary>
    public EmberWear Wear { get => _wear; set { _wear = value; Restate(); } }

    /// <summary>The drawn frame's side: the ember is square, so width and height follow it.</summary>
    public double FrameWidth { get => Width; set { Width = value; Height = value; } }

    /// <summary>Shows a whole look at once: face, gesture and stage, claimed again only once.</summary>
    public void Show(EmberLook look)
    {
        if (look.Face == _mood && look.Gesture == _pose && look.Stage == _stage) return;
        var grew = look.Stage != _stage;
        _mood = look.Face; _pose = look.Gesture; _stage = look.Stage;
        if (grew) Picture();
        Restate();
    }

    /// <summary>A wave of the hand.</summary>
    public void Wave() => Pose = EmberPose.Wave;

    /// <summary>A small hop: the drawing rises and lands again, left out when the system asks
    /// for less motion. The view's own transform stays free for its host.</summary>
    public void Jump()
    {
        if (ReduceMotion) return;
        if (_picture.RenderTransform is not TranslateTransform hop)
            _picture.RenderTransform = hop = new TranslateTransform();
        var rise = new DoubleAnimation
        {
            From = 0, To = -Height * 0.08, Duration = TimeSpan.FromMilliseconds(180), AutoReverse = true,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(rise, hop);
        Storyboard.SetTargetProperty(rise, "Y");
        var board = new Storyboard();
        board.Children.Add(rise);
        board.Begin();
    }

    /// <summary>The greeting: a happy face and a wave.</summary>
    public void Hello() => Show(new EmberLook(EmberMood.Happy, EmberPose.Wave, _stage));

    /// <summary>How long WhenLive waits for the player before going on with the picture.</summary>
    public static readonly TimeSpan SceneWait = TimeSpan.FromMilliseconds(1500);

    private Action? _live;

    /// <summary>Runs then once, when the player starts drawing this ember or after wait, whichever
    /// comes first; at once for an ember the player doesn't draw.</summary>
    public void WhenLive(Action then, TimeSpan wait)
    {
        if (!_active || _player is null && EmberPlayer.For(XamlRoot) is null) { then(); return; }
        var done = false;
        void Once() { if (done) return; done = true; _live -= Once; then(); }
        _live += Once;
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = wait;
        timer.IsRepeating = false;
        timer.Tick += (_, _) => { timer.Stop(); Once(); };
        timer.Start();
    }

    /// <summary>What the page should draw, as JSON.</summary>
    private string Look => new JsonObject
    {
        ["mood"] = _mood.ToString(), ["stage"] = (int)_stage, ["pose"] = _pose.ToString(), ["wear"] = _wear.ToString(),
        ["width"] = Width, ["height"] = Height,
    }.ToJsonString();

    private void Picture() =>
        _picture.Source = new BitmapImage(new Uri($"ms-appx:///Assets/Ember/EmberStage{Math.Clamp((int)_stage, 0, 8)}.png"));

    private void Claim()
    {
        if (!_active || _id != 0) return;
        _player = EmberPlayer.For(XamlRoot);
        if (_player is not null) _id = _player.Claim(this, Look, _still);
    }

    private void Drop()
    {
        if (_id != 0) _player?.Drop(_id);
        _id = 0;
        _player = null;
    }

    /// <summary>A changed look is claimed again, so the page draws the new one.</summary>
    private void Restate()
    {
        if (_id == 0) return;
        Drop();
        Claim();
    }

    /// <summary>A message from the page for this ember: a frame as PNG data replaces the picture.</summary>
    internal async void Heard(JsonElement message)
    {
        if (!message.TryGetProperty("frame", out var frame) || frame.GetString() is not { } data) return;
        var comma = data.IndexOf(',');
        try
        {
            var bytes = Convert.FromBase64String(comma >= 0 ? data[(comma + 1)..] : data);
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
            }
            var image = new BitmapImage();
            await image.SetSourceAsync(stream);
            _picture.Source = image;
        }
        catch (FormatException) { }
    }

    /// <summary>The player's page is up; the claim made earlier is now being drawn.</summary>
    internal void PlayerReady() => _live?.Invoke();

    /// <summary>The player is gone: the claim is void and the picture stays.</summary>
    internal void PlayerFailed()
    {
        _id = 0;
        _player = null;
        Picture();
    }
}
