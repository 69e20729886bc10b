/*
 * Stands in, on loopback HTTP, for three servers the service asks: the rules download server
 * (every GET under /rules/ is a file from the rules folder, with its ETag, so a manifest and the
 * bundles it names are served as they were given), the time source (GET /time?nonce= answers a
 * time token signed with this stand-in's own Ed25519 key, which the service's pinned keys don't
 * know, so the service refuses it as it must), and DNS over HTTPS for the family line (POST
 * /dns-query, answered by the hosts-file stand-in).
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace CalneTo.Stubs.Servers;

/// <summary>The rules server, the time source and the DoH endpoint on one loopback HTTP listener.</summary>
public sealed class WebStandIn : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _rules;
    private readonly HostsDns _dns;
    private readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());
    private readonly Task _loop;

    /// <summary>The address it serves, ending in a slash.</summary>
    public Uri Base { get; }

    /// <summary>How many requests it served, by path start: "rules", "time", "dns-query".</summary>
    public int Served(string kind) => _served.TryGetValue(kind, out int n) ? n : 0;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _served = new();

    public WebStandIn(int port, string rulesFolder, HostsDns dns)
    {
        _rules = Path.GetFullPath(rulesFolder);
        _dns = dns;
        Base = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Base.ToString());
        _listener.Start();
        _loop = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string path = request.Url!.AbsolutePath;
            if (path.StartsWith("/rules/", StringComparison.Ordinal) && request.HttpMethod == "GET")
            {
                _served.AddOrUpdate("rules", 1, (_, n) => n + 1);
                string file = Path.GetFullPath(Path.Combine(_rules, path["/rules/".Length..]));
                if (!file.StartsWith(_rules + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                byte[] bytes = await File.ReadAllBytesAsync(file);
                string tag = "\"" + Convert.ToHexStringLower(SHA256.HashData(bytes))[..16] + "\"";
                response.Headers["ETag"] = tag;
                if (request.Headers["If-None-Match"] == tag)
                {
                    response.StatusCode = 304;
                    return;
                }
                response.ContentType = file.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream";
                await response.OutputStream.WriteAsync(bytes);
            }
            else if (path == "/time" && request.HttpMethod == "GET")
            {
                _served.AddOrUpdate("time", 1, (_, n) => n + 1);
                string nonce = request.QueryString["nonce"] ?? "";
                byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
                {
                    ["schema"] = "time/v1",
                    ["serverTime"] = DateTimeOffset.UtcNow,
                    ["nonce"] = nonce,
                });
                var signer = new Ed25519Signer();
                signer.Init(true, _key);
                signer.BlockUpdate(payload, 0, payload.Length);
                byte[] sig = signer.GenerateSignature();
                string kid = Convert.ToHexStringLower(SHA256.HashData(_key.GeneratePublicKey().GetEncoded()).AsSpan(0, 8));
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
                {
                    ["payload"] = Convert.ToBase64String(payload),
                    ["sig"] = Convert.ToBase64String(sig),
                    ["kid"] = kid,
                }));
            }
            else if (path == "/dns-query" && request.HttpMethod == "POST")
            {
                _served.AddOrUpdate("dns-query", 1, (_, n) => n + 1);
                using var body = new MemoryStream();
                await request.InputStream.CopyToAsync(body);
                if (_dns.Answer(body.ToArray()) is not { } reply)
                {
                    response.StatusCode = 400;
                    return;
                }
                response.ContentType = "application/dns-message";
                await response.OutputStream.WriteAsync(reply);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
        catch (Exception e) when (e is HttpListenerException or IOException) { }
        finally
        {
            try { response.Close(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        _listener.Close();
        await _loop.ConfigureAwait(false);
    }
}
