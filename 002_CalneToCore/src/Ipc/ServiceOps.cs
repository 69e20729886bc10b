/*
 * Holds the operation names that the service and the app exchange over their named pipe, as string
 * constants both sides compile against.
 */
using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Ipc;

/// <summary>Named-pipe operations shared by the Windows service and app.</summary>
public static class ServiceOps
{
    /// <summary>
    /// The values are the wire form; changing one breaks any peer that still sends the old string.
    /// </summary>
    public const string Status = "status";
    public const string Recheck = "recheck";
    public const string CheckRules = "check-rules";
    public const string Policy = "policy";
    public const string Propose = "propose";
    public const string RemovalGate = "removal-gate";
    public const string Remove = "remove";
    public const string Agent = "agent";
    public const string Rest = "rest";
    public const string Identify = "identify";
    public const string Device = "device";
    public const string Usage = "usage";
}
