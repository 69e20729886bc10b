/*
 * Tests the block by requesting a page and reporting whether anything answered, using a fresh,
 * uncached connection every time. LoadAsync turns any HTTP status into Answered, including
 * redirects because they are not followed. It sorts failures into socket, http, timeout and io
 * kinds, each with a code, and lets the caller's own cancellation propagate. OpenInBrowser hands
 * the test page to the shell and reports whether anything opened it.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CalneTo.Core.Setup;

namespace CalneTo.App.Services;

/// <summary>
/// A probe that asks the protection the question the user cares about: does a website
/// answer? Whether a site answers is exactly what the filter decides.
/// </summary>
public static class TestProbe
{
    private static readonly HttpClient s_http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        // Fresh connection every time, so a cached handshake can never pass
        // for an answer.
        PooledConnectionLifetime = TimeSpan.Zero,
        ConnectTimeout = ProtectionCheck.Timeout,
    })
    {
        // When this overall timeout expires, HttpClient throws TaskCanceledException while the
        // caller's token is not cancelled, which LoadAsync reports as a timeout.
        Timeout = ProtectionCheck.Timeout,
    };

    public static async System.Threading.Tasks.Task<ProbeAnswer> LoadAsync(Uri url, System.Threading.CancellationToken cancel)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // No caching anywhere on the way: the whole point is to reach whoever
            // is at the other end of this address *now*.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
            };
            // Asks the server to close the connection too, in addition to the handler never
            // reusing pooled connections.
            request.Headers.ConnectionClose = true;

            // ResponseHeadersRead returns as soon as the headers arrive; the body is never read,
            // because the status alone is the answer.
            using var response = await s_http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            // Any status counts, whether 200, 403 or 302, since a redirect is returned rather than
            // followed.
            return new ProbeAnswer.Answered((int)response.StatusCode);
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Net.Sockets.SocketException socket)
        {
            // The connection itself failed; report the socket's error code.
            return new ProbeAnswer.Failed("socket", (int)socket.SocketErrorCode);
        }
        catch (HttpRequestException ex)
        {
            // HttpRequestError's enum number gives the code when no socket error lies beneath.
            return new ProbeAnswer.Failed("http", (int)ex.HttpRequestError);
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            // The filter lets a cancellation the caller asked for propagate, so only the client's
            // own timeout lands here.
            return new ProbeAnswer.Failed("timeout", 0);
        }
        catch (System.IO.IOException)
        {
            return new ProbeAnswer.Failed("io", 0);
        }
    }

    public static bool OpenInBrowser()
    {
        try
        {
            // With shell execute, Start may return null when no new process is created; using
            // tolerates null, and this still counts as opened.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = ProtectionCheck.TestPage.ToString(),
                UseShellExecute = true,
            });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Nothing is registered to open a web address, and there is nothing to do
            // about that from here.
            return false;
        }
        catch (InvalidOperationException)
        {
            // Treated like a missing handler: the page did not open.
            return false;
        }
    }
}
