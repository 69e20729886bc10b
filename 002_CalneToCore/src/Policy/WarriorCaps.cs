/*
 * Sets how long each list may grow, with and without a warrior, and why an addition is refused.
 * CanAdd compares a current count against Cap, and RefusalFor turns a failed CanAdd into a reason.
 */
namespace CalneTo.Core.Policy;

/// The lines between the free lists and what a warrior may add.
public static class WarriorCaps
{
	public enum ListKind
	{
		Apps,
		Schedules,
		Sites,
		Keywords,
		SleepApps,
		KnownApps,
		Channels
	}

	public enum Refusal
	{
		NeedsWarrior,
		Full
	}

	/// The free foundation, per flat list.
	public const int FreeEach = 2;

	/// What a warrior may have.
	public const int WarriorApps = 200;
	public const int WarriorSites = 1000;
	public const int WarriorKeywords = 200;

	/// The ceiling for one list, or null where there isn't one.
	public static int? Cap(ListKind list, bool warrior) => list switch
	{
		ListKind.Apps or ListKind.Schedules => warrior ? WarriorApps : FreeEach,
		// Channels have their own ceiling, the same with or without a warrior.
		ListKind.Channels => WarriorApps,
		ListKind.Sites => warrior ? WarriorSites : FreeEach,
		ListKind.Keywords => warrior ? WarriorKeywords : FreeEach,
		_ => null,
	};

	public static bool CanAdd(ListKind list, int count, bool warrior)
	{
		var cap = Cap(list, warrior);
		// A list with no cap always accepts; otherwise the count must stay below it, so a free
		// Apps list with 2 entries refuses a third.
		return cap is not { } c || count < c;
	}

	/// Why adding one would be refused, or null if it would not be.
	///
	/// Worded differently by what would open it: a warrior, or nothing.
	public static Refusal? RefusalFor(ListKind list, int count, bool warrior)
	{
		if (CanAdd(list, count, warrior))
			return null;
		// Channels never report NeedsWarrior, because a warrior does not raise their ceiling.
		return !warrior && list != ListKind.Channels
			? Refusal.NeedsWarrior
			: Refusal.Full;
	}
}
