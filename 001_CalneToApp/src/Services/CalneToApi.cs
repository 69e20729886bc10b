/*
 * Wraps one HttpClient for the account server with fixed per-device headers, so every call carries
 * the version, the device id and the answer shape it accepts. PostAsync and GetAsync serialise
 * their body and go through SendTextAsync, which adds a bearer token when one is given. It returns
 * the status together with the body parsed as JSON, or null JSON when the body is empty or not
 * JSON. GetRawAsync keeps the body as bytes with its ETag for conditional reads, and DeviceInfo
 * and IanaZone describe this PC to the server.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace CalneTo.App.Services;

/// <summary>Thin client for the CalneTo account server.</summary>
public sealed class CalneToApi
{
    /// <summary>The server this build talks to.</summary>
    public static readonly Uri Base = new("https://api.calneto.example/api/");

    private readonly string _device;
    /// <summary>
    /// Request paths resolve against Base by standard URI rules: a relative path without a leading
    /// slash is appended after the final segment of Base, while a leading slash would drop that
    /// segment. Going past the 20-second timeout surfaces as a TaskCanceledException from
    /// SendAsync.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = Base, Timeout = TimeSpan.FromSeconds(20) };

    public CalneToApi(string device)
    {
        _device = device;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("CalneTo-Windows/" + AppInfo.Version);
        // Default headers are added once per instance, so each device id needs its own client
        // instance.
        _http.DefaultRequestHeaders.Add("X-CalneTo-Device", device);
        // The response shape this client speaks.
        _http.DefaultRequestHeaders.Add("X-CalneTo-Accepts", "unlock/v1");
    }

    /// <summary>The id this server knows this PC by.</summary>
    public string Device => _device;

    /// <summary>JSON POST to <paramref name="path"/>; the parsed answer, or
    /// null JSON when the body was not JSON.</summary>
    public Task<Answer?> PostAsync(string path, JsonNode body, string? accessToken = null,
        CancellationToken cancellation = default) =>
        SendAsync(HttpMethod.Post, path, body, accessToken, cancellation);

    public Task<Answer?> GetAsync(string path, string? accessToken = null,
        CancellationToken cancellation = default) =>
        SendAsync(HttpMethod.Get, path, body: null, accessToken, cancellation);

    private Task<Answer?> SendAsync(HttpMethod method, string path, JsonNode? body,
        string? accessToken, CancellationToken cancellation) =>
        SendTextAsync(method, path, body?.ToJsonString(), accessToken, cancellation);

    /// <summary>A request whose JSON body the caller has already serialised.</summary>
    public async Task<Answer?> SendTextAsync(HttpMethod method, string path, string? body,
        string? accessToken, CancellationToken cancellation = default)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // A non-success status does not throw here; only transport failures do, and callers read
        // the status through Answer.Ok.
        using var response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
        JsonNode? json = null;
        try
        {
            // A blank body becomes null without calling the parser, so a 204 or an empty error
            // gives Answer(status, null).
            json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            // A non-JSON error page; callers fall back to the status code.
        }

        return new Answer(response.StatusCode, json);
    }

    /// <summary>An authenticated GET whose body the caller wants raw, with
    /// the ETag the server sent alongside it.</summary>
    public async Task<RawAnswer> GetRawAsync(string path, string? ifNoneMatch, string? accessToken,
        CancellationToken cancellation = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        // TryAddWithoutValidation sends the stored ETag exactly as the server gave it, quotes
        // included.
        if (ifNoneMatch is not null) request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await _http.SendAsync(request, cancellation).ConfigureAwait(false);
        var body = await response.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
        // Only the first ETag value is kept; with no ETag header the answer carries null.
        var etag = response.Headers.TryGetValues("ETag", out var values) ? System.Linq.Enumerable.FirstOrDefault(values) : null;
        return new RawAnswer(response.StatusCode, body, etag);
    }

    /// <summary>The device block the server expects.</summary>
    public JsonObject DeviceInfo() => new()
    {
        ["clientDeviceId"] = _device,
        ["platform"] = "windows",
        ["appSource"] = "noporn",
        ["osName"] = "Windows",
        ["osVersion"] = Environment.OSVersion.Version.ToString(),
        ["appVersionName"] = AppInfo.Version,
        ["locale"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
        ["timezone"] = IanaZone,
    };

    /// <summary>The computer's time zone as an IANA id - the server stores and
    /// recomputes in these. Windows names zones itself, so translate.</summary>
    public static string IanaZone
    {
        get
        {
            // For example, the Windows id W. Europe Standard Time translates to Europe/Berlin.
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var iana)) return iana;
            // Not a Windows id the runtime can translate; send it as it is.
            return TimeZoneInfo.Local.Id;
        }
    }

    public sealed record Answer(HttpStatusCode Status, JsonNode? Json)
    {
        /// <summary>
        /// Ok covers the whole 2xx range, so 204 counts as success while a 304 does not.
        /// </summary>
        public bool Ok => (int)Status is >= 200 and < 300;
        /// <summary>
        /// Reads the top-level error field; null when there is no JSON or no such field.
        /// </summary>
        public string? Error => Json?["error"]?.GetValue<string>();
    }

    /// <summary>One authenticated GET whose body the caller wants unparsed -
    /// the ETag belongs with those bytes so the caller never pairs them with a
    /// reading taken at another moment.</summary>
    public sealed record RawAnswer(HttpStatusCode Status, byte[] Body, string? ETag);
}
