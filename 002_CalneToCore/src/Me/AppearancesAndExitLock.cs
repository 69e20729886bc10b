/*
 * Maps the appearance setting to and from its stored text, and models the two ways an exit lock
 * ends.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Me;

/// <summary>
/// How the app presents itself, with one definition of the choice and its wire value.
/// </summary>
public static class Appearances
{
    /// <summary>
    /// Any value other than Light or Dark is written as auto.
    /// </summary>
    public static string Raw(this Appearance mode) => mode switch
    {
        Appearance.Light => "light",
        Appearance.Dark => "dark",
        _ => "auto",
    };

    // A value the file was edited by hand into, or one a later release exposes, means
    // the same thing as saying nothing: follow the system.
    public static Appearance Parse(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "light" => Appearance.Light,
        "dark" => Appearance.Dark,
        _ => Appearance.Auto,
    };
}

/// <summary>
/// How an exit lock ends: at a set time, or by key or card.
/// </summary>
public abstract record ExitLock
{
    /// <summary>
    /// Until ends the lock at a fixed instant; ByKeyOrCard carries no data of its own.
    /// </summary>
    public sealed record Until(DateTimeOffset At) : ExitLock;
    public sealed record ByKeyOrCard : ExitLock;
}
