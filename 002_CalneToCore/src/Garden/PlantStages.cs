/*
 * Maps a count of clean days onto the plant's growth stages and gives each stage its start day,
 * stem height, framing reach, lowercase key and frame height for a given width.
 */
namespace CalneTo.Core.Garden;

public static class PlantStages
{
    /// <summary>
    /// Both tables are read by casting the stage to int, so their order must match the enum's;
    /// stages only advance if the start days keep ascending.
    /// </summary>
    private static readonly int[] s_from = new[] { 0, 1, 7, 14, 30, 60, 90, 180, 365 };

    private static readonly double[] s_height = new[] { 0.0, 0, 18, 26, 34, 40, 52, 56, 64 };

    public static readonly IReadOnlyList<PlantStage> All = Enum.GetValues<PlantStage>();

    public static int FromDay(this PlantStage s)
        => s_from[(int)s];

    public static double Height(this PlantStage s)
        => s_height[(int)s];

    /// How much of the frame the stage claims. The seed keeps it short so the
    /// shoot's jump reads as a rising.
    public static double Reach(this PlantStage s)
        => s == PlantStage.Seed ? 20 : 46 + s.Height();

    /// <summary>
    /// Because start days ascend, the last stage already reached wins: day 10 passes 0, 1 and 7 but
    /// not 14, giving the third stage. Below 0 nothing matches and Seed is the fallback.
    /// </summary>
    public static PlantStage ForDay(int day)
        => All.LastOrDefault(s => day >= s.FromDay(), PlantStage.Seed);

    /// What comes after, for the calendar's "next" and the day count.
    public static PlantStage? Next(int day)
        => All.Cast<PlantStage?>().FirstOrDefault(s => s!.Value.FromDay() > day);

    /// <summary>
    /// Width 120 with the pot and height 18 gives 120 × 158 / 120 = 158.
    /// </summary>
    public static double FrameHeight(this PlantStage s, double width, bool pot = true)
        => Math.Round(width * ((pot ? 140.0 : 100) + s.Height()) / 120, MidpointRounding.AwayFromZero);

    public static string Key(this PlantStage s)
        => s.ToString().ToLowerInvariant();
}
