/*
 * Asks the loopback resolver itself for its health name, straight at the address it listens on,
 * and says whether the health answer came back. This tells a resolver that is shut apart from a
 * route to it that is broken.
 */
using System.Net;
using System.Net.Sockets;
using CalneTo.Core.Dns;
using CalneTo.Protection.Resolver;

namespace CalneTo.Service;

/// <summary>
/// The watched host: health.probe.calneto.app, which CalneTo's own resolver answers with its health address.
/// </summary>
internal static class WatchHost
{
    public const string Name = "health.probe.calneto.app";

    /// <summary>How long one ask waits for the answer.</summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);

    /// <summary>Whether the resolver on its first listen address answers the health name with the health address.</summary>
    public static async Task<bool> AnswersAsync(CancellationToken cancellation)
    {
        IPEndPoint server = ResolverParts.Listen[0];
        var query = new DnsMessage
        {
            Id = (ushort)Random.Shared.Next(ushort.MaxValue + 1),
            Flags = 0x0100,
            Questions = { new DnsMessage.Question(Name, DnsMessage.Types.A, DnsClass.Internet) },
        };
        using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(Wait);
        try
        {
            await socket.SendToAsync(query.Encode(), server, limit.Token).ConfigureAwait(false);
            byte[] buffer = new byte[1500];
            int got = await socket.ReceiveAsync(buffer, limit.Token).ConfigureAwait(false);
            var reply = DnsMessage.Parse(buffer.AsSpan(0, got));
            return reply is { IsResponse: true } && reply.Id == query.Id
                && reply.Answers.Any(a => a.Type == DnsMessage.Types.A && a.Data.AsSpan().SequenceEqual(SelfTestProbe.HealthAddress));
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            // Only the caller's own cancellation goes on up; silence or a refusal is a no.
            cancellation.ThrowIfCancellationRequested();
            return false;
        }
    }
}
