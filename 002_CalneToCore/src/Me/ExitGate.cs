/*
 * Names where the Uninstall and sign-out doors stand: open, locked by an exit lock, or unknown
 * because the policy could not be read. SettingsLogic builds the gate and reads it against the
 * clock.
 */
namespace CalneTo.Core.Me;

/// <summary>Whether leaving is allowed right now.</summary>
public abstract record ExitGate
{
    /// <summary>Nothing holds the doors.</summary>
    public sealed record Open : ExitGate;

    /// <summary>An exit lock holds the doors until it ends.</summary>
    public sealed record Locked(ExitLock Lock) : ExitGate;

    /// <summary>The policy could not be read where protection was set up, so a lock cannot be ruled out.</summary>
    public sealed record Unreadable : ExitGate;
}
