/*
 * Represents the challenge on the profile page as one nested record per state, which callers tell
 * apart by type.
 */
namespace CalneTo.Core.Challenges;

/// <summary>
/// What this player's profile page says about the challenge. One shape per
/// state.
/// </summary>
public abstract record PageYou
{
    public sealed record Off : PageYou;

    public sealed record Seed(int Day, int Best, int? Rank) : PageYou;

    public sealed record Standing(int Days, int? Rank, int? SharedWith, bool CarriedIn) : PageYou;

    public sealed record Ready(int? Clean) : PageYou;
}
