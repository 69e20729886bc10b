/*
 * Holds today's shielded sites with their idle seconds; the two derived views below stay out of
 * the JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>Excluded sites still shielded today, idle counters included, for the browsers' countdown badge.</summary>
public sealed record SitesToday(
    [property: JsonPropertyName("day")] string Day,
    [property: JsonPropertyName("sites")] IReadOnlyList<SitesToday.Site> Sites)
{
    /// <summary>One excluded site still carrying today's shield: its site-family base domain and the seconds its group has been idle.</summary>
    public sealed record Site(string Domain, int Idle);

    /// <summary>
    /// Rebuilt as a new list on every read, in the order of Sites.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Resting => Sites.Select(s => s.Domain).ToList();

    /// <summary>
    /// Leaves out Idle, so day D with a.com then b.com gives "D|a.com,b.com".
    /// </summary>
    [JsonIgnore]
    public string Key => Day + "|" + string.Join(",", Resting);
}
