/*
 * Fixed, ordinally compared set of one short-video service's registered web and CDN domains, all
 * written in lower case.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Rules;

public static class ShortVideoHosts
{
    /// <summary>
    /// TikTok's own web and CDN registrations.
    /// </summary>
    public static readonly IReadOnlySet<string> TikTok = new HashSet<string>(StringComparer.Ordinal)
    {
        "tiktok.com", "tiktokv.com", "tiktokv.us", "tiktokv.eu",
        "tiktokw.us", "tiktokw.eu",
        "tiktokcdn.com", "tiktokcdn-us.com", "tiktokcdn-eu.com",
        "tiktokeu-cdn.com", "ttwstatic.com", "ttlivecdn.com",
        "tiktokd.org", "tiktokd.net", "tik-tokapi.com",
        "musical.ly", "muscdn.com",
    };
}
