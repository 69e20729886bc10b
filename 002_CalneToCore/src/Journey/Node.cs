namespace CalneTo.Core.Journey;

/// <summary>A node on the trail: its day and stop, and optionally its stage, coins and
/// whether it marks the best.</summary>
public sealed record Node(
    int Day, Stop Stop, EmberStage? Stage = null, int? Coins = null, bool Best = false);
