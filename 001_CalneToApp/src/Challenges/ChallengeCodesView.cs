/*
 * Fixes a challenge code's length at six.
 */
namespace CalneTo.App.Challenges;

internal static class ChallengeCodesView
{
	public const int Length = 6;
}
