using CalneTo.Core.Journey;

namespace CalneTo.Core.Moments;

/// <summary>One beat of a scene's script.</summary>
public sealed record MomentBeat(int AtMs, EmberMood Mood, EmberPose Pose, EmberStage Stage,
    bool Hop = false, bool Confetti = false, bool RiderShown = false);
