/*
 * Carries the offsets, scales, tilt, bob and glow that BrainPlay.Body builds for the side
 * character each frame.
 */
namespace CalneTo.Core.FirstRun;

public struct KipBody
{
    public double Dx;
    public double Dy;
    public double Sx;
    public double Sy;
    public double Turn;
    public double Glow;
    public double Bob;
    public double Flare;

    /// <summary>
    /// Scales and Bob start at 1 so an unchanged body draws at natural size, while default(KipBody)
    /// skips this constructor and leaves them at 0.
    /// </summary>
    public KipBody()
    {
        Dx = 0;
        Dy = 0;
        Turn = 0;
        Glow = 0;
        Flare = 0;
        Sx = 1;
        Sy = 1;
        Bob = 1;
    }
}
