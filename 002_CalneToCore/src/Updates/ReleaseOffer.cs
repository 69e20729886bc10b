namespace CalneTo.Core.Updates;

/// <summary>What the release site lists for download.</summary>
/// <param name="Version">Newest version listed on the site.</param>
/// <param name="MinimumOs">Lowest <c>os_support</c> marker it lists.</param>
public sealed record ReleaseOffer(string Version, string MinimumOs);
