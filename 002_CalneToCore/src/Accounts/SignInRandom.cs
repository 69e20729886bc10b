/*
 * Stateless helpers for sign-in: SHA-256 as hex or as base64url, base64url in both directions, and
 * parsing and building URL query strings, where each result depends only on the argument.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalneTo.Core.Accounts;

/// <summary>The cryptography a sign-in needs, kept where it can be tested without a network or a browser.</summary>
public static class SignInRandom
{
    private const string Alphabet =
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-_";

    /// <summary>A fresh random text of <paramref name="length"/> characters from the URL-safe alphabet.</summary>
    public static string Make(int length) => RandomNumberGenerator.GetString(Alphabet, length);

    public static string Sha256Hex(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static string Sha256Base64Url(string text) => Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Standard base64 with '+' and '/' swapped for '-' and '_' and the '=' padding dropped; for
    /// example, bytes FB FF give "+/8=" and then "-_8".
    /// </summary>
    public static string Base64Url(ReadOnlySpan<byte> data) => Convert.ToBase64String(data)
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    public static byte[]? FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // Restores padding from the length mod 4: a remainder of 2 takes "==", 3 takes "=", and 0
        // takes nothing. A remainder of 1 can never come from whole bytes, so it returns null.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
            case 1: return null;
        }

        // Any other malformed text also returns null instead of throwing.
        try { return Convert.FromBase64String(padded); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Uses the part after the first '?', or the whole text, and drops any fragment; for
    /// "x?a=1&amp;a=2&amp;b" it gives a=1 and b="", because the first value of a repeated key wins.
    /// </summary>
    public static Dictionary<string, string> Query(string text)
    {
        var parsed = new Dictionary<string, string>(StringComparer.Ordinal);
        var at = text.IndexOf('?');
        var body = at >= 0 ? text[(at + 1)..] : text;
        var hash = body.IndexOf('#');
        if (hash >= 0) body = body[..hash];

        foreach (var pair in body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var cut = pair.IndexOf('=');
            var key = Decode(cut >= 0 ? pair[..cut] : pair);
            var value = cut >= 0 ? Decode(pair[(cut + 1)..]) : "";
            parsed.TryAdd(key, value);
        }

        return parsed;
    }

    private static string Decode(string text)
    {
        // '+' becomes a space before percent-decoding, as in form encoding, and text that cannot
        // be decoded is kept as it was.
        try { return Uri.UnescapeDataString(text.Replace('+', ' ')); }
        catch (UriFormatException) { return text; }
    }

    /// <summary>
    /// EscapeDataString writes a space as %20, which Decode reads back as a space.
    /// </summary>
    public static string Encode(IEnumerable<KeyValuePair<string, string>> values) =>
        string.Join('&', values.Select(v => Uri.EscapeDataString(v.Key) + "=" + Uri.EscapeDataString(v.Value)));
}
