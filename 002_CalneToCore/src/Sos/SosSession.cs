namespace CalneTo.Core.Sos;

/// <summary>
/// One triggered sit, as the store keeps it. Kept between windows through the
/// reopen so the lock runs on the real start and end times.
/// </summary>
public sealed record SosSession(
    DateTimeOffset StartedAt,
    DateTimeOffset LockEndsAt,
    long TotalMs,
    int Extensions,
    bool Locked,
    bool Auto = false)
{
    /// <summary>The computer comes back on its own when it is over.</summary>
    public bool Released(DateTimeOffset now) => now >= LockEndsAt;

    /// <summary>What is left of it.</summary>
    public long RemainingMs(DateTimeOffset now) =>
        Math.Max((long)Math.Round((LockEndsAt - now).TotalMilliseconds), 0);

    /// <summary>How long has been spent on it.</summary>
    public long ElapsedMs(DateTimeOffset now) =>
        Math.Max((long)Math.Round((now - StartedAt).TotalMilliseconds), 0);
}
