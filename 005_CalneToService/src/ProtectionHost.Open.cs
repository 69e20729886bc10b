/*
 * The browser's "open CalneTo" request. Open keeps the request for the session, where the app
 * picks it up with browser-take while it is fresh, and launches CalneTo in that session on the
 * page asked for, at most once every LaunchEvery per session.
 */
using CalneTo.Core.Extension;
using Microsoft.Extensions.Logging;

namespace CalneTo.Service;

internal sealed partial class ProtectionHost
{
    /// <summary>Keeps the open request for the app and launches it on the page; the answer body is empty.</summary>
    private string Open(uint session, HostRequest request, DateTimeOffset at)
    {
        lock (_requests)
        {
            if (!_requests.TryGetValue(session, out var list))
                _requests[session] = list = [];
            // Stale open requests go first, so the list holds only what the app may still act on.
            list.RemoveAll(r => !r.IsFresh(at));
            list.Add(request);
        }
        long now = Environment.TickCount64;
        bool launch;
        lock (_launched)
        {
            launch = !_launched.TryGetValue(session, out long last) || now - last >= (long)LaunchEvery.TotalMilliseconds;
            if (launch) _launched[session] = now;
        }
        if (launch)
        {
            bool started;
            lock (_agentLock)
                started = _sessions.Start(session, HostRequest.LaunchArgument(request.Page ?? "browsers"));
            if (!started)
                logger.LogInformation("CalneTo couldn't be opened from a browser; the request waits for the app.");
        }
        _links.Bump();
        return "{}";
    }
}
