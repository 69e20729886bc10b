/*
 * Holds the fixed layout numbers for the brain scene: stage size, brain and floor placement, the
 * side character's resting and walking positions, and the confetti origin. It also has two helpers
 * that derive the side character's vertical place and width from those numbers.
 */
namespace CalneTo.Core.FirstRun;

using CalneTo.Core.Journey;

public static class BrainStage
{
    public const double Width = 393.0;

    public const double BrainScale = 1.2;

    public const double Board = 1.0909090909090908;

    public const double BrainX = 97,
        BrainY = 28,
        BrainCX = 241,
        BrainCY = 148;

    public const double CoreX = 250.6,
        CoreY = 162.4;

    public const double FloorCX = 246.45454545454544,
        FloorCY = 271.27272727272725,
        FloorRX = 92.72727272727272,
        FloorRY = 9.818181818181817;

    public const double PillHeight = 34;

    /// <summary>
    /// Subtracts slightly less than w from KipFloor; for example, w = 150 gives 312 − 149.42 ≈
    /// 162.58.
    /// </summary>
    public static double KipY(double w) => KipFloor - w * 259.0 / 260.0;

    /// <summary>
    /// Grows linearly from KipSize by up to 30 as x crosses KipReach from KipX, so x = 79 gives 150
    /// and x = 137.75 gives 165; the clamp holds anything left of 79 at 150 and anything at or past
    /// 196.5 at 180.
    /// </summary>
    public static double KipWidth(double x) => KipSize + 30 * Math.Clamp((x - KipX) / KipReach, 0, 1);

    public const double Bleed = 64;

    public const double TellLift = 64;

    public const double PillX = BrainCX;

    public const double KipSize = 150;

    public const double KipTellSize = 180;

    /// <summary>
    /// KipMid is KipX + KipReach (79 + 117.5), so at KipMid KipWidth has just reached its maximum.
    /// </summary>
    public const double KipX = 79,
        KipFloor = 312,
        KipMid = 196.5,
        KipReach = 117.5;

    public const double KipTop = 162.46153846153845;

    public const double Height = 320;

    public const double CrouchMs = 110;

    public const double WalkArc = 26;

    public const double ConfettiFromX = 241,
        ConfettiFromY = 98;

    /// <summary>
    /// Built once, when the type is first used, and shared by every caller.
    /// </summary>
    public static readonly ConfettiBit[] ConfettiBits = Confetti.Bits(90ul, 26, -90, 120, 520, 320);
}
