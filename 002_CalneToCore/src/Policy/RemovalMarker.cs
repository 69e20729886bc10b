/*
 * Writes and reads the uninstall marker through PolicyJson, using the RemovalJson type information
 * for RemovalMarker, and matches the marker to a product by comparing GUID values rather than
 * text.
 */
using System;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// What uninstall leaves behind: the product it came from, when, and the
/// policy document as it was before, so that a reinstall or upgrade can
/// restore it.
/// </summary>
public sealed record RemovalMarker(
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("before")] PolicyDocument Before)
{
    /// <summary>
    /// The fixed file name under which the marker is stored.
    /// </summary>
    public const string FileName = "removal-before.json";

    public byte[] Encode() => PolicyJson.Encode(this, RemovalJson.Default.RemovalMarker);

    /// <summary>
    /// Input that does not decode yields null instead of a marker, so callers have to check for
    /// null.
    /// </summary>
    public static RemovalMarker? Decode(ReadOnlySpan<byte> json) =>
        PolicyJson.TryDecode(json, RemovalJson.Default.RemovalMarker, out var marker)
            ? marker
            : null;

    /// <summary>
    /// Whether the marker belongs to the named product, compared as parsed
    /// GUIDs rather than as text.
    /// </summary>
    public bool Names(string product) =>
        Guid.TryParse(Product, out var named) &&
        Guid.TryParse(product, out var theirs) &&
        named == theirs;
}
