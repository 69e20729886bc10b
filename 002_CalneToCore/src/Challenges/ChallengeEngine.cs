/*
 * Labels for the challenge screen: a viewer's role and a member's status.
 */
namespace CalneTo.Core.Challenges;

// ── The one screen ──────────────────────────────────────────────────────────

public enum ChallengeRole { Creator, Member, Outside }

public enum MemberStatus { Standing, Seed, Quiet }
