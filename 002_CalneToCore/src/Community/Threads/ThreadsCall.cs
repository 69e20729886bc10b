/*
 * Sends one request through the given transport and turns every ending into a ThreadsResult: an
 * HttpRequestException or TaskCanceledException becomes Offline, a non-OK answer is mapped by
 * ThreadsRefusal.Of, and an OK answer's JSON goes to read, whose null return becomes Failed.
 */
using System.Net.Http;
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>Close a read result over the surface's closed refusal set.</summary>
public static class ThreadsCall
{
    public static async Task<ThreadsResult<T>> RunAsync<T>(
        KipTransport send, KipRequest request, Func<System.Text.Json.Nodes.JsonNode, T> read)
    {
        KipAnswer? answer;
        try { answer = await send(request).ConfigureAwait(true); }
        catch (HttpRequestException) { answer = null; }
        catch (TaskCanceledException) { answer = null; }
        if (answer is null) return new(default!, ThreadsRefusal.Offline);
        if (!answer.Ok) return new(default!, ThreadsRefusal.Of(answer.Status, answer.Json));
        var value = read(answer.Json);
        return value is null ? new(default!, ThreadsRefusal.Failed) : new(value, null);
    }
}
