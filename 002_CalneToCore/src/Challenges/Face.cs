/*
 * PhotoUrl gives a link only for a member who is not anonymous and whose Photo parses as an
 * absolute URI, so Nobody and Hidden both give null.
 */
namespace CalneTo.Core.Challenges;

/// <summary>How a member shows: a photo, or anonymous.</summary>
public sealed record Face(string? Photo, bool Anonymous = false)
{
    public Uri? PhotoUrl =>
        Anonymous || string.IsNullOrEmpty(Photo) ? null :
        Uri.TryCreate(Photo, UriKind.Absolute, out var uri) ? uri : null;

    public static readonly Face Nobody = new(null);
    public static readonly Face Hidden = new(null, Anonymous: true);
}
