namespace CalneTo.Core.Journey;

/// <summary>Where the Runner is on a frame of the climb, and how it leans.</summary>
public readonly record struct StageUpMove(
    double Sx, double Sy,
    double Dx, double Dy,
    double Rotation, double Alpha)
{
    /// <summary>Standing the way the run left it.</summary>
    public static readonly StageUpMove Rest = new(1, 1, 0, 0, 0, 1);
}
