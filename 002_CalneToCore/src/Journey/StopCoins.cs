/*
 * Holds a stop's coin count and whether it was collected, now or earlier.
 */
namespace CalneTo.Core.Journey;

public sealed record StopCoins(int Coins, bool Collected, bool Earlier);
