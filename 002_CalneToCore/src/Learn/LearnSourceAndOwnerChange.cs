/*
 * Progress source kinds, and the four possible outcomes of an owner change.
 */
namespace CalneTo.Core.Learn;

/// <summary>Where a device's idea of a piece of progress came from.</summary>
public enum LearnSource { V2, Seed }

public enum LearnOwnerChange { Adopt, Same, Carry, Clear }
