namespace CalneTo.Core.Journey;

/// <summary>
/// What moving past the day just now celebrates. Continue is not here: when nothing
/// welcomes it the celebration ends where it began, so no screen continues
/// through an empty view.
/// </summary>
public enum Next { Pledge, Read, CheckIn, CheckInLate, CheckInLater, Golden }
