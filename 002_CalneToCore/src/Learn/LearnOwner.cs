/*
 * Decides what happens to saved work when the account changes: adopt it when nobody owns it, keep
 * it for the same account, carry a guest's work, and clear anyone else's.
 */
namespace CalneTo.Core.Learn;

/// <summary>
/// Whose saved work is on this device.
/// </summary>
public static class LearnOwner
{
    /// <summary>
    /// What to do with stored work when the signed-in account changes.
    /// </summary>
    public static LearnOwnerChange Between(LearnAccount? stored, LearnAccount current)
    {
        if (stored is null)
            return LearnOwnerChange.Adopt;
        if (stored.Id == current.Id)
            return LearnOwnerChange.Same;
        return stored.Guest ? LearnOwnerChange.Carry : LearnOwnerChange.Clear;
    }
}
