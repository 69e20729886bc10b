namespace CalneTo.Core.Journey;

/// <summary>
/// The whole of what Ember is showing: its face, what it is doing with it and how fully grown it is.
///
/// <see cref="Jumps"/> is how many jumps Joy is making. It defaults to 0.
/// </summary>
public readonly record struct EmberLook(EmberMood Face, EmberPose Gesture = EmberPose.Idle,
        EmberStage Stage = EmberStage.Spark, int Jumps = 0);
