/*
 * Turns one JSON attachment object into an immutable media record, dropping entries without a URL
 * or a known kind. Waveform samples are clamped to 0 through 100, thumbhashes are kept only when
 * they decode, and alt text is trimmed and capped. Equality matches waveforms sample by sample,
 * and the hash uses only fields that Equals also compares. Aspect is null unless both sides are
 * positive; 1920 by 1080 gives about 1.78.
 */
namespace CalneTo.Core.Community;

using System.Text.Json.Nodes;
using CalneTo.Core.Kip;

/// <summary>Image, video, or audio attachment.</summary>
public sealed record CommunityMedia
{
    /// <summary>Image, video, or audio.</summary>
    public required CommunityMediaKind Kind { get; init; }

    /// <summary>Media URL.</summary>
    public required string Url { get; init; }

    /// <summary>MIME content type.</summary>
    public string? ContentType { get; init; }

    /// <summary>Width in pixels.</summary>
    public int? Width { get; init; }

    /// <summary>Height in pixels.</summary>
    public int? Height { get; init; }

    /// <summary>Duration in milliseconds for audio and video.</summary>
    public int? DurationMs { get; init; }

    /// <summary>Poster image URL for video.</summary>
    public string? PosterUrl { get; init; }

    /// <summary>Waveform samples in 0 through 100 for audio.</summary>
    public IReadOnlyList<int> Waveform { get; init; } = [];

    /// <summary>Size in bytes.</summary>
    public int? Bytes { get; init; }

    /// <summary>Base64 thumbhash; null when absent or malformed.</summary>
    public string? Thumbhash { get; init; }

    /// <summary>Base64 thumbhash of the video poster; null when absent or malformed.</summary>
    public string? PosterThumbhash { get; init; }

    /// <summary>Alt text, capped at 250 characters.</summary>
    public string? Alt { get; init; }

    /// <summary>Width divided by height, or null.</summary>
    public double? Aspect => Width is > 0 and int w && Height is > 0 and int h ? (double)w / h : null;

    /// <summary>Compares all stored fields; the waveform by its samples.</summary>
    public bool Equals(CommunityMedia? other) =>
        other is not null
        && Kind == other.Kind
        && Url == other.Url
        && ContentType == other.ContentType
        && Width == other.Width
        && Height == other.Height
        && DurationMs == other.DurationMs
        && PosterUrl == other.PosterUrl
        && Waveform.SequenceEqual(other.Waveform)
        && Bytes == other.Bytes
        && Thumbhash == other.Thumbhash
        && PosterThumbhash == other.PosterThumbhash
        && Alt == other.Alt;

    /// <summary>Hash of kind, URL, and dimensions.</summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Url, Width, Height);

    /// <summary>From a JSON object; null on a malformed entry.</summary>
    public static CommunityMedia? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // A URL is required, so an entry without one is dropped rather than kept with an empty
        // link.
        if (Wire.Str(o["url"]) is not { } url) return null;

        // Only the three lowercase kind strings are accepted; any other or missing kind maps to
        // null and rejects the entry below.
        CommunityMediaKind? kind = Wire.Str(o["kind"]) switch
        {
            "image" => CommunityMediaKind.Image,
            "video" => CommunityMediaKind.Video,
            "audio" => CommunityMediaKind.Audio,
            _ => null,
        };
        if (kind is not { } k) return null;

        return new CommunityMedia
        {
            Kind = k,
            Url = url,
            ContentType = Wire.Str(o["content_type"]),
            Width = Wire.Int(o["width"]),
            Height = Wire.Int(o["height"]),
            DurationMs = Wire.Int(o["duration_ms"]),
            PosterUrl = Wire.Str(o["poster_url"]),
            Waveform = o["waveform"] is JsonArray wf
                ? [.. wf.Select(x => Wire.Int(x)).OfType<int>().Select(v => Math.Clamp(v, 0, 100))]
                : Array.Empty<int>(),
            Bytes = Wire.Int(o["bytes"]),
            Thumbhash = Hash(Wire.Str(o["thumbhash"])),
            PosterThumbhash = Hash(Wire.Str(o["poster_thumbhash"])),
            Alt = Words(Wire.Str(o["alt"])),
        };
    }

    /// <summary>Decodes a thumbhash string to its raw bytes, or null when absent or malformed.</summary>
    public static byte[]? HashBytes(string? base64)
    {
        var trimmed = base64?.Trim();
        // Empty or whitespace input, and anything over 64 characters after trimming, counts as
        // malformed before decoding is tried.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 64) return null;
        // Padding is restored so unpadded input decodes; a 6-character string gives 6 % 4 = 2, so
        // two '=' are added for a length of 8.
        var padded = trimmed.Length % 4 == 0 ? trimmed : trimmed + new string('=', 4 - trimmed.Length % 4);
        try
        {
            var data = Convert.FromBase64String(padded);
            // A decoded value shorter than 5 bytes is also treated as malformed.
            return data.Length >= 5 ? data : null;
        }
        catch (FormatException)
        {
            // Invalid base64 gives null instead of an exception, so one bad hash never fails the
            // whole attachment.
            return null;
        }
    }

    /// <summary>
    /// Keeps the trimmed, unpadded text only when HashBytes accepts it, so a stored thumbhash
    /// always decodes again.
    /// </summary>
    private static string? Hash(string? raw) => HashBytes(raw) is null ? null : raw!.Trim();

    private static string? Words(string? raw)
    {
        var trimmed = raw?.Trim();
        // Blank text becomes null, and longer text keeps its first 250 characters, so a
        // 300-character alt loses its last 50.
        return trimmed is not { Length: > 0 }
            ? null
            : trimmed.Length > 250 ? trimmed[..250] : trimmed;
    }
}
