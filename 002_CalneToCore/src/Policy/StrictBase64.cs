/*
 * Decodes standard base64, but first rejects the whole input if any character falls outside A-Z,
 * a-z, 0-9, '+', '/' and '='.
 */
namespace CalneTo.Core.Policy
{
    /// <summary>Standard base64 (RFC 4648, not the URL-safe variant), alphabet-scan first because
    /// <see cref="Convert.TryFromBase64String"/> otherwise skips whitespace.</summary>
    internal static class StrictBase64
    {
        internal static byte[]? Decode(string text)
        {
            foreach (var c in text)
            {
                var alphabet = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
                               || c is '+' or '/' or '=';
                if (!alphabet)
                {
                    return null;
                }
            }
            // Three bytes per four characters, plus three spare, always covers the decoded length.
            // For 8 characters that is 9 bytes, and the result is trimmed to the bytes actually
            // written.
            var bytes = new byte[(text.Length * 3) / 4 + 3];
            // A bad length or a misplaced '=' makes the decode fail and returns null. An empty
            // string passes the scan and returns an empty array.
            return Convert.TryFromBase64String(text, bytes, out var length) ? bytes[..length] : null;
        }
    }
}
