/*
 * Builds the browser sign-in URL for an attempt, then judges the single GET the browser sends back
 * to the loopback port, and finally builds the token exchange form and reads the email and name
 * from the returned id_token. Begin creates the Attempt whose state, verifier and redirect URI the
 * later steps must be handed back unchanged. RequestTarget pulls the target from the request line
 * for Read. AnswerPage and NotFound produce the raw HTTP responses to write back to the browser.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json;

namespace CalneTo.Core.Accounts;

/// <summary>
/// The loopback sign-in against Google, written down as data
/// =========================================================
///
/// The app opens the system browser and listens on a local port (RFC 8252).  Nothing
/// here touches the network, the clock, the browser, or a port.  Every decision is a
/// pure function whose inputs and outputs are written down.
///
/// A desktop client ships its own secret, and the secret protects nothing (RFC 8252 §8.5).
/// What the protocol does guard is that the code arriving at the loopback listener was
/// meant for this session.  The state has to echo and the PKCE verifier has to open the
/// exchange, so a code nobody asked for is refused twice over.
/// </summary>
public sealed partial record GoogleDesktop(
        string ClientId,
        string ClientSecret,
        string ServerClientId)
{
        public static readonly GoogleDesktop CalneTo = new(
                "YOUR_CLIENT_ID.apps.googleusercontent.com",
                "YOUR_CLIENT_SECRET",
                "YOUR_SERVER_CLIENT_ID.apps.googleusercontent.com");

        public static readonly Uri AuthorizeUrl = new("https://accounts.google.com/o/oauth2/v2/auth");

        public static readonly Uri TokenUrl = new("https://oauth2.googleapis.com/token");

        public static readonly TimeSpan Patience = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Each call makes a fresh verifier and state, so every attempt needs its own Attempt value
        /// carried through to Read and TokenForm.
        /// </summary>
        public Attempt Begin(int port)
        {
                // Ports outside 1 to 65535 throw before anything is generated.
                ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 0xFFFF);

                var verifier = SignInRandom.Make(64);
                var state = SignInRandom.Make(24);
                // TokenForm sends this exact string again, so the trailing slash and the literal
                // address must stay identical in both requests.
                var redirectUri = $"http://127.0.0.1:{port}/";

                // Only the S256 challenge of the verifier goes into the URL; the verifier itself
                // waits in the Attempt for the token request.
                var query = SignInRandom.Encode([
                        new KeyValuePair<string, string>("client_id", ClientId),
                        new KeyValuePair<string, string>("redirect_uri", redirectUri),
                        new KeyValuePair<string, string>("response_type", "code"),
                        new KeyValuePair<string, string>("scope", "openid email profile"),
                        new KeyValuePair<string, string>("code_challenge",
                                SignInRandom.Sha256Base64Url(verifier)),
                        new KeyValuePair<string, string>("code_challenge_method", "S256"),
                        new KeyValuePair<string, string>("state", state),
                        new KeyValuePair<string, string>("prompt", "select_account")]);

                // AuthorizeUrl carries no query, so appending "?" and the encoded pairs gives one
                // well-formed URL.
                return new Attempt(
                        new Uri(AuthorizeUrl + "?" + query), redirectUri, verifier, state);
        }

        /// <summary>
        /// What the browser's one GET says back.  Only a request to the root path with a
        /// query can be an answer.  Anything else is not ours, and a state that does not
        /// echo the attempt's is a mismatch.
        /// </summary>
        public static Answer Read(string requestTarget, Attempt attempt)
        {
                var path = requestTarget;
                // The query is cut off only to test the path; the full target is still what gets
                // parsed for parameters.
                var cut = path.IndexOf('?');
                if (cut >= 0) path = path[..cut];

                // For example "/favicon.ico" and a bare "/" are NotOurs, because one has the wrong
                // path and the other has no query, while "/?state=s&code=c" passes on.
                if (path != "/" || cut < 0) return new Answer(Outcome.NotOurs, null);
                var parameters = SignInRandom.Query(requestTarget);

                // State is checked before error, so even a denial whose state does not match the
                // attempt counts as Mismatch rather than Cancelled.
                if (!parameters.TryGetValue("state", out var state) || state != attempt.State)
                        return new Answer(Outcome.Mismatch, null);

                // Only access_denied means the user declined; any other error value is treated as
                // Refused.
                if (parameters.TryGetValue("error", out var error))
                        return new Answer(error == "access_denied" ? Outcome.Cancelled : Outcome.Refused, null);

                // A missing or empty code is Refused, so Code outcomes always carry a non-empty
                // code.
                if (!parameters.TryGetValue("code", out var code) || code.Length == 0)
                        return new Answer(Outcome.Refused, null);

                return new Answer(Outcome.Code, code);
        }

        /// <summary>
        /// The exchange's form.  With <paramref name="withAudience"/>, the server client id
        /// is added as the audience when one is set.  The verifier ensures that only the
        /// attempt that asked for this code can spend it.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> TokenForm(
                string code, Attempt attempt, bool withAudience)
        {
                var form = new List<KeyValuePair<string, string>>
                {
                        new("code", code),
                        new("client_id", ClientId),
                        new("client_secret", ClientSecret),
                        new("redirect_uri", attempt.RedirectUri),
                        new("grant_type", "authorization_code"),
                        new("code_verifier", attempt.Verifier),
                };

                var audience = ServerClientId;
                // The audience is added only when asked for and ServerClientId is non-empty; after
                // a 400 on such a request, AskAgainWithoutAudience returns true and the caller
                // rebuilds this form with withAudience false.
                if (withAudience && audience is { Length: > 0 }) form.Add(new("audience", audience));
                return form;
        }

        /// <summary>
        /// One more attempt without the audience, or not at all.
        /// <para>
        /// Only a 400 to a request that named an audience is retried.  Every other answer
        /// ends the exchange.
        /// </para>
        /// </summary>
        public bool AskAgainWithoutAudience(int status, bool askedWithAudience)
                => askedWithAudience && ServerClientId is { Length: > 0 } && status == 400;

        /// <summary>
        /// The id_token out of the exchange, or `null` when the answer has none.
        /// </summary>
        public static string? IdToken(string json)
        {
                try
                {
                        // Malformed JSON is caught below and yields null, just as a non-object
                        // root, an absent or non-string id_token, or an empty string do.
                        using var body = JsonDocument.Parse(json);
                        return body.RootElement.ValueKind == JsonValueKind.Object
                                && body.RootElement.TryGetProperty("id_token", out var token)
                                && token.ValueKind == JsonValueKind.String
                                ? token.GetString() is { Length: > 0 } value ? value : null
                                : null;
                } catch (JsonException) { return null; }
        }

        /// <summary>
        /// Who signed in, read off the id_token's payload.
        /// </summary>
        public static Profile? ProfileOf(string idToken)
        {
                // An id_token has three dot-separated segments, and only the middle one, the
                // claims, is decoded; any other count gives null.
                var segments = idToken.Split('.');
                var payload = segments.Length == 3 ? SignInRandom.FromBase64Url(segments[1]) : null;
                if (payload is null) return null;

                try
                {
                        using var body = JsonDocument.Parse(payload);
                        var claims = body.RootElement;
                        if (claims.ValueKind != JsonValueKind.Object) return null;

                        // A claim that is absent or not a JSON string reads as null.
                        string? Claim(string name) =>
                                claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                                ? value.GetString() : null;

                        // A profile exists only with a non-empty email; a missing name becomes "",
                        // while picture and audience may stay null.
                        return Claim("email") is { Length: > 0 } email
                                ? new Profile(email, Claim("name") ?? "", Claim("picture"), Claim("aud"))
                                : null;
                } catch (JsonException) { return null; }
        }

        /// <summary>What the browser is left with: the outcome, in words.</summary>
        public static byte[] AnswerPage(string title, string line)
        {
                // Title and line are HTML-encoded, so text such as "<b>" shows literally instead
                // of becoming markup.
                var document =
                        "<!DOCTYPE html><html><head><meta charset=\"utf-8\">" +
                        "<meta name=\"viewport\" content=\"width=device-width\"><title>CalneTo</title>" +
                        "<style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;" +
                        "background:#F3F2F7;color:#1D1B26;font-family:'Segoe UI',system-ui,sans-serif}" +
                        "@media(prefers-color-scheme:dark){body{background:#16151C;color:#F3F2F7}}" +
                        "main{max-width:420px;padding:32px;text-align:center}h1{font-size:24px;margin:0 0 12px}" +
                        "p{font-size:16px;line-height:1.5;margin:0;opacity:.8}</style></head><body><main>" +
                        $"<h1>{WebUtility.HtmlEncode(title)}</h1><p>{WebUtility.HtmlEncode(line)}</p>" +
                        "</main></body></html>";

                // Content-Length must count UTF-8 bytes, not characters: "é" is one character but
                // two bytes.
                var body = Encoding.UTF8.GetBytes(document);
                // The headers stop the page from being cached, from sending a referrer onward, and
                // from keeping the connection open.
                var head = Encoding.ASCII.GetBytes(
                        "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n" +
                        "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n" +
                        $"Content-Length: {body.Length}\r\n\r\n");

                // The response is the header bytes followed directly by the body bytes in one
                // buffer.
                var page = new byte[head.Length + body.Length];
                head.CopyTo(page, 0);
                body.CopyTo(page, head.Length);
                return page;
        }

        /// <summary>
        /// A bodiless 404 that also closes the connection.
        /// </summary>
        public static byte[] NotFound()
                => Encoding.ASCII.GetBytes(
                        "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");

        /// <summary>
        /// The target of a request line, or `null` when the line is not a GET of a path.
        /// The query stays part of the target, because it is what carries the answer.
        /// </summary>
        public static string? RequestTarget(string requestLine)
        {
                // For "GET /?code=c HTTP/1.1" this gives "/?code=c"; other methods, absolute URLs
                // and lines with fewer than three parts give null.
                var parts = requestLine.Split(' ');
                return parts.Length >= 3 && parts[0] == "GET" && parts[1].StartsWith('/') ? parts[1] : null;
        }
}
