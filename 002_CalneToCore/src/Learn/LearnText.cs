/*
 * Null-tolerant string extensions; Trimmed keeps null as null so callers can chain a ?? fallback.
 */
namespace CalneTo.Core.Learn;

// Small string helpers the Learn decode shares.
internal static class LearnText
{
    public static bool IsBlank(this string? s) => string.IsNullOrWhiteSpace(s);

    public static string? Trimmed(this string? s) => s?.Trim();

    public static string OrIfEmpty(this string? s, string fallback) =>
        string.IsNullOrEmpty(s) ? fallback : s;
}
