/*
 * Keeps one HttpClient for the whole process, with the API base address, a 20-second timeout and a
 * Windows user agent. PostAsync sends a JSON body without account credentials and wraps the status
 * and the parsed body. Reaching the server at all is the only failure it reports.
 */
namespace CalneTo.App.Services;

using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

/// The shared plain client for the routes that need no account.
internal static class PlainApi {
    private static readonly HttpClient Http = Make();

    private static HttpClient Make() {
        // Hitting the 20-second timeout surfaces as TaskCanceledException, which PostAsync turns
        // into null.
        var client = new HttpClient { BaseAddress = CalneToApi.Base, Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CalneTo-Windows/" + AppInfo.Version);
        return client;
    }

    /// Unauthenticated POST: null for “couldn’t reach”, otherwise what the route returned whatever its word.
    public static async Task<CalneToApi.Answer?> PostAsync(string path, string body) {
        try {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
            using HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false);
            // ConfigureAwait(false) means the rest of this method does not return to the caller's
            // context.
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonNode? json = null;
            // An empty or non-JSON body gives json null while keeping the status.
            try { json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { json = null; }
            // Error statuses come back as answers too; only transport failures give null.
            return new CalneToApi.Answer(response.StatusCode, json);
        } catch (HttpRequestException) { return null; } catch (TaskCanceledException) { return null; }
    }
}
