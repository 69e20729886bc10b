/*
 * Fixes a challenge code's length at six.
 */
namespace CalneTo.App.Challenges;

/// <summary>How many characters the code views draw: one box or keycap each.</summary>
internal static class ChallengeCodesView
{
	public const int Length = 6;
}
