using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>
/// The moment a pass is granted, read by the two readers that must agree — the console, which spends it, and the
/// dialog, which shows the balance while someone else watches; a third reading would drift (spec §36.9). The wall
/// clock lets a pass survive a restart; <c>TickCount64</c> being in the same boot, without rolling backwards, is
/// what proves it earned rather than made up. <see cref="Trusted"/> is the time a trusted source gave, if any.
/// </summary>
public readonly record struct PassNow(string Boot, double BootSeconds, DateTimeOffset Wall, DateTimeOffset? Trusted = null);

/// <summary>One earned pass, on disk (spec §36.5).</summary>
public sealed record PassGrant(
    [property: JsonPropertyName("person")] string Person,
    [property: JsonPropertyName("browser")] string Browser,
    [property: JsonPropertyName("boot")] string Boot,
    [property: JsonPropertyName("bootSeconds")] double BootSeconds,
    [property: JsonPropertyName("wall")] DateTimeOffset Wall,
    [property: JsonPropertyName("trusted")] DateTimeOffset? Trusted = null);

/// <summary>The passes file: its grants, under one key.</summary>
public sealed record CoverPassFile([property: JsonPropertyName("grants")] IReadOnlyList<PassGrant> Grants);
