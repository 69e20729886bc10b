/*
 * Body states for slip writing, from Guest to List.
 */
namespace CalneTo.Core.Slips;

public enum SlipBody { Guest, Skeleton, Empty, FailedEmpty, List }
