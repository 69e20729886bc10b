/*
 * Builds one process-wide ThreadsHub whose transport sends each request through the signed-in
 * account or, with no sign-in, through the account's raw read. Hub creates the hub on its first
 * call and subscribes to account changes, so the hub's member id follows sign-in and sign-out.
 * SendAsync turns every reply into a KipAnswer and answers null whenever no request is sent or no
 * reply comes back.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using CalneTo.App.Services;
using CalneTo.Core.Community.Threads;
using CalneTo.Core.Kip;

namespace CalneTo.App.Community.Threads;

/// <summary>
/// Wires the shared <see cref="ThreadsHub"/> to the live account. The transport
/// handed down renders the request itself, inside the single-flight chain
/// beneath it -- so a refreshed token rides the replayed attempt, and a request
/// answered mid-swap never replays against another account's door.
/// </summary>
internal static class ThreadsLink
{
    private static ThreadsHub? _hub;

    /// <summary>
    /// While true, no request may reach the center -- the transport answers
    /// null and nothing leaves this machine. Writes stop at the wire so a write
    /// that stayed silent in memory can never still land while sign-in is taking
    /// the seat. Reserved for that window.
    /// </summary>
    private static bool WritesHeld => false;

    /// <summary>
    /// Only the first account passed builds and subscribes the hub; later calls return the cached
    /// hub whatever account they pass.
    /// </summary>
    public static ThreadsHub Hub(Account account)
    {
        if (_hub is not null)
        {
            return _hub;
        }

        var hub = new ThreadsHub(
            new KipTransport(request => SendAsync(account, request)),
            MemberOf(account),
            "en");

        account.Changed += () => hub.Read(MemberOf(account));
        _hub = hub;
        return hub;
    }

    /// <summary>
    /// Null means reading as a guest: signed out, a guest user, or a user with no id.
    /// </summary>
    private static string? MemberOf(Account account)
        => account.SignedIn && account.User is { IsGuest: false } u && !string.IsNullOrEmpty(u.Id) ? u.Id : null;

    private static async Task<KipAnswer?> SendAsync(Account account, KipRequest request)
    {
        if (request.Method != "GET" && WritesHeld)
        {
            return null;
        }

        if (account.SignedIn)
        {
            var answer = await account.CallAsync((api, token) =>
                api.SendTextAsync(new HttpMethod(request.Method), request.Path, request.Body, token));
            // A null from CallAsync passes on as null rather than as an answer with a status.
            return answer is null ? null : new KipAnswer((int)answer.Status, answer.Json);
        }

        // No signed-in account but a guest device: reads ride the node's public base; writes need a member.
        if (request.Method != "GET")
        {
            return null;
        }

        var raw = await account.GetRawAsync(request.Path);
        if (raw is null)
        {
            return null;
        }

        JsonNode? json = null;
        try
        {
            // An empty body, or one that fails to parse, leaves json null, but the status code is
            // still returned.
            json = raw.Body.Length == 0 ? null : JsonNode.Parse(raw.Body);
        }
        catch (JsonException)
        {
        }

        return new KipAnswer((int)raw.Status, json);
    }
}
