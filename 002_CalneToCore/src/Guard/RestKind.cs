/*
 * Lists the causes that can hold a grant back before it takes effect. Values are implicit, so
 * Always is 0 and NewApp is 6.
 */
namespace CalneTo.Core.Guard;

/// <summary>
/// Gets the rest before a grant lands. Timed off runs immediately and is not queued as this.
/// Definitions match Android, including one-time lock inspections.
/// </summary>
public enum RestKind
{
    /// <summary>Manual, Sleep after off, or Sleep turned off and on before the original off ends.</summary>
    Always,
    /// <summary>Until the daily ledger expires.</summary>
    LimitReached,
    /// <summary>
    /// Member order sets every value, so inserting a member above here shifts all the later ones.
    /// </summary>
    BlockedTime,
    OutsideAllowedTime,
    /// <summary>Sleep entered on.</summary>
    Sleep,
    /// <summary>A verified balance exists; the wait is for attention.</summary>
    Sos,
    /// <summary>A new app with no lock covering it.</summary>
    NewApp,
}
