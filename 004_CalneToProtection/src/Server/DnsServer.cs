/*
 * Listens for DNS questions on loopback UDP and TCP sockets, passes each one to the protection
 * resolver, and sends back whatever it answers. Bind opens a UDP socket and a TCP listener on the
 * same port for each endpoint, and the UDP loop and the TCP accept loop run on those sockets until
 * the shared cancellation source fires. Both paths add every complete question to one counter and
 * draw from one semaphore of 1024 slots. When no slot is free, UDP drops the work and TCP waits.
 * DisposeAsync cancels the source, closes the sockets to end pending receives and accepts, then
 * waits up to five seconds for the loop tasks.
 */
using System.Net;
using System.Net.Sockets;
using CalneTo.Core.Dns;
using CalneTo.Protection.Resolver;

namespace CalneTo.Protection.Server;

/// <summary>A DNS listener on loopback addresses, over UDP and TCP, that hands each question
/// to the protection resolver.</summary>
public sealed class DnsServer : IAsyncDisposable
{
    /// <summary>
    /// A TCP connection is closed if it does not deliver a complete question and get a slot within
    /// this span. The timer restarts for each question.
    /// </summary>
    private static readonly TimeSpan TcpIdle = TimeSpan.FromSeconds(10);

    private readonly ProtectionResolver _resolver;
    private readonly IReadOnlyList<IPEndPoint> _endpoints;
    /// <summary>
    /// Updated with Interlocked from concurrent tasks. It counts every complete question, including
    /// UDP ones that are later dropped for lack of capacity.
    /// </summary>
    private long _received;
    private readonly List<Socket> _udp = [], _tcp = [];
    private readonly List<Task> _loops = [];
    /// <summary>
    /// Shared by UDP and TCP, so at most 1024 questions are being resolved at once across all
    /// sockets.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(1024, 1024);
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>Endpoints that could not be bound.</summary>
    public List<IPEndPoint> SkippedEndpoints { get; } = [];

    public DnsServer(ProtectionResolver resolver, IReadOnlyList<IPEndPoint> endpoints)
    {
        // The check runs before any socket exists, so a non-loopback endpoint fails construction
        // rather than binding.
        if (endpoints.Any(e => !IPAddress.IsLoopback(e.Address)))
            throw new ArgumentException("The DNS server listens on loopback addresses only.", nameof(endpoints));
        _resolver = resolver;
        _endpoints = endpoints;
    }

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even on 32-bit platforms.
    /// </summary>
    public long Received => Interlocked.Read(ref _received);

