/*
 * Labels for making and joining a challenge: the start choice, its wording, and how far a join has
 * got.
 */
namespace CalneTo.Core.Challenges;

// ── Making one ──────────────────────────────────────────────────────────────

public enum StartPick { Today, Tomorrow, Picked }

public enum StartWord { Today, Tomorrow, Date }

public enum JoinPhase { Idle, Joining, Joined, Failed }
