/*
 * Enums for day node states, passed or ahead links, and badge or chest stops.
 */
namespace CalneTo.Core.Journey;

public enum DayNodeState { Done, Next, Open, Later, Gold, Golden }

public enum DayLink { Passed, Ahead }

public enum StopKind { Badge, Chest }
