/*
 * Keeps a trusted time by pairing one verified server time with the boot clock's uptime and adding
 * the uptime elapsed since. Adopt seeds an anchor after a verified answer and Restore brings back
 * a persisted one. Both refuse anything that would move a trusted clock backwards. Now falls back
 * to the wall clock, marked provisional, when there is no anchor or the anchor belongs to another
 * boot session. WallClockOffset and WallClockJump compare the wall clock against a trusted Now.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// A clock reading, and whether it can be believed.
/// 
/// Trusted readings come from a verified server answer. Provisional readings
/// fall back to the wall clock while no answer has been believed.
/// </summary>
public readonly record struct TrustedNow
{
    private TrustedNow(DateTimeOffset date, bool isTrusted)
    {
        Date = date;
        IsTrusted = isTrusted;
    }

    public DateTimeOffset Date { get; }
    public bool IsTrusted { get; }

    /// <summary>What a verified server answer said.</summary>
    public static TrustedNow Trusted(DateTimeOffset date) => new(date, true);

    /// <summary>The wall clock, for when no answer has been believed this boot.</summary>
    public static TrustedNow Provisional(DateTimeOffset date) => new(date, false);
}

/// <summary>
/// One fixed point on the boot clock. The fields describe one continuous
/// clock reading, taken together: `BootSession` says what `ContinuousSeconds`
/// counts within, and `ContinuousSeconds` with `ServerTime` is a fixed point
/// on that clock. Update one and not the others, and `Now` interpolates
/// against a point the device never had.
/// 
/// `Kid` records which key vouched, `null` where none was named.
/// </summary>
public sealed record TimeAnchor : IJsonOnDeserialized
{
    public TimeAnchor() { }

    [SetsRequiredMembers]
    public TimeAnchor(DateTimeOffset serverTime, double continuousSeconds, string bootSession, string? kid = null)
    {
        ServerTime = serverTime;
        ContinuousSeconds = continuousSeconds;
        BootSession = bootSession;
        Kid = kid;
    }

    [JsonPropertyName("serverTime")] public required DateTimeOffset ServerTime { get; init; }
    [JsonPropertyName("continuousSeconds")] public required double ContinuousSeconds { get; init; }
    [JsonPropertyName("bootSession")] public required string BootSession { get; init; }
    [JsonPropertyName("kid")] public string? Kid { get; init; }

    void IJsonOnDeserialized.OnDeserialized()
    {
        if (BootSession is null)
            throw new JsonException("An anchor needs its boot session.");
    }
}

/// <summary>
/// Interpolates trusted time off the monotonic boot clock between server
/// answers, never off the wall clock, which a user can set at will.
/// 
/// `WallClock` is consulted only for the provisional fallback `Now` reports
/// while the anchor does not describe this boot, and for measuring how far the
/// wall clock has drifted.
/// </summary>
public sealed class TrustedClock(IBootClock boot, TimeProvider wallClock, TimeAnchor? anchor = null)
{
    /// <summary>
    /// How far the wall clock may drift from the trusted clock before it
    /// counts as a jump.
    /// </summary>
    public static readonly TimeSpan JumpTolerance = TimeSpan.FromSeconds(120);

    public IBootClock Boot { get; } = boot;

    public TimeProvider WallClock { get; } = wallClock;

    /// <summary>
    /// Replaced only by Adopt or Restore, each time as a whole anchor, so its fields always come
    /// from one reading.
    /// </summary>
    public TimeAnchor? Anchor { get; private set; } = anchor;

    /// <summary>
    /// Seed or advance the anchor from an answer just verified.
    /// 
    /// Refuses, and leaves the clock untouched, when `serverTime` is older than
    /// the trusted present: the clock never steps backwards.
    /// </summary>
    public bool Adopt(DateTimeOffset serverTime, string? kid = null)
    {
        var now = Now();
        // While Now is provisional, for example after a reboot, any server time is taken, even one
        // behind the wall clock. A time equal to the trusted present is also accepted.
        if (now.IsTrusted && serverTime < now.Date) return false;

        Anchor = new TimeAnchor(serverTime, Boot.SecondsSinceBoot(), Boot.BootSession(), kid);
        return true;
    }

    /// <summary>
    /// Adopt a persisted anchor, keeping its `Kid`.
    /// 
    /// Refuses an anchor from another boot session or one taken later in
    /// uptime than the present, and, as `Adopt` does, one that would not move
    /// a trusted clock forwards.
    /// </summary>
    public bool Restore(TimeAnchor saved)
    {
        var continuous = Boot.SecondsSinceBoot();
        var session = Boot.BootSession();
        // Example: an anchor saved at 100 seconds of uptime is refused at 90 seconds, since this
        // session has not yet reached that uptime.
        if (saved.BootSession != session || saved.ContinuousSeconds > continuous) return false;

        // Projects the saved time to the present. An anchor saved at 100 seconds with time T and
        // restored at 160 seconds gives T plus 60 seconds.
        var serverTime = saved.ServerTime + Seconds(continuous - saved.ContinuousSeconds);
        var now = Now();
        // An equal projected time is refused here, where Adopt would accept it.
        if (now.IsTrusted && serverTime <= now.Date) return false;

        Anchor = saved;
        return true;
    }

    /// <summary>
    /// The present time, from monotonic uptime alone, trusted only when the
    /// anchor belongs to this boot session.
    /// </summary>
    public TrustedNow Now()
    {
        // No anchor, or one from another session, yields the wall clock marked untrusted. The
        // stored anchor is not changed by this.
        if (Anchor is not { BootSession: var session } anchor || session != Boot.BootSession())
            return TrustedNow.Provisional(WallClock.GetUtcNow());

        // Clamped at zero, so an uptime reading below the anchor's gives the anchor time itself
        // and never an earlier one.
        var elapsed = Math.Max(0.0, Boot.SecondsSinceBoot() - anchor.ContinuousSeconds);
        return TrustedNow.Trusted(anchor.ServerTime + Seconds(elapsed));
    }

    /// <summary>
    /// How far the wall clock has drifted from the trusted clock, or `null`
    /// with nothing trusted to compare against.
    /// 
    /// Positive means the wall clock is ahead of the trusted present.
    /// </summary>
    public TimeSpan? WallClockOffset()
    {
        var now = Now();
        // Example: a wall clock at 12:05:00 against a trusted 12:00:00 gives plus five minutes. A
        // provisional Now gives null, since it is the wall clock itself.
        return now.IsTrusted ? WallClock.GetUtcNow() - now.Date : null;
    }

    /// <summary>
    /// The wall clock's drift, but only once it exceeds `JumpTolerance` in
    /// either direction; `null` otherwise.
    /// </summary>
    public TimeSpan? WallClockJump()
    {
        // The comparison is strict, so an offset of exactly 120 seconds either way is not a jump,
        // while the five-minute example is.
        return WallClockOffset() is { } offset && offset.Duration() > JumpTolerance
            ? offset
            : null;
    }

    /// <summary>
    /// A count of seconds as a `TimeSpan`, rounded to whole ticks rather than
    /// truncated.
    /// </summary>
    internal static TimeSpan Seconds(double seconds) => TimeSpan.FromTicks((long)Math.Round(seconds * (double)TimeSpan.TicksPerSecond));
}
