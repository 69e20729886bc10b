namespace CalneTo.Core.Extension;

/// <summary>
/// What a front is showing of the locked browsers right now: the strip under a browser and the guide on one of them.
/// </summary>
public sealed record DoorShow(DoorCoverState? Cover, LockedBrowser? GuideBrowser = null, DoorGuideState? Guide = null)
{
	/// <summary>Nothing to show, so everything closes.</summary>
	public static DoorShow Nothing { get; } = new(null);
}
