/*
 * Keeps notes in an ordinal, case-sensitive dictionary behind IFriendsKeep, so they last only as
 * long as this instance.
 */
namespace CalneTo.Core.Journey.Friends;

/// A device's small notes kept in memory: their own kept
/// place when the device has none, and one in a test.
public sealed class MemoryKeep : IFriendsKeep
{
	/// Each note on its own.
	readonly Dictionary<string, string?>
		_values = new(StringComparer.Ordinal);

	/// The note under this key, or nothing when there is
	/// none.
	public string? Get(string key) =>
		_values.GetValueOrDefault(key);

	/// Notes existing until they are changed or the
	/// device forgets them.
	public void Set(string key, string? value)
	{
		// Setting null removes the key, so Get then returns null, just as for a key never set.
		if (value is null)
		{
			_values.Remove(key);

			return;
		}

		_values[key] = value;
	}
}
