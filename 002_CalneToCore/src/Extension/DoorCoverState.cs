/*
 * Builds the strip's state from a front's view of a shut browser. The pass counts as free whenever
 * no next-pass time is set.
 */
namespace CalneTo.Core.Extension;

/// <summary>The strip that rides under a browser while it is shut to us.</summary>
public sealed record DoorCoverState(LockedBrowser Browser, DoorAsk Ask, DateTimeOffset? PassAgain = null)
{
	/// <summary>null when there is no view, the browser is one we don't know or the ask is one we don't understand.</summary>
	public static DoorCoverState? From(DoorFrontView? view)
	{
		// Both the wire browser and the ask name must parse, and either one failing drops the
		// whole strip.
		if (view is not null && LockedBrowsers.FromWire(view.Browser) is { } browser && BrowserDoor.FromName(view.Ask) is { } ask)
			return new DoorCoverState(browser, ask, view.PassAgain);
		return null;
	}

	/// <summary>True while no time is set for the next pass, so the pass can be used now.</summary>
	public bool PassAvailable => PassAgain is null;
}