    /// <summary>
    /// Binds every endpoint and starts a UDP receive loop and a TCP accept loop on each. An address
    /// this machine doesn't have (no IPv6 loopback, say) is skipped; any other failure to bind, such
    /// as the port being taken, throws, leaving what was bound for DisposeAsync to close.
    /// </summary>
    public void Start()
    {
        foreach (var endpoint in _endpoints)
        {
            try { Bind(endpoint); }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.AddressNotAvailable or SocketError.AddressFamilyNotSupported)
            { SkippedEndpoints.Add(endpoint); }
        }
        for (var i = 0; i < _udp.Count; i++)
        {
            var (udp, tcp) = (_udp[i], _tcp[i]);
            _loops.Add(Task.Run(() => UdpLoopAsync(udp)));
            _loops.Add(Task.Run(() => TcpAcceptLoopAsync(tcp)));
        }
    }

    /// <summary>The endpoints actually bound, with the port each received (the same for UDP and TCP).</summary>
    public IReadOnlyList<IPEndPoint> Bound => [.. _udp.Select(s => (IPEndPoint)s.LocalEndPoint!)];

    private void Bind(IPEndPoint endpoint)
    {
        var udp = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // Stops another socket from binding the same address and port alongside this one.
            udp.ExclusiveAddressUse = true;
            // Turn off SIO_UDP_CONNRESET so an ICMP port-unreachable cannot fail later receives.
            // The control code is Windows' own; elsewhere there is no such reset to turn off.
            if (OperatingSystem.IsWindows()) udp.IOControl(unchecked((int)0x9800000C), [0, 0, 0, 0], null);
            // With DualMode off, an IPv6 loopback socket does not also take IPv4 traffic.
            if (endpoint.AddressFamily == AddressFamily.InterNetworkV6) udp.DualMode = false;
            udp.Bind(endpoint);
        }
        catch { udp.Dispose(); throw; }

        // Bind the TCP listener to the port the UDP socket actually received, so an
        // ephemeral port yields one listener, not two unrelated ones.
        var actual = (IPEndPoint)udp.LocalEndPoint!;
        var tcp = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            tcp.ExclusiveAddressUse = true;
            if (endpoint.AddressFamily == AddressFamily.InterNetworkV6) tcp.DualMode = false;
            tcp.Bind(new IPEndPoint(endpoint.Address, actual.Port));
            tcp.Listen(256);
        }
        catch { udp.Dispose(); tcp.Dispose(); throw; }

        // Sockets are recorded only after both have bound, so the two lists stay paired and never
        // hold a half-bound endpoint.
        _udp.Add(udp);
        _tcp.Add(tcp);
    }

    private async Task UdpLoopAsync(Socket socket)
    {
        var stop = _stopping.Token;
        var any = socket.AddressFamily == AddressFamily.InterNetworkV6
            ? new IPEndPoint(IPAddress.IPv6Any, 0) : new IPEndPoint(IPAddress.Any, 0);
        while (!stop.IsCancellationRequested)
        {
            // Each datagram gets a fresh buffer because the resolve task keeps a slice of it while
            // the loop goes on receiving.
            var buffer = new byte[4096];
            SocketReceiveFromResult received;
            // Cancellation or a closed socket ends the loop; any other socket error skips only
            // that receive.
            try { received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            Interlocked.Increment(ref _received);

            // Capacity is checked before a task exists — the limit bounds concurrency,
            // not what accumulates behind it.  Past it, only a self-test question is
            // answered; anything else is dropped.
            if (!_slots.Wait(0))
            {
                // This is answered inline on the receive loop without taking a slot.
                var answer = _resolver.AnswerSelfTest(buffer.AsSpan(0, received.ReceivedBytes));
                if (answer is not null)
                {
                    try { await socket.SendToAsync(answer, SocketFlags.None, received.RemoteEndPoint, stop).ConfigureAwait(false); }
                    catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
                }
                continue;
            }
            var question = buffer.AsMemory(0, received.ReceivedBytes);
            var from = received.RemoteEndPoint;
            // The task owns the slot taken above and releases it in finally, whatever the outcome.
            _ = Task.Run(async () =>
            {
                try
                {
                    var answer = await _resolver.ResolveAsync(question, stop).ConfigureAwait(false);
                    if (answer is null) return;   // nothing to answer — drop
                    answer = FitUdp(question.Span, answer);
                    await socket.SendToAsync(answer, SocketFlags.None, from, stop).ConfigureAwait(false);
                }
                catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { }
                finally { _slots.Release(); }
            }, stop);
        }
    }

    /// <summary>Answers up to 512 bytes, or up to the client's advertised UDP payload size, go back
    /// whole. Larger ones are sent truncated; an answer that cannot be parsed is cut down to its header.</summary>
    internal static byte[] FitUdp(ReadOnlySpan<byte> question, byte[] answer)
    {
        // For example, if the question advertises 1232 bytes, a 900-byte answer is returned
        // unchanged, while a 1500-byte answer is parsed and re-encoded as truncated. If the
        // question cannot be parsed or has no advertised size, the budget stays 512.
        if (answer.Length <= 512) return answer;
        var budget = CalneTo.Core.Dns.DnsMessage.Parse(question)?.MaxUdpPayload
            ?? 512;
        if (answer.Length <= budget) return answer;
        var target = CalneTo.Core.Dns.DnsMessage.Parse(answer);
        // answer[..12] keeps just the 12-byte DNS header when the answer itself cannot be parsed.
        return target?.Truncated().Encode() ?? answer[..12];
    }

    private async Task TcpAcceptLoopAsync(Socket listener)
    {
        var stop = _stopping.Token;
        while (!stop.IsCancellationRequested)
        {
            Socket client;
            try { client = await listener.AcceptAsync(stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            // Each connection runs on its own task so a slow client cannot hold up accepts.
            _ = Task.Run(() => TcpClientAsync(client, stop), stop);
        }
    }

    private async Task TcpClientAsync(Socket client, CancellationToken stop)
    {
        using (client)
        {
            // Sends each framed answer at once instead of waiting to coalesce small writes.
            client.NoDelay = true;
            var head = new byte[2];
            while (!stop.IsCancellationRequested)
            {
                // A new linked source for each question restarts the idle timer while still
                // honouring stop.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(stop);
                idle.CancelAfter(TcpIdle);
                try
                {
                    // Each TCP message is prefixed with a two-byte big-endian length. A false
                    // result ends the connection.
                    if (!await PlainDnsUpstream.ReadExactlyAsync(client, head, idle.Token).ConfigureAwait(false)) break;
                    // For example, the bytes 0x00 0x1D give 29, so at most 65535 bytes can be
                    // declared.
                    var declared = (head[0] << 8) | head[1];
                    // A length shorter than the 12-byte DNS header closes the connection.
                    if (declared < 12) break;
                    var question = new byte[declared];
                    if (!await PlainDnsUpstream.ReadExactlyAsync(client, question, idle.Token).ConfigureAwait(false)) break;
                    Interlocked.Increment(ref _received);

                    // Past capacity the connection waits rather than shedding work.
                    await _slots.WaitAsync(idle.Token).ConfigureAwait(false);
                    byte[]? answer;
                    // Resolution uses stop rather than the idle token, so a slow answer is not cut
                    // off by the idle timer.
                    try { answer = await _resolver.ResolveAsync(question, stop).ConfigureAwait(false); }
                    finally { _slots.Release(); }
                    // A null answer or a failed framing skips the reply but keeps the connection
                    // open for the next question.
                    if (answer is null || DnsFraming.Frame(answer) is not { } framed) continue;
                    await client.SendAsync(framed, SocketFlags.None, stop).ConfigureAwait(false);
                }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { break; }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first lets the loops see the stop. Disposing the sockets afterwards breaks
        // any pending receive or accept.
        await _stopping.CancelAsync().ConfigureAwait(false);
        foreach (var socket in _udp.Concat(_tcp)) socket.Dispose();
        // The timeout is swallowed so disposal finishes even if a loop does not stop in time.
        try { await Task.WhenAll(_loops).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (TimeoutException) { }
        _stopping.Dispose();
    }

}
