/*
 * Holds the ask a guide is open on between steps; a null ask marks the guide as finished.
 */
namespace CalneTo.Core.Extension;

/// <summary>What the window keeps on the table between steps. Null = there is nothing to hold onto any more.</summary>
public readonly record struct DoorGuideState(DoorAsk? Ask)
{
	public static DoorGuideState Shut(DoorAsk ask) => new(ask);

	public static DoorGuideState Done { get; } = new(null);

	public bool IsDone => Ask is null;
}
