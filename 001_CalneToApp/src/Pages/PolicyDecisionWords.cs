/*
 * Keeps the three state words as constants, so every use shares one spelling.
 */
namespace CalneTo.App.Pages;

// The words for a decision's state.
internal static class PolicyDecisionWords
{
	public const string Accepted = "accepted";
	public const string Waiting = "waiting";
	public const string Rejected = "rejected";
}
