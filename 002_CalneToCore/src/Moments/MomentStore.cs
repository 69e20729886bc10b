/*
 * Moment kinds, and whether a moment entry is cold or warm.
 */
namespace CalneTo.Core.Moments;

public enum MomentKind { Return, Day, Stage, Challenge, Badge }

public enum MomentEntry { Cold, Warm }
