using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>The <c>GET /browser/browsers</c> picture: which engines hold any watched data, whether one is running, how big the watched caches are.</summary>
public sealed record BrowsersStatus(IReadOnlyList<BrowsersStatus.Engine> Browsers)
{
    /// <summary>Engine's <see cref="Profiles"/> are its platform's standard and portable roots, deduplicated.</summary>
    public sealed record Engine(string Name, bool Running, long Bytes, IReadOnlyList<string> Profiles);
}
