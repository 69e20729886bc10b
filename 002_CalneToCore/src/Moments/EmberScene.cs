using CalneTo.Core.Journey;

namespace CalneTo.Core.Moments;

/// <summary>The ember a day is dealt: its id, display name, tier and journey stage.</summary>
public sealed record EmberScene(int Day, string Id, string Name, EmberDays.Tier Tier, EmberStage Stage);
