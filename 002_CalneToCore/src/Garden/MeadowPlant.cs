namespace CalneTo.Core.Garden;

/// <summary>
/// One plant, laid out: what it is, where it stands, and how far along the row it sits.
/// </summary>
public readonly record struct MeadowPlant(
    PlantStage Stage, float X, int Row, float Nudge);
