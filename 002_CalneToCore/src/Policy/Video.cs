/*
 * holds the three short-video switches, each stored as its own camelCase JSON key. the enum
 * indexer maps a VideoSwitch to its property, and AnyOn walks the fixed list in VideoSwitches
 * through that indexer. Copy makes an independent record, since every member is a bool.
 */
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// _the short-video switches, one per feed_
/// </summary>
public sealed record Video
{
    [JsonPropertyName("youtubeShorts")]
    public bool YoutubeShorts { get; set; }

    [JsonPropertyName("instagramReels")]
    public bool InstagramReels { get; set; }

    [JsonPropertyName("tiktok")]
    public bool Tiktok { get; set; }

    /// <summary>
    /// _the switch named by <paramref name="which"/>_
    /// </summary>
    public bool this[VideoSwitch which]
    {
        // any value other than the first two reads the tiktok switch.
        get => which switch
        {
            VideoSwitch.YoutubeShorts => YoutubeShorts,
            VideoSwitch.InstagramReels => InstagramReels,
            _ => Tiktok,
        };
        set
        {
            // any value other than the first two writes the tiktok switch.
            switch (which)
            {
                case VideoSwitch.YoutubeShorts: YoutubeShorts = value; break;
                case VideoSwitch.InstagramReels: InstagramReels = value; break;
                default: Tiktok = value; break;
            }
        }
    }

    /// <summary>
    /// _is anything left switched on_
    /// </summary>
    [JsonIgnore]
    public bool AnyOn => VideoSwitches.All.Any(which => this[which]);

    /// <summary>
    /// a with expression builds a new record, and all members are plain bools, so changes to the
    /// copy never reach the source.
    /// </summary>
    public Video Copy() => this with { };
}

/// <summary>
/// _the three switches, in a fixed order — and their wire keys_
/// </summary>
public static class VideoSwitches
{
    /// <summary>
    /// _the key under <c>Video</c> in the policy document_
    /// </summary>
    public static string WireName(this VideoSwitch which) => which switch
    {
        VideoSwitch.YoutubeShorts => "youtubeShorts",
        VideoSwitch.InstagramReels => "instagramReels",
        _ => "tiktok",
    };

    /// <summary>
    /// AnyOn relies on this list naming every switch.
    /// </summary>
    public static IReadOnlyList<VideoSwitch> All { get; } = [VideoSwitch.YoutubeShorts, VideoSwitch.InstagramReels, VideoSwitch.Tiktok];
}
