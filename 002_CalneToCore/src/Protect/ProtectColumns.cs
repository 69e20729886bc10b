/*
 * Chooses the cut between the left and right columns that keeps the taller column as short as
 * possible, weighing each section by its rows plus one.
 */
namespace CalneTo.Core.Protect;

/// <summary>
/// Which column the sections stand in, from the heights the screen already measures to lay them
/// out - not from their words, which differ once translated.
/// </summary>
public static class ProtectColumns
{
    /// <summary>How tall a section is: one row each, and a button when there is one.</summary>
    public static int Weight(ProtectSection section) => section.Rows.Count + 1;

    /// <summary>
    /// How many of <paramref name="sections"/>, in order and from the top, stand in the left column.
    /// The written order stands, so only where the boundary falls is chosen.
    /// </summary>
    public static int Split(IReadOnlyList<ProtectSection> sections)
    {
        var total = sections.Sum(Weight);
        var before = 0;
        var left = 0;
        var worst = int.MaxValue;
        // Every cut from 0 to Count is tried, and an empty list returns 0. For weights 3, 2, 3,
        // cuts 1 and 2 both leave a taller side of 5. The tie goes to cut 2 because its left side
        // is not the shorter one, so ties favour the fuller left column.
        for (var n = 0; n <= sections.Count; n++)
        {
            if (n > 0) before += Weight(sections[n - 1]);
            var workedOut = Math.Max(before, total - before);
            if (workedOut < worst || (workedOut == worst && before >= total - before))
            {
                worst = workedOut;
                left = n;
            }
        }
        return left;
    }
}
