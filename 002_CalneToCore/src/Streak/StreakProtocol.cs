/*
 * Shared wire types for a sync: the signed-in account, the single mapping from an HTTP status to
 * Done, Retry or Drop, and the exception for a server that could not be reached.
 */
using System.Text.Json.Nodes;

namespace CalneTo.Core.Streak;

/// <summary>The account that issued the credential a sync ran under.</summary>
public sealed record SyncAccount(string UserId, string DeviceId, bool IsGuest = true);

/// <summary>
/// The one place that decides what an HTTP status means to a streak sync.
/// </summary>
public static class SyncVerdicts
{
    /// <summary>
    /// Arms are tried in order, so every status below 400 that is not 2xx, including 1xx and 3xx,
    /// retries. Example: 404 and 409 drop, 429 and 503 retry, and 418 drops.
    /// </summary>
    public static SyncVerdict Of(int status) => status switch
    {
        >= 200 and < 300 => SyncVerdict.Done,
        < 400 => SyncVerdict.Retry,
        401 or 408 or 429 => SyncVerdict.Retry,
        >= 500 => SyncVerdict.Retry,
        _ => SyncVerdict.Drop,
    };
}

/// <summary>Thrown when a turn that had already obtained its credential then fails to reach the
/// server at all — distinct from one that reached it and was answered with a status, because that
/// answer (even a 401) is a real outcome the caller decides on rather than a transport fault.</summary>
public sealed class SyncTransportException : Exception
{
    public SyncTransportException()
    {
    }

    public SyncTransportException(string message)
        : base(message)
    {
    }

    public SyncTransportException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
