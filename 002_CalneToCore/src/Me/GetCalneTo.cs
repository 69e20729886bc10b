/*
 * Builds every outgoing link to the app from one base link, adding a campaign tag that names the
 * place it was shared from. For, Play and AppStore each escape the campaign before placing it in a
 * query, and the tag constants below are the values callers pass in.
 */
namespace CalneTo.Core.Me;

/// <summary>
/// Where CalneTo comes from: the get-the-app page and the store listings. One constant for
/// every surface that sends someone elsewhere, so the link is the same everywhere.
/// </summary>
public static class GetCalneTo
{
    /// <summary>The continuity link, and the short form shown as text with the tap.</summary>
    public const string Link = "https://getapp.example/get";
    public const string Shown = "getapp.example/get";

    /// <summary>The continuity link with a campaign tag for where it was shared from.</summary>
    public static Uri For(string campaign) => new($"{Link}?s={Uri.EscapeDataString(campaign)}");

    /// <summary>The Play listing with the campaign carried in its referrer.</summary>
    public static Uri Play(string campaign) => new(
        "https://play.google.com/store/apps/details?id=com.example.app"
        + $"&referrer={Uri.EscapeDataString($"utm_source=windows&utm_medium=app&utm_campaign={campaign}")}");

    /// <summary>The App Store listing with the campaign appended; null where the listing is unknown.</summary>
    public static Uri? AppStore(string campaign, string? listing = null)
    {
        // A listing that is null or is not an absolute URI gives null, so an unknown store page
        // never yields a broken link.
        if (listing is null || !Uri.TryCreate(listing, UriKind.Absolute, out var u)) return null;
        // A listing that already carries a query gets &ct=, and one without a query gets ?ct=; the
        // listing text is reused exactly as given.
        var sep = string.IsNullOrEmpty(u.Query) ? "?" : "&";
        return new Uri($"{listing}{sep}ct={Uri.EscapeDataString(campaign)}");
    }

    /// <summary>The store listings, then the campaign tags, one per place CalneTo is shared from.</summary>
    public const string PlayListing = "https://play.google.com/store/apps/details?id=com.example.app";
    public const string IPhoneListing = null;
    public const string Sidebar = "windows-sidebar";
    public const string Settings = "windows-settings";
    public const string Share = "windows";
    public const string Onboarding = "windows-onboarding";
}
