/*
 * Profile enums: badge tiers, profile cells, the leaving flow's key,
 * appearance, plan, name checks and feedback kinds.
 */
namespace CalneTo.Core.Me;

/// <summary>
/// Has the same four names in the same order as Journey's BadgeRarity, so their integer values
/// match.
/// </summary>
public enum BadgeTier { Standard, Rare, Epic, Legendary }

public enum ProfileCell { Day, NewSpark, Best, Badges, People }

/// <summary>0.9.8's typed styles; the first option on the list is what Stay wears.</summary>
public enum LeavingKey { Stay, Write }

/// <summary>Appearance; 2 auto means as the whole screen says.</summary>
public enum Appearance { Light, Dark, Auto }

public enum MePlan { Monthly, Yearly, Lifetime }

/// <summary>
/// Ok is first, so an unset NameCheck reads as Ok.
/// </summary>
public enum NameCheck { Ok, Same, Empty, TooLong }

public enum FeedbackKind { Bug, Idea, General, Complaint, Praise }

/// <summary>
/// Urgency rises from Low at 0 to Critical at 3, so comparing the numbers orders it.
/// </summary>
public enum FeedbackUrgency { Low, Medium, High, Critical }
