/*
 * Turns a socket close code into a named close, says whether that close should be retried at all,
 * and works out the jittered wait before the next attempt.
 */
namespace CalneTo.Core.Community;

public static class CommunityCloses
{
    /// <summary>The named-close mapping at the dependency edge.</summary>
    public static CommunityClose Of(int code) => code switch
    {
        4001 => CommunityClose.TokenExpired,
        4003 => CommunityClose.RateLimited,
        4005 => CommunityClose.TooMany,
        4004 => CommunityClose.ServerRestart,
        _ => CommunityClose.Dropped,
    };

    /// <summary>Whether a close asks for a retry at all.</summary>
    public static bool Retries(this CommunityClose close) => close is not (CommunityClose.TooMany or CommunityClose.Refused);

    /// <summary>The reconnect delay — 1,000ms·2^attempt capped at 30s, scaled by
    /// <paramref name="random"/> (uniform in [0,1), injected so the law stays pure);
    /// a server restart waits 2s more, still capped at 30s.</summary>
    public static TimeSpan Delay(this CommunityClose close, int attempt, double random)
    {
        // The attempt is clamped to 0..5, so the base runs 1s, 2s, 4s, 8s, 16s, then 32s cut to
        // 30s. Negative attempts act as 0.
        var backoff = Math.Min(30_000, 1_000 << Math.Min(Math.Max(attempt, 0), 5));
        var delay = (int)(backoff * random);
        // Example: attempt 2 with random 0.5 gives 4,000·0.5 = 2,000ms, and a server restart
        // raises that to 4,000ms.
        if (close == CommunityClose.ServerRestart) delay = Math.Min(30_000, 2_000 + delay);
        return TimeSpan.FromMilliseconds(delay);
    }
}
