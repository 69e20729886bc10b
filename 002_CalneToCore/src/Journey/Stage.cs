/*
 * Slot states with fixed values 0 to 3, and the stage-up beat constants.
 */
namespace CalneTo.Core.Journey;

public enum Slot
{
    Done = 0,
    Next = 1,
    Open = 2,
    Later = 3,
}

/// <summary>Beat lengths shipped with the image.</summary>
public static class StageUpTimes
{
    /// <summary>
    /// Notice through Settled climb from 350 to 1800, and Eyebrow through End climb from 1500 to
    /// 4400, so the two runs overlap.
    /// </summary>
    public const double Notice = 350;
    public const double Charge = 650;
    public const double Pop = 1150;
    public const double Land = 1550;
    public const double Settled = 1800;
    public const double Eyebrow = 1500;
    public const double Title = 1700;
    public const double Line = 2000;
    public const double Button = 2300;
    public const double Rest = 2600;
    public const double End = 4400;
}
