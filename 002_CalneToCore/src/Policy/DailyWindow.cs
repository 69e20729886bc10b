/*
 * Stores a daily time span as two minute-of-day values and expands it into the set of minutes it
 * covers, so coverage checks reduce to a set comparison. The constructor normalizes both ends,
 * Minutes builds a fresh set from them on every read, and Covers compares two such sets.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Policy;

/// <summary>
/// A wall-clock daily window. Minutes are offsets from midnight, normalized into
/// <c>[0,1440)</c>. <c>[from,to)</c> is the covered range, and equal ends cover the
/// whole day. <c>to</c> less than <c>from</c> is a window that wraps past midnight,
/// such as an 8pm-to-8am block.
/// </summary>
[JsonConverter(typeof(DailyWindowJsonConverter))]
public readonly record struct DailyWindow : IEquatable<DailyWindow>
{
    public DailyWindow(int from, int to)
    {
        // The double modulo maps any int into 0..1439, because C# % keeps the sign: -60 gives -60,
        // then 1380, then 1380; 1500 gives 60.
        From = ((from % 1440) + 1440) % 1440;
        To = ((to % 1440) + 1440) % 1440;
    }

    /// <summary>
    /// Only the constructor sets these, and default(DailyWindow) has both at 0, which Minutes reads
    /// as the whole day. Record equality compares From and To, so (0,0) and (300,300) cover the
    /// same minutes yet are not equal.
    /// </summary>
    public int From { get; }
    public int To { get; }

    /// <summary>The minutes of the day covered by this window.</summary>
    public HashSet<int> Minutes
    {
        get
        {
            if (From == To)
            {
                return WholeDay();
            }

            if (From < To)
            {
                var standard = new HashSet<int>();
                foreach (var minute in Enumerable.Range(From, To - From))
                {
                    standard.Add(minute);
                }

                return standard;
            }

            // Here From is greater than To. For From=1200 and To=480, this adds 1200..1439 and
            // then 0..479, which is 720 minutes.
            var wrapped = new HashSet<int>();
            foreach (var minute in Enumerable.Range(From, 1440 - From))
            {
                wrapped.Add(minute);
            }

            foreach (var minute in Enumerable.Range(0, To))
            {
                wrapped.Add(minute);
            }

            return wrapped;
        }
    }

    /// <summary>Whether this window covers at least all of <paramref name="other"/>.</summary>
    public bool Covers(DailyWindow other) => other.Minutes.IsSubsetOf(Minutes);

    /// <summary>
    /// Returns a new set on each call, so a caller may change it without affecting any other
    /// result.
    /// </summary>
    internal static HashSet<int> WholeDay()
    {
        var all = new HashSet<int>();
        foreach (var minute in Enumerable.Range(0, 1440))
        {
            all.Add(minute);
        }

        return all;
    }
}
