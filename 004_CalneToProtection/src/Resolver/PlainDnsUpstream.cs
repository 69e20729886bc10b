/*
 * Relays a DNS query over plain DNS to one provider's addresses and returns the first reply
 * received, or null. AskAsync reads the server list fresh for each query and walks it IPv4 first,
 * trying UDP under the per-server budget. A truncated UDP reply triggers a TCP retry to the same
 * address under twice that budget, and the truncated reply is kept if TCP fails. Only a silent or
 * failed UDP attempt moves on to the next address. Socket errors and timeouts become null, not
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CalneTo.Core.Dns;

namespace CalneTo.Protection.Resolver;

/// <summary>
/// The plain relay road to one provider: each address of the route gets its own attempt under a short per-server
/// budget (two seconds by default, IPv4 addresses before IPv6 — a dead server must never hold the whole answer to its end),
/// UDP first with a TC=1 answer upgraded to TCP. Silence (null) makes the
/// caller try the next provider; the protections of every hop are the caller's (Accept + match + suitability). The endpoints are the
/// provider's own public recursives — the route allow-list names them by exact address. Constructs nothing by default.
/// </summary>
public sealed class PlainDnsUpstream : IDnsUpstream
{
    /// <summary>
    /// Invoked on every query, so the address list can change between calls without rebuilding the
    /// upstream.
    /// </summary>
    private readonly Func<IReadOnlyList<System.Net.IPEndPoint>> _servers;
    /// <summary>
    /// The budget for one UDP attempt; a TCP retry gets double this.
    /// </summary>
    private readonly TimeSpan _perServer;
    private readonly string _id;

    public PlainDnsUpstream(string id, Func<IReadOnlyList<System.Net.IPEndPoint>> servers, TimeSpan? perServer = null)
    {
        _servers = servers;
        _perServer = perServer ?? TimeSpan.FromSeconds(2);
        _id = id;
    }

    /// <summary>Builds one provider leg's road from the policy's literal route form, port 53 whatever the stored form carried.</summary>
    public static PlainDnsUpstream ForRoute(FamilyRoute route) =>
        new(route.Id, () => route.Addresses.Select(a => new System.Net.IPEndPoint(IPAddress.Parse(a), 53)).ToList());

    public async Task<byte[]?> AskAsync(ReadOnlyMemory<byte> query, CancellationToken cancellation)
    {
        var servers = _servers();
        // IPv4 sorts before IPv6, and the stable sort keeps the supplier's order within each
        // family.
        foreach (var server in servers.OrderBy(s => s.AddressFamily == AddressFamily.InterNetworkV6 ? 1 : 0))
        {
            // Cancellation noticed between servers ends the search with null instead of an
            // exception.
            if (cancellation.IsCancellationRequested) return null;
            var answer = await AskUdpAsync(server, query, cancellation).ConfigureAwait(false);
            if (answer is not null)
            {
                // A reply that DnsMessage cannot parse is returned as received, with no TCP retry.
                var message = DnsMessage.Parse(answer);
                if (message is not null && message.IsTruncated)
                    answer = (await AskTcpAsync(server, query, cancellation).ConfigureAwait(false)) ?? answer;
                // Any UDP reply, truncated or not, ends the search, so later servers are not
                // asked.
                return answer;
            }
        }
        return null;
    }

    private async Task<byte[]?> AskUdpAsync(System.Net.IPEndPoint server, ReadOnlyMemory<byte> query, CancellationToken cancellation)
    {
        using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked token ends the connect, the send and every receive once the budget (two
        // seconds by default) is spent or the caller cancels.
        attempt.CancelAfter(_perServer);
        try
        {
            // Connecting a UDP socket fixes its peer, so the operating system drops datagrams from
            // any other source.
            await socket.ConnectAsync(server, attempt.Token).ConfigureAwait(false);
            await socket.SendAsync(query, SocketFlags.None, attempt.Token).ConfigureAwait(false);
            // Sized for the largest possible DNS message so a datagram is never cut short.
            var buffer = new byte[65535];
            // The big-endian transaction ID from the query's first two bytes: bytes 0x1A and 0x2B
            // give 0x1A2B. The query must therefore be at least two bytes long.
            var id = (ushort)((query.Span[0] << 8) | query.Span[1]);
            int read;
            // Datagrams shorter than the 12-byte header, or carrying another ID, are discarded.
            // The wait goes on until a match arrives or the budget cancels it.
            do { read = await socket.ReceiveAsync(buffer, SocketFlags.None, attempt.Token).ConfigureAwait(false); }
            while (read < 12 || (ushort)((buffer[0] << 8) | buffer[1]) != id);
            // The range copies just the bytes read into a new array.
            return buffer[..read];
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException) { return null; }
    }

    private async Task<byte[]?> AskTcpAsync(System.Net.IPEndPoint server, ReadOnlyMemory<byte> query, CancellationToken cancellation)
    {
        // A null from DnsFraming.Frame ends the attempt before any connection is made.
        var framed = DnsFraming.Frame(query.Span);
        if (framed is null) return null;
        using var socket = new Socket(server.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // TCP needs a handshake, a send and two reads, so its budget is double the UDP one: four
        // seconds by default.
        attempt.CancelAfter(_perServer * 2);
        try
        {
            await socket.ConnectAsync(server, attempt.Token).ConfigureAwait(false);
            await socket.SendAsync(framed, SocketFlags.None, attempt.Token).ConfigureAwait(false);
            var head = new byte[2];
            // The two-byte length prefix; if the peer closes before both bytes arrive, the result
            // is null.
            if (!await ReadExactlyAsync(socket, head, attempt.Token).ConfigureAwait(false)) return null;
            // Big-endian: bytes 0x01 and 0x2C give a 300-byte body. A zero length yields an empty
            // array, because the read below then succeeds at once.
            var length = (head[0] << 8) | head[1];
            var body = new byte[length];
            return await ReadExactlyAsync(socket, body, attempt.Token).ConfigureAwait(false) ? body : null;
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Loops because one receive may return fewer bytes than asked for. A zero-byte receive means
    /// the peer closed, which returns false rather than a part-filled buffer. Cancellation and
    /// socket errors propagate to the caller.
    /// </summary>
    internal static async Task<bool> ReadExactlyAsync(Socket socket, Memory<byte> into, CancellationToken cancellation)
    {
        var at = 0;
        while (at < into.Length)
        {
            var read = await socket.ReceiveAsync(into.Slice(at), SocketFlags.None, cancellation).ConfigureAwait(false);
            if (read == 0) return false;
            at += read;
        }
        return true;
    }
}
