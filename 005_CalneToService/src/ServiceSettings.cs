/*
 * Reads the service's settings from CALNETO_... environment variables, each falling back to the
 * value the code names: the data folder, the install folder, the DNS listen endpoints, the
 * upstream DNS servers, the family line's DoH address, the rules manifest address and the time
 * source. A run away from Windows sets them to put the folders where it likes and to point every
 * server at this machine.
 */
using System.Net;
using CalneTo.Protection.Rules;

namespace CalneTo.Service;

/// <summary>
/// The places and addresses the service uses, each from its CALNETO_ setting or the code's own value.
/// </summary>
internal static class ServiceSettings
{
    /// <summary>CALNETO_DATA_FOLDER, else CalneTo under the machine-wide application data folder.</summary>
    public static string DataFolder => Read("CALNETO_DATA_FOLDER") ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalneTo");

    /// <summary>CALNETO_INSTALL_FOLDER, else CalneTo under Program Files.</summary>
    public static string InstallFolder => Read("CALNETO_INSTALL_FOLDER") ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CalneTo");

    /// <summary>CALNETO_DNS_LISTEN, else port 53 on both loopback addresses.</summary>
    public static IReadOnlyList<IPEndPoint> Listen => Endpoints(Read("CALNETO_DNS_LISTEN"), 53)
        ?? [new IPEndPoint(IPAddress.Loopback, 53), new IPEndPoint(IPAddress.IPv6Loopback, 53)];

    /// <summary>CALNETO_UPSTREAM_DNS: the servers every upstream asks instead of its own, or null to use the code's own.</summary>
    public static IReadOnlyList<IPEndPoint>? Upstream => Endpoints(Read("CALNETO_UPSTREAM_DNS"), 53);

    /// <summary>CALNETO_FAMILY_DOH: a DNS-over-HTTPS address (literal IP) the family line asks instead of its own, or null.</summary>
    public static Uri? FamilyDoh => Read("CALNETO_FAMILY_DOH") is { } url ? new Uri(url) : null;

    /// <summary>CALNETO_RULES_MANIFEST, else the manifest address RulesDownload names.</summary>
    public static Uri ManifestUrl => Read("CALNETO_RULES_MANIFEST") is { } url ? new Uri(url) : RulesDownload.ManifestUrl;

    /// <summary>CALNETO_TIME_URL, else the account server's time answer.</summary>
    public static Uri TimeUrl => Read("CALNETO_TIME_URL") is { } url ? new Uri(url) : new Uri("https://api.calneto.example/api/time");

    private static string? Read(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

    /// <summary>A comma-separated list of address[:port] (IPv6 in brackets when a port is given); null when unset or when none reads.</summary>
    private static IReadOnlyList<IPEndPoint>? Endpoints(string? text, int port)
    {
        if (text is null) return null;
        var list = new List<IPEndPoint>();
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (IPEndPoint.TryParse(part, out var endpoint))
                list.Add(endpoint.Port == 0 ? new IPEndPoint(endpoint.Address, port) : endpoint);
        }
        return list.Count > 0 ? list : null;
    }
}
