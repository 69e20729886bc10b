/*
 * Drives the journey screen's mate poses from one stopwatch. Script methods add tweens, flights or
 * a step, then call Run. Run raises Frame and hooks CompositionTarget.Rendering until nothing is
 * moving. Frame listeners pull each mate's transform from PoseOf, which computes it from the
 * clock, so no pose is stored between frames. The started, flying and Waiting sets decide
 * visibility. Say and Next serve a queue of speech lines and raise LineChanged.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using CalneTo.Core.Journey.Friends;

namespace CalneTo.App.Journey;

/// <summary>
/// The shared transform layer: each easing tween is a
/// pure function of the clock, pulsed by CompositionTarget.Rendering while any plays and
/// then stopped.
/// </summary>
internal sealed class FriendsStage
{
    public enum FlightKind { Hop, MyStep, SparkOut, SparkIn }

    /// <summary>Every transform a mate wears: bob, scale, turn, fade and glow.
    /// Records, so a frame check is one comparison.</summary>
    public readonly record struct Pose(double Dy = 0, double Scale = 1, double Turn = 0,
        double Alpha = 1, double Glow = 0)
    {
        public static readonly Pose Rest = new(Dy: 0);
        public static readonly Pose Hidden = new(Alpha: 0);
    }

    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly List<Tween> _tweens = [];
    /// <summary>
    /// Ids that have arrived through DropIn, Place or a hiding Fly. It only matters for ids listed
    /// in Waiting.
    /// </summary>
    private readonly HashSet<string> _started = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids hidden for the length of their flight.
    /// </summary>
    private readonly HashSet<string> _flying = new(StringComparer.Ordinal);
    private readonly Queue<string> _lines = new();
    /// <summary>
    /// True while OnRendering is subscribed, so Run never adds the handler twice.
    /// </summary>
    private bool _framing;

    public long Now => _clock.ElapsedMilliseconds;

    /// <summary>Ids that stay hidden until they have started (through DropIn or
    /// Place), so no mate shows before it arrives.</summary>
    public IReadOnlySet<string> Waiting { get; set; } = new HashSet<string>();
    /// <summary>The flights in progress; both ends are measured at play time.</summary>
    public List<Flight> Flights { get; } = [];
    public event Action? Frame;
    public event Action? LineChanged;

    public sealed record Flight(FlightKind Kind, long Start, long Length,
        Func<(double, double)?> From, Func<(double, double)?> To, TrailFriend? Friend)
    {
        public FrameworkElement? Art { get; set; }
        /// <summary>
        /// For example, Start 1000, Length 500 and now 1250 give 0.5; before Start it gives 0, and
        /// after the end it gives 1.
        /// </summary>
        public double Progress(long now) => Math.Clamp((double)(now - Start) / Length, 0, 1);
    }

    public Pose PoseOf(string id)
    {
        // A flying mate stays hidden whatever tweens it has.
        if (_flying.Contains(id)) return Pose.Hidden;
        if (Waiting.Contains(id) && !_started.Contains(id)) return Pose.Hidden;
        var now = Now;
        // The latest tween not yet over wins; one that has not started yet holds
        // its first pose.
        for (var i = _tweens.Count - 1; i >= 0; i--)
        {
            var t = _tweens[i];
            if (t.Id != id) continue;
            if (now < t.Start) return t.At(0);
            // For example, a tween at Start 2000 with Length 600 gives At(0.5) at now 2300. Tweens
            // that are over are skipped, so an older running tween or Rest shows through.
            if (now <= t.Start + t.Length) return t.At((double)(now - t.Start) / t.Length);
        }
        return Pose.Rest;
    }

    // Step response of an underdamped spring, so the curves overshoot before settling.
    private static double Spring(double seconds, double response, double damping)
    {
        // omega comes from the response period. damping must stay below 1, or the square root is
        // NaN; callers pass 0.4 to 0.5. At seconds 0 the result is 0, and it tends to 1.
        var omega = 2 * Math.PI / response;
        var wd = omega * Math.Sqrt(1 - damping * damping);
        return 1 - Math.Exp(-damping * omega * seconds)
            * (Math.Cos(wd * seconds) + damping * omega / wd * Math.Sin(wd * seconds));
    }

    /// <summary>
    /// Quadratic in, then quadratic out: 0.25 maps to 0.125, and 0.5 maps to 0.5.
    /// </summary>
    private static double EaseInOut(double t) => t < .5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;

    private void Add(Tween t) { _tweens.Add(t); Run(); }

    private static Task Wait(long ms, CancellationToken cancel)
        => ms > 0 ? Task.Delay(TimeSpan.FromMilliseconds(ms), cancel) : Task.CompletedTask;

    // --- scripts pulse these ---

    /// <summary>A mate arriving: drops in from above, growing and fading in;
    /// `still` is reduce motion — the mate just counts as started.</summary>
    public async Task DropIn(string id, long delay, bool still, CancellationToken cancel)
    {
        _started.Add(id);
        if (still) return;
        Add(new(id, Now + delay, 600, p =>
        {
            // p * .6 turns progress into seconds, since the tween lasts 600ms. At s = 0 the mate
            // sits 70 up at scale .55 and alpha 0. Alpha reaches 1 once s passes about .71.
            var s = Spring(p * .6, .45, .5);
            return new(-70 * (1 - s), .55 + .45 * s, 0, Math.Clamp(s * 1.4, 0, 1), 0);
        }));
        // Waits out the delay and the tween, so the caller resumes once the landing pose is
        // reached.
        await Wait(delay + 600, cancel);
    }

    /// <summary>A landing: a springy squash back to full size.</summary>
    public async Task Land(string id, bool still, CancellationToken cancel)
    {
        if (still) return;
        // Scale starts at .82 when the spring is 0 and springs back toward 1, overshooting first.
        Add(new(id, Now, 450, p => new(0, .82 + .18 * Spring(p * .45, .35, .4), 0, 1, 0)));
        await Wait(450, cancel);
    }

    /// <summary>One eased full turn; the wait runs a little past the tween.</summary>
    public async Task Climb(string id, bool still, CancellationToken cancel)
    {
        if (still) return;
        Add(new(id, Now, 720, p => new(0, 1, 360 * EaseInOut(p), 1, 0)));
        await Wait(760, cancel);
    }

    /// <summary>A glow that fades out over the tween.</summary>
    public async Task GlowOn(string id, CancellationToken cancel)
    {
        Add(new(id, Now, 1100, p => new(0, 1, 0, 1, 1 - p)));
        await Wait(1150, cancel);
    }

    /// <summary>Shows the mate at once, with no tween.</summary>
    public void Place(string id)
    {
        _started.Add(id);
        Run();
    }

    public async Task Fly(Flight flight, string? hide, CancellationToken cancel)
    {
        // The hidden mate also counts as started, so it shows when the flight ends even if it is
        // in Waiting.
        if (hide is not null) { _flying.Add(hide); _started.Add(hide); }
        Flights.Add(flight);
        Run();
        try { await Wait(flight.Length, cancel); }
        finally
        {
            Flights.Remove(flight);
            if (hide is not null) _flying.Remove(hide);
            Run();
        }
    }

    /// <summary>A straight glide by (dx, dy) over 640ms; the step is exposed
    /// while it runs.</summary>
    public (long Start, long Length, double Dx, double Dy)? EmberStep { get; private set; }
    public async Task Step(double dx, double dy, CancellationToken cancel)
    {
        EmberStep = (Now, 640, dx, dy);
        Run();
        try { await Wait(640, cancel); }
        finally { EmberStep = null; Run(); }
    }

    // One line on screen at once, 2.6s each; later lines wait their turn.
    public void Say(string text)
    {
        // A null Line means nothing is showing, so the text goes up at once.
        if (Line is null) Next(text);
        else _lines.Enqueue(text);
    }

    public string? Line { get; private set; }

    private async void Next(string? text)
    {
        Line = text;
        LineChanged?.Invoke();
        if (text is null) return;
        await Task.Delay(2600);
        // If Stop or another Next changed Line during the delay, this timer is stale and quits, so
        // the queue never advances twice.
        if (!ReferenceEquals(Line, text)) return;
        // Passing null clears the line and ends the chain.
        Next(_lines.Count > 0 ? _lines.Dequeue() : null);
    }

    public void Reset()
    {
        // Leaves the Rendering handler hooked; its next tick finds nothing moving and unhooks.
        // Speech and Waiting are left alone.
        _tweens.Clear();
        _started.Clear();
        _flying.Clear();
        Flights.Clear();
        EmberStep = null;
        Frame?.Invoke();
    }
    private void Run()
    {
        Frame?.Invoke();
        if (_framing) return;
        _framing = true;
        CompositionTarget.Rendering += OnRendering;
    }

    private void OnRendering(object? sender, object e)
    {
        var now = Now;
        // Only finished tweens go; tweens with a future Start stay.
        _tweens.RemoveAll(t => now > t.Start + t.Length);
        Frame?.Invoke();
        // Framing stops only when no tween, flight or step remains.
        if (_tweens.Count == 0 && Flights.Count == 0 && EmberStep is null)
        {
            CompositionTarget.Rendering -= OnRendering;
            _framing = false;
        }
    }

    /// <summary>Stops framing without running the tweens out, and clears the
    /// spoken lines.</summary>
    public void Stop()
    {
        // Tweens stay in the list, so a later Run resumes them against the clock.
        CompositionTarget.Rendering -= OnRendering;
        _framing = false;
        _lines.Clear();
        Line = null;
    }

    /// <param name="At">Normalized time to pose: offset, scale, turn, alpha, glow.</param>
    private sealed record Tween(string Id, long Start, long Length, Func<double, Pose> At);
}
