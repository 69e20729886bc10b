/*
 * Describes the running build for update checks. With no version, From falls back to 0.0.0 with no
 * edition. Release holds only for the website edition with a positive build.
 */
namespace CalneTo.Core.Updates;

/// <summary>What this copy of CalneTo.Core is, so it can be asked about updates.</summary>
/// <param name="Version">The three-part version by itself, like <c>1.0.94</c>.</param>
/// <param name="Build">Its last part on its own.</param>
public sealed record AppBuild(string Version, int Build, string Edition)
{
    public const string Website = "website";

    /// <summary>The build described by the running assembly.</summary>
    public static AppBuild From(System.Version version, string edition)
    {
        // System.Version reports Build as -1 when it is unset, so a version of 1.0 becomes 1.0.0
        // with Build 0; a blank edition becomes null.
        if (version != null)
            return new AppBuild(
                $"{version.Major}.{version.Minor}.{System.Math.Max(version.Build, 0)}",
                System.Math.Max(version.Build, 0),
                string.IsNullOrWhiteSpace(edition) ? null : edition.Trim());

        return new AppBuild("0.0.0", 0, null);
    }

    /// <summary>Whether this is the shipped thing rather than a source build.</summary>
    public bool Release => Edition == Website && Build > 0;
}
