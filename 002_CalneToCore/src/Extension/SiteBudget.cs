/*
 * Turns the policy's limit rules and the seconds spent on each host into one day's list of capped
 * sites. Each site carries its seconds used, its seconds allowed and, once the allowance is gone,
 * the unix-millisecond moment its rest ends. SiteBudget.Today builds the list. SitesToday carries
 * it to the extension under the JSON names day and sites, and its Same check lets the sender skip
 * a push when nothing has changed.
 */
namespace CalneTo.Core.Extension;

using System.Text.Json.Serialization;
using CalneTo.Core.Policy;

/// <summary>Every capped site with its limit and today's spending, plus which hosts are
/// resting. One push replaces the whole list.</summary>
public sealed partial record SitesToday
{
    public SitesToday(string Day, IReadOnlyList<Site> Sites)
    {
        this.Day = Day;
        this.Sites = Sites;
    }

    [JsonPropertyName("day")]
    public string Day { get; init; }

    [JsonPropertyName("sites")]
    public IReadOnlyList<Site> Sites { get; init; }

    /// <summary>The hosts whose allowance is used up today.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> Resting
    {
        get
        {
            var resting = new List<string>();
            // Resting keeps the order of Sites and builds a fresh collection on every read, so a
            // caller never holds a view onto Sites.
            resting.AddRange(Sites.Where(s => s.Rests).Select(s => s.Host));
            return [..resting];
        }
    }

    /// <summary>Same day, same hosts and allowances, same spending — the guard used before
    /// pushing the list again.</summary>
    public bool Same(SitesToday other)
        => other is not null && Day == other.Day && Sites.SequenceEqual(other.Sites);

    /// <summary>A compact text form of the day and every site.</summary>
    [JsonIgnore]
    public string Key
        => $"{Day}|" + string.Join(",",
            Sites.Select(s => $"{s.Host}:{s.UsedSeconds}:{s.LimitSeconds}:{s.RestsUntil}"));

    public void Deconstruct(out string Day, out IReadOnlyList<Site> Sites)
    {
        Day = this.Day;
        Sites = this.Sites;
    }

    public sealed partial record Site
    {
        public Site(string Host, int UsedSeconds, int LimitSeconds, long? RestsUntil = null)
        {
            this.Host = Host;
            this.UsedSeconds = UsedSeconds;
            this.LimitSeconds = LimitSeconds;
            this.RestsUntil = RestsUntil;
        }

        /// <summary>The list's own key, exactly as written in the policy.</summary>
        [JsonPropertyName("host")]
        public string Host { get; init; }

        [JsonPropertyName("usedSeconds")]
        public int UsedSeconds { get; init; }

        [JsonPropertyName("limitSeconds")]
        public int LimitSeconds { get; init; }

        /// <summary>When this host's wait ends (unix milliseconds), or null while minutes remain.</summary>
        [JsonPropertyName("restsUntil")]
        public long? RestsUntil { get; init; }

        /// <summary>Whether the allowance is used up, so the host rests for the rest of the day.</summary>
        [JsonIgnore]
        public bool Rests => RestsUntil is not null;

        public void Deconstruct(out string Host, out int UsedSeconds, out int LimitSeconds, out long? RestsUntil)
        {
            Host = this.Host;
            UsedSeconds = this.UsedSeconds;
            LimitSeconds = this.LimitSeconds;
            RestsUntil = this.RestsUntil;
        }
    }
}

/// <summary>Builds today's list of capped sites from the policy and the seconds spent on each.</summary>
public static class SiteBudget
{
    public static SitesToday Today(
        PolicyDocument policy,
        string dayKey,
        DateTimeOffset midnight,
        Func<string, double> used)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(used);
        // Every site that rests in this list rests until the same moment, the midnight the caller
        // passes in.
        var until = midnight.ToUnixTimeMilliseconds();
        // Only the first limit rule for a host counts: a later rule with the same host, compared
        // case-sensitively, makes seen.Add return false and is dropped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var sites = policy.Sites
            .Where(rule => rule.Kind == RuleKind.Limit && seen.Add(rule.Host))
            .Select(rule =>
            {
                // A missing or negative minute count becomes a zero allowance, so that site rests
                // from the start. For example, 15 minutes gives 900 seconds, and 912.7 seconds
                // reported floors to 912, which is at least 900, so RestsUntil is midnight. With
                // 899.9 seconds reported the floor is 899 and RestsUntil stays null.
                var limit = Math.Max(rule.LimitMinutes.GetValueOrDefault(), 0) * 60;
                var spent = (int)Math.Floor(Math.Max(used(rule.Host), 0));
                // A host that has used its allowance rests until midnight.
                return new SitesToday.Site(rule.Host, spent, limit, spent >= limit ? until : null);
            })
            .ToList();
        return new SitesToday(dayKey, sites);
    }
}
