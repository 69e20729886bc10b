namespace CalneTo.Core.Journey;

/// <summary>What one stop is worth, and whether this walk has reached it.</summary>
public sealed record StopModel(
    StopKind Kind, int Day, Chapter Chapter,
    int Today, bool Reached, bool EverReached, int ToGo, double Progress, StopCoins? Coins);
