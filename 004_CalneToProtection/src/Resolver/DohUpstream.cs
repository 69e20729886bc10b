/*
 * Sends a DNS query as the body of an HTTPS POST to one provider's endpoint and returns the raw
 * answer bytes, or null on any failure. The constructor builds one HttpClient whose connect
 * callback skips name resolution. Instead it dials the route's literal addresses, IPv4 before
 * IPv6, giving each its own short connect budget. AskAsync only builds the request, checks the
 * status and bounds the body size. The instance owns the client and its pooled connections until
 * Dispose.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CalneTo.Core.Dns;

namespace CalneTo.Protection.Resolver;

/// <summary>
/// The prepared encrypted answer road. DNS over HTTPS straight to the route's own provider address — no system DNS name is
/// ever resolved on the path and there is no stub in the middle — carrying the byte-for-byte POST form of RFC 8484
/// ("application/dns-message"). The provider names (e.g. dns.google / dns64.dns.google) live only in the
/// policy's family routes, carried by the admin profile or the console's privileged install flow, never hardcoded here.
/// </summary>
public sealed class DohUpstream : IDnsUpstream, IDisposable
{
    private static readonly MediaTypeHeaderValue DnsMessageType = new("application/dns-message");
    private readonly HttpClient _client;
    private readonly Uri _endpoint;
    private readonly string _id;

    public DohUpstream(FamilyRoute route, TimeSpan? timeout = null)
    {
        // Addresses are parsed once, here. A malformed literal makes IPAddress.Parse throw, so a
        // bad route fails at construction rather than on each query.
        var addresses = route.Addresses.Select(IPAddress.Parse).ToArray();
        // Pooled connections are reused but recycled every ten minutes and after two idle minutes.
        // Proxies, cookies and redirects are off, so a redirect response comes back as is and
        // AskAsync rejects it.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(3),
            UseProxy = false,
            UseCookies = false,
            AllowAutoRedirect = false,
            // The answer road dials the declared route address directly — no system DNS name is resolved on the path.
            ConnectCallback = (context, ct) => ConnectAsync(addresses, context.DnsEndPoint.Port, ct),
        };
        // The whole request times out after four seconds by default. HTTP/2 is asked for, and the
        // version policy allows a fall back to HTTP/1.1.
        _client = new HttpClient(handler)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(4),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };
        _endpoint = route.Endpoint;
        _id = route.Id;
    }

    // Address choice: IPv4 first, then IPv6, each under a short per-address budget (1.5 s) so a dead family never
    // holds the answer past its own deadline.
    private static async ValueTask<System.IO.Stream> ConnectAsync(IPAddress[] addresses, int port, CancellationToken cancellation)
    {
        // Keeps the latest failure so the final exception can carry it as its inner exception.
        Exception? last = null;
        // IPv4 sorts with key 0 and IPv6 with key 1, and the stable sort keeps the declared order
        // within each family. With no addresses the loop is skipped and the throw below carries a
        // null inner exception.
        foreach (var address in addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetworkV6 ? 1 : 0))
        {
            // The socket is created outside the try so a failed attempt can dispose it.
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // The per-address token is linked to the caller's, so either the 1.5 s budget or
                // outer cancellation ends this attempt.
                attempt.CancelAfter(TimeSpan.FromSeconds(1.5));
                await socket.ConnectAsync(new IPEndPoint(address, port), attempt.Token).ConfigureAwait(false);
                // On success the returned stream owns the socket, so closing the connection closes
                // the socket; the handler layers TLS on top of this stream.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception e) when (e is SocketException or OperationCanceledException)
            {
                socket.Dispose(); last = e;
                // A timeout on this address alone moves on to the next address. If the caller's
                // token is cancelled, the exception is rethrown and no further address is tried.
                if (cancellation.IsCancellationRequested) throw;
            }
        }
        // Reached when every address failed or none was given; AskAsync turns the failure into
        // null.
        throw new HttpRequestException("No address of the route answered.", last);
    }

    /// <summary>
    /// Every caught failure gives null rather than an exception, including the caller's own
    /// cancellation and the client timeout, which surfaces as TaskCanceledException.
    /// </summary>
    public async Task<byte[]?> AskAsync(ReadOnlyMemory<byte> query, CancellationToken cancellation)
    {
        try
        {
            using var content = new ReadOnlyMemoryContent(query);
            content.Headers.ContentType = DnsMessageType;
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = content };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
            // ResponseContentRead buffers the whole body before returning, so the client timeout
            // also covers the download.
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellation).ConfigureAwait(false);
            // Any status outside 2xx counts as no answer, including a redirect that was not
            // followed.
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
            // 12 bytes is the fixed DNS header and 65535 the largest DNS message, so a 5-byte
            // error body yields null.
            return body.Length is >= 12 and <= 65535 ? body : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.IO.IOException or OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Releases the client and, with it, the handler's pooled connections.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
