/*
 * Profile enums: badge tiers, profile cells, the leaving flow's route, reason, outcome and key,
 * appearance, plan, name checks and feedback kinds.
 */
namespace CalneTo.Core.Me;

/// <summary>
/// Has the same four names in the same order as Journey's BadgeRarity, so their integer values
/// match.
/// </summary>
public enum BadgeTier { Standard, Rare, Epic, Legendary }

public enum ProfileCell { Day, NewSpark, Best, Badges, People }

/// <summary>
/// What a cancel may do here: back to tonight from the real screen and the
/// preview, slip to the prompt's own line from the prompt proper (§2.3.5).
/// </summary>
public enum LeavingVia { Stop, Back, Reply }

/// <summary>0.9.8 typed reasons; Price is its own option, not Other.</summary>
public enum LeavingReason
{
    Urge, BlocksTooMuch, Slow, NotWorking, Privacy, Price, NotNeeded, Other,
}

/// <summary>What the exit chose at the end; the confirm pop reads it, nothing else.</summary>
public enum LeavingOutcome { Stayed, SteppedAside, Wrote }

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
