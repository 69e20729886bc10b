/*
 * Drives web sign-in with Apple in three steps: Begin makes an Attempt holding a fresh nonce and
 * state plus the authorization address; MayShow filters which pages the sign-in window may load;
 * Read checks the app-scheme callback against that same Attempt and turns it into a Reading. The
 * Attempt is the state shared between the steps, so the caller must keep the one Begin returned
 * until Read. User and Component pull the optional name and email out of the JSON Apple may
 * include.
 */
using System.Text;
using System.Text.Json;

namespace CalneTo.Core.Accounts;

/// <summary>The Apple leg of sign-in: builds the request for Apple's hosted authorization page, decides which addresses the sign-in window may show, and reads Apple's answer out of the callback.</summary>
public sealed record AppleWeb(string ServicesId, Uri ReturnUrl)
{
    /// <summary>The app's own callback scheme.</summary>
    public const string CallbackScheme = "in.brideza.calneto.mac.auth";

    /// <summary>Apple's authorization endpoint.</summary>
    public static readonly Uri AuthorizeUrl = new("https://appleid.apple.com/auth/authorize");

    /// <summary>The services id and return url wired into this app.</summary>
    public static readonly AppleWeb CalneTo = new("in.brideza.calneto.signin", new Uri("https://api.nofap.brideza.in/api/v1/auth/apple/web"));

    /// <summary>One sign-in attempt: the address to open, the raw nonce whose hash goes to Apple, and the state expected back.</summary>
    public sealed record Attempt(Uri Url, string Nonce, string State);

    /// <summary>Apple's answer: the identity token, the authorization code when Apple sent one, and the name and address when Apple included the user.</summary>
    public sealed record Answer(string IdentityToken, string? AuthorizationCode, string? FullName, string? Email);

    /// <summary>The four outcomes of reading Apple's answer; see <see cref="Read(string, Attempt)"/>. Only <see cref="Answer"/> carries a credential.</summary>
    public enum Outcome { Answer, Cancelled, Mismatch, Refused }

    /// <summary>What reading an answer gave: <see cref="Answer"/> is set only when <see cref="Outcome"/> is <see cref="Outcome.Answer"/>.</summary>
    public readonly record struct Reading(Outcome Outcome, Answer? Answer);

    /// <summary>Starts an attempt: a fresh nonce and state, and the authorization address asking for a code and an identity token posted back to the return url.</summary>
    public Attempt Begin()
    {
        // Fresh values on every call, so each Attempt pairs with exactly one answer.
        var nonce = SignInRandom.Make(32);
        var state = SignInRandom.Make(24);
        // Only the SHA-256 hex of the nonce goes into the address; the raw nonce stays in the
        // Attempt for the caller.
        var query = SignInRandom.Encode(
        [
            KeyValuePair.Create("client_id", ServicesId),
            KeyValuePair.Create("redirect_uri", ReturnUrl.AbsoluteUri),
            KeyValuePair.Create("response_type", "code id_token"),
            KeyValuePair.Create("response_mode", "form_post"),
            KeyValuePair.Create("scope", "name email"),
            KeyValuePair.Create("state", state),
            KeyValuePair.Create("nonce", SignInRandom.Sha256Hex(nonce)),
        ]);
        return new Attempt(new Uri($"{AuthorizeUrl}?{query}"), nonce, state);
    }

    /// <summary>Whether an address uses the app's callback scheme.</summary>
    public static bool IsCallback(string address) => address.StartsWith(CallbackScheme + ":", StringComparison.OrdinalIgnoreCase);

    public bool MayShow(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return false;

        // IdnHost gives the ASCII form of international hosts, and lowercasing makes the
        // comparisons below case-insensitive; the leading dot in the suffix check keeps a host
        // like notapple.com out.
        var host = uri.IdnHost.ToLowerInvariant();

        // Apple's own pages.
        if (host == "apple.com" || host.EndsWith(".apple.com", StringComparison.Ordinal)) return true;

        // The return url – same host and same path.
        return host == ReturnUrl.IdnHost.ToLowerInvariant() && uri.AbsolutePath == ReturnUrl.AbsolutePath;
    }

    /// <summary>Reads Apple's answer out of the callback address against the attempt: refused for anything that is not our callback, a mismatch when the state differs, cancelled when the user declined.</summary>
    public static Reading Read(string callback, Attempt attempt)
    {
        if (!IsCallback(callback)) return new Reading(Outcome.Refused, null);

        var query = SignInRandom.Query(callback);
        // State is checked before error, so even a cancellation carrying the wrong state or no
        // state reads as Mismatch.
        if (!query.TryGetValue("state", out var state) || state != attempt.State)
            return new Reading(Outcome.Mismatch, null);

        // Any error other than the user declining counts as Refused.
        if (query.TryGetValue("error", out var error))
            return new Reading(error == "user_cancelled_authorize" ? Outcome.Cancelled : Outcome.Refused, null);

        if (!query.TryGetValue("id_token", out var token) || token.Length == 0)
            return new Reading(Outcome.Refused, null);

        // A user argument that is not a JSON object yields no name or email rather than failing
        // the answer.
        var user = query.TryGetValue("user", out var userJson) ? User(userJson) : null;
        // An empty code is treated as absent.
        var code = query.TryGetValue("code", out var raw) && raw.Length > 0 ? raw : null;
        return new Reading(Outcome.Answer, new Answer(token, code, user?.FullName, user?.Email));
    }

    /// <summary>The name and address out of the <c>user</c> argument. Null when the document is not a JSON object; each field null when absent or blank.</summary>
    internal static (string? FullName, string? Email)? User(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            string? given = null, last = null;
            if (doc.RootElement.TryGetProperty("name", out var name))
            {
                given = Component(name, "firstName");
                last = Component(name, "lastName");
            }
            // Blank parts are dropped and the rest trimmed: firstName " Ann " with no lastName
            // gives "Ann"; both blank gives an empty string, turned into null below.
            var full = string.Join(' ', new[] { given, last }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
            // Email is read from the root object, not from inside name.
            var email = Component(doc.RootElement, "email");
            return (full.Length == 0 ? null : full, string.IsNullOrWhiteSpace(email) ? null : email);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Null unless the element is an object whose property is a JSON string; a number or nested
    /// object gives null.
    /// </summary>
    internal static string? Component(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
