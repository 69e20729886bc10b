using CalneTo.Core.Journey;

namespace CalneTo.Core.FirstRun;

/// <summary>Everything <c>passed</c> paints: the shield's pose and swell, the rings, and the line.</summary>
public readonly record struct PassedFrame(
    EmberMood Face,
    EmberPose Gesture,
    double Push,
    double KipY,
    double KipAlpha,
    double Ring1,
    double Ring2,
    double Check,
    double LabelAlpha,
    double LabelX);
