/*
 * Removal gate states, with Open first as the default.
 */
namespace CalneTo.Core.Policy;

public enum RemovalGateKind { Open, LockedUntil, WaitsUntil, SleepStrictUntil, CheckingTime, Unreadable }
