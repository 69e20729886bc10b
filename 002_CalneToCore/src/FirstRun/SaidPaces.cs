/*
 * Maps each SaidPace to its rise, stagger and fall-away times in milliseconds: Moment (the steadier pace) gets 620, 95
 * and 380, and any other pace gets 460, 65 and 260.
 */
namespace CalneTo.Core.FirstRun;

/// <summary>How each chunk of a line of words rises and falls: how long one takes to
/// rise, how far the next follows it, and how long one falls away. A line can read
/// steadier or brisker.</summary>
public static class SaidPaces
{
	public static double WordMs(this SaidPace p) => p == SaidPace.Moment ? 620 : 460;
	public static double StaggerMs(this SaidPace p) => p == SaidPace.Moment ? 95 : 65;
	public static double ExitMs(this SaidPace p) => p == SaidPace.Moment ? 380 : 260;
}
