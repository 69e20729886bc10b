/*
 * Per-day labels that a member's challenge ribbon and its day cells draw from.
 */
namespace CalneTo.Core.Challenges;

/// <summary>One day's mark in a member's ribbon — what the drawing has to tell apart.</summary>
public enum RibbonMark { Kept, Seed, Today, Ahead, Missed, Off }

/// <summary>How warm today's mark is.</summary>
public enum RibbonTone { Quiet, Today, Done }

public enum DayLook { Clean, Seed, Today, Ahead, Missed, Off }
