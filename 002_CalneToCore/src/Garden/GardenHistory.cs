/*
 * Turns the user's streak history into garden facts. Signed in with rows read, each row with a
 * start is one plant (ended rows carry their end); otherwise the plants come from the local
 * streak's past and running streak, and the ember wears what Kip's look shows. LastPage tells
 * the page walk when to stop, and Merge joins the pages, keeping the first row of each id.
 */
using CalneTo.Core.Kip;
using CalneTo.Core.Streak;

namespace CalneTo.Core.Garden;

/// <summary>Garden facts from the streak history, and the page walk's rules.</summary>
public static class GardenHistory
{
    /// <summary>The garden at now: from the rows when signed in and they are known, else from the
    /// local past streaks and the running one (startMs). The ember wears the piece Kip's look shows.</summary>
    public static GardenFacts? Facts(IReadOnlyList<StreakRow>? rows, bool signedIn, IReadOnlyList<PastStreak> past,
        long? startMs, DateTimeOffset now, int emberDay, KipLook? look, DateTimeOffset? savedAt)
    {
        var nowMs = now.ToUnixTimeMilliseconds();
        List<GardenPlant> plants;
        if (signedIn && rows is not null)
        {
            plants = rows.Where(r => r.StartMs is not null)
                .Select(r => new GardenPlant(r.Days(nowMs), r.Active && r.EndMs is null ? null : At(r.EndMs ?? r.BeatMs ?? r.StartMs!.Value), At(r.StartMs!.Value)))
                .ToList();
        }
        else
        {
            plants = past.Select(p => new GardenPlant(StreakMath.Days(p.EndMs - p.StartMs), At(p.EndMs), At(p.StartMs))).ToList();
            if (startMs is { } start) plants.Add(new GardenPlant(StreakMath.Days(nowMs - start), null, At(start)));
        }
        return new GardenFacts(now, plants, emberDay, EmberWardrobe.WearIndex(look), savedAt);
    }

    /// <summary>True when the page just read is the last: the server says there is no more, or
    /// it came back empty.</summary>
    public static bool LastPage(int page, StreakRowsPage block) => !block.HasMore || block.Rows.Count == 0;

    /// <summary>All pages' rows in order, each id once.</summary>
    public static IReadOnlyList<StreakRow> Merge(IEnumerable<StreakRowsPage> pages) =>
        pages.SelectMany(p => p.Rows).DistinctBy(r => r.Id).ToList();

    private static DateTimeOffset At(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
}
