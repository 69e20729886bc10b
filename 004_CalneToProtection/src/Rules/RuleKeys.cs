/*
 * Holds one pinned key, fixed at build time and decoded from Base64 when the class initialises.
 */
namespace CalneTo.Protection.Rules;

/// <summary>The built-in trust roots for downloaded rules.</summary>
public static class RuleKeys
{
    public static readonly IReadOnlyList<byte[]> Pinned =
    [
        Convert.FromBase64String("2gHYtoQOkBtVidnDpgj0jrsK/MgLsMdenYQo13tmuEE=")
    ];
}
