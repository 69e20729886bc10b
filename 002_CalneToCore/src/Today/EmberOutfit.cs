using CalneTo.Core.Journey;

namespace CalneTo.Core.Today;

/// <summary>What Ember wears on the Today card.</summary>
/// <param name="Id">The journey outfit's id.</param>
/// <param name="Wear">The clothes Ember wears.</param>
/// <param name="Name">The name shown for it.</param>
public sealed record EmberOutfit(string Id, EmberWear Wear, string Name);
