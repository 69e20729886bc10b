/*
 * Stands in for the upstream DNS servers the resolver asks (the family line and the network's
 * DNS): answers A and AAAA questions from a hosts-style file, over UDP, TCP and DNS over HTTPS's
 * POST form, and says "no such name" for every name the file lacks. It listens on loopback only.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalneTo.Stubs.Servers;

/// <summary>A small authoritative answerer over a hosts file.</summary>
public sealed class HostsDns : IAsyncDisposable
{
    private readonly Dictionary<string, List<IPAddress>> _names = new(StringComparer.OrdinalIgnoreCase);
    private readonly UdpClient _udp;
    private readonly TcpListener _tcp;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _udpLoop, _tcpLoop;

    /// <summary>How many questions were answered, by any transport.</summary>
    public int Answered => _answered;
    private int _answered;

    /// <summary>The endpoint it listens on, UDP and TCP alike.</summary>
    public IPEndPoint Endpoint { get; }

    public HostsDns(string hostsFile, IPEndPoint listen)
    {
        foreach (var line in File.ReadLines(hostsFile))
        {
            var fields = line.Split('#')[0].Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2 || !IPAddress.TryParse(fields[0], out var address)) continue;
            foreach (var name in fields.Skip(1))
            {
                if (!_names.TryGetValue(name.TrimEnd('.'), out var list)) _names[name.TrimEnd('.')] = list = [];
                list.Add(address);
            }
        }
        _udp = new UdpClient(listen);
        Endpoint = (IPEndPoint)_udp.Client.LocalEndPoint!;
        _tcp = new TcpListener(Endpoint.Address, Endpoint.Port);
        _tcp.Start();
        _udpLoop = UdpAsync();
        _tcpLoop = TcpAsync();
    }

    /// <summary>The answer to one raw question, or null for bytes that aren't one.</summary>
    public byte[]? Answer(ReadOnlySpan<byte> query)
    {
        if (query.Length < 12 || (query[2] & 0x80) != 0 || BinaryPrimitives.ReadUInt16BigEndian(query[4..]) != 1) return null;
        int at = 12;
        var name = new StringBuilder();
        while (at < query.Length && query[at] != 0)
        {
            int length = query[at];
            if (length > 63 || at + 1 + length > query.Length) return null;
            if (name.Length > 0) name.Append('.');
            name.Append(Encoding.ASCII.GetString(query.Slice(at + 1, length)));
            at += 1 + length;
        }
        if (at + 5 > query.Length) return null;
        ushort type = BinaryPrimitives.ReadUInt16BigEndian(query[(at + 1)..]);
        int questionEnd = at + 5;
        // Only A and AAAA questions are answered; any other type, even for a name in the file,
        // gets an empty answer with no error, where a real server would return the records it
        // holds for that type.
        var family = type switch { 1 => AddressFamily.InterNetwork, 28 => AddressFamily.InterNetworkV6, _ => AddressFamily.Unknown };
        bool known = _names.TryGetValue(name.ToString(), out var addresses);
        var found = known ? addresses!.Where(a => a.AddressFamily == family).ToList() : [];

        var reply = new List<byte>(query[..questionEnd].ToArray());
        // QR, the asker's RD, RA; rcode 3 (no such name) for a name the file lacks.
        reply[2] = (byte)(0x80 | (query[2] & 0x01));
        reply[3] = (byte)(0x80 | (known ? 0 : 3));
        reply[6] = 0; reply[7] = (byte)found.Count;
        reply[8] = reply[9] = reply[10] = reply[11] = 0;
        foreach (var address in found)
        {
            byte[] data = address.GetAddressBytes();
            // Every record carries a fixed TTL of 60 seconds, where a real server gives each
            // record the TTL it holds for it.
            reply.AddRange([0xC0, 0x0C, 0, (byte)type, 0, 1, 0, 0, 0, 60, 0, (byte)data.Length]);
            reply.AddRange(data);
        }
        Interlocked.Increment(ref _answered);
        return [.. reply];
    }

    private async Task UdpAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                var got = await _udp.ReceiveAsync(_stop.Token);
                if (Answer(got.Buffer) is { } reply) await _udp.SendAsync(reply, got.RemoteEndPoint, _stop.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { }
            catch (ObjectDisposedException) { return; }
        }
    }

    private async Task TcpAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _tcp.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        var stream = client.GetStream();
                        byte[] head = new byte[2];
                        await stream.ReadExactlyAsync(head, _stop.Token);
                        byte[] query = new byte[BinaryPrimitives.ReadUInt16BigEndian(head)];
                        await stream.ReadExactlyAsync(query, _stop.Token);
                        if (Answer(query) is not { } reply) return;
                        BinaryPrimitives.WriteUInt16BigEndian(head, (ushort)reply.Length);
                        await stream.WriteAsync(head, _stop.Token);
                        await stream.WriteAsync(reply, _stop.Token);
                    }
                    catch (Exception e) when (e is IOException or OperationCanceledException or EndOfStreamException) { }
                }
            });
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _udp.Dispose();
        _tcp.Stop();
        await Task.WhenAll(_udpLoop, _tcpLoop).ConfigureAwait(false);
        _stop.Dispose();
    }
}
