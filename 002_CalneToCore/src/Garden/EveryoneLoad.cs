/*
 * Where the everyone-wide garden read stands: facts in hand, or no facts and why (offline, or the
 * server failed). The garden page keeps one of these and draws from it; null means nothing has
 * been read or has failed yet.
 */
namespace CalneTo.Core.Garden;

/// <summary>The everyone read as the page holds it: ready facts, or unavailable and why.</summary>
/// <param name="Ready">The facts to draw; null when the read is unavailable.</param>
/// <param name="Offline">The read failed for want of a network.</param>
/// <param name="Server">The read reached the server and the server failed.</param>
public sealed record EveryoneLoad(EveryoneFacts? Ready, bool Offline, bool Server)
{
    /// <summary>A read that gave facts.</summary>
    public static EveryoneLoad Of(EveryoneFacts facts) => new(facts, false, false);

    /// <summary>A read that gave nothing, with the reason.</summary>
    public static EveryoneLoad Unavailable(bool offline, bool server) => new(null, offline, server);
}
