/*
 * Decides whether a host is specific enough to anchor an allow entry, rejecting single labels and
 * two-label registry zones under a two-letter country code.
 */
using System.Collections.Generic;

namespace CalneTo.Core.Rules;

public static class AllowEntry
{
    public static readonly IReadOnlySet<string> RegistryLabels = new HashSet<string>(StringComparer.Ordinal)
    {
        "co", "com", "net", "org", "gov", "edu", "ac",
        "ne", "or", "go", "gob", "gouv", "mil", "nic", "ltd", "plc",
        "sch", "nhs", "police", "res",
        "info", "biz", "nom", "int", "web", "firm", "gen", "ind", "idv",
        "lg", "ad", "ed", "gr",
    };

    /// <summary>False for a cc-tld itself or an all-registry host, which
    /// every service on it shares.</summary>
    /// <remarks>
    /// A domain of two labels whose first is a registry and whose second is
    /// a country code (org.tr) is itself such a zone: anchoring a token to it
    /// matches everything, while a third level on it can still be anchored.
    /// </remarks>
    public static bool IsAcceptable(string host)
    {
        // Empty labels are dropped, so a trailing dot or a doubled dot does not change the count.
        var labels = host.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length < 2) return false;
        // "org.tr" and "co.uk" give false. "example.tr" and "x.org.tr" give true. "org.info" gives
        // true because its last label is not two letters.
        if (labels.Length == 2 && labels[1].Length == 2
            && RegistryLabels.Contains(labels[0])) return false;
        return true;
    }
}
