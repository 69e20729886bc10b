/*
 * Repeat of LeavingVia, LeavingReason and LeavingOutcome (the ones built are in LeavingModel.cs),
 * cut from ProfileEnums.cs so the type is declared once; kept in the tree, out of the build (README).
 */
namespace CalneTo.Core.Me;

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
