/*
 * Shapes the anonymous install-count note. The kind, the fixed platform and edition, the version
 * and a Windows 10/11 label form a flat JSON body posted under Path. Stands reads a service status
 * to decide when the protected milestone applies.
 */
using System;
using System.Text.Json.Nodes;
using CalneTo.Core.Ipc;
using CalneTo.Core.Setup;

namespace CalneTo.Core.Updates;

/// <summary>
/// The service’s answer to one note: taken, refused for good, try again
/// later, or no connection.
/// </summary>
public enum InstallCountAnswer
{
    Accepted,
    /// <summary>
    /// Also terminal: the ledger moves a refused note to done, just as it does an accepted one.
    /// </summary>
    Refused,
    /// <summary>
    /// Leaves the note pending; the plan waits ServerWait before trying it again.
    /// </summary>
    Later,
    /// <summary>No connection; free to share soon when one returns.</summary>
    Offline
}

/// <summary>Which moment a note reports.</summary>
public enum InstallCountKind
{
    /// <summary>The first startup.</summary>
    Install,

    /// <summary>The first <see cref="InstallCountReport.Stands"/> the
    /// service confirms.</summary>
    Protected
}

/// <summary>
/// One anonymous note. It carries no id and no anonymous key — nothing
/// that could recognise the same machine again.
/// </summary>
/// <param name="Version">This CalneTo.</param>
/// <param name="Os">Windows 10 or 11, by build number.</param>
public sealed record InstallCountReport(InstallCountKind Kind, string Version, string Os)
{
    public const string Path = "distribution/installs";
    /// <summary>
    /// These are sent unchanged in every note, so notes differ only in kind, version and os. A
    /// build 22621 machine reports os "11"; build 19045 reports "10".
    /// </summary>
    public const string Platform = "windows", Edition = "website";

    /// <summary>Windows 11 starts at build 22000; anything older counts as
    /// 10.</summary>
    public static string OsFor(int windowsBuild) =>
        windowsBuild >= 22000 ? "11" : "10";

    /// <summary>The word the service counts it under; any kind but the
    /// first counts as “protected”.</summary>
    public static string KindName(InstallCountKind kind) =>
        kind == InstallCountKind.Protected ? "protected" : "install";

    /// <summary>The posted JSON.</summary>
    public string Body() => new JsonObject
    {
        ["kind"] = KindName(Kind),
        ["platform"] = Platform,
        ["edition"] = Edition,
        ["version"] = Version,
        ["os"] = Os
    }.ToJsonString();

    /// <summary>Whether a service status means a filter stands on this
    /// machine: the adult blocker is on and the setup routes through
    /// it.</summary>
    public static bool Stands(ProtectionStatus status) =>
        status is { AdultBlocker: true } and var s && WindowsSetup.Routed(s);
}
