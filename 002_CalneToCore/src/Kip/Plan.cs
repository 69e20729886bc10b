/*
 * Pledge marks, and the three phases of a drop: soon, on and ended.
 */
namespace CalneTo.Core.Kip;

/// <summary>0.9.8 build 109; tap-on family recolored.</summary>
public enum PledgeMark { Pledged, Missed, Ahead }

public enum DropPhaseKind { Soon, On, Ended }
