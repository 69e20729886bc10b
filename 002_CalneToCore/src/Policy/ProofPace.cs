/*
 * Tracks wrong proofs over a sliding window to pause tries.
 */
namespace CalneTo.Core.Policy;

/// <summary>
/// The pace for wrong proofs: misses are counted over the last 900 seconds, and ten of them pause further
/// tries until the oldest ages out.
/// </summary>
public static class ProofPace
{
    public const int Allowed = 10;
    public const double Window = 900;

    /// <summary>
    /// A miss exactly 900 seconds old no longer counts, nor does one stamped after now.
    /// </summary>
    public static bool Paused(IEnumerable<double> misses, double now) =>
        misses.Count(m => now - m < Window && now >= m) >= Allowed;

    public static IReadOnlyList<double> Missed(IEnumerable<double> misses, double now)
    {
        var recent = new List<double>();
        // Keeps the last ten in the order given, so the oldest drops as now is added.
        recent.AddRange(misses.Where(m => now - m < Window && now >= m).Append(now).TakeLast(Allowed));
        return recent;
    }
}
