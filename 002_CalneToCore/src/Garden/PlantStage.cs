/*
 * The stages a plant can show, from Seed at 0 through Star.
 */
namespace CalneTo.Core.Garden;

/// <summary>The story one plant is currently showing — never a user-facing label.</summary>
public enum PlantStage
{
    Seed,
    Sprout,
    Leafy,
    Bud,
    Bloom,
    Double,
    Tree,
    Fruit,
    Star,
}
