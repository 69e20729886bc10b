/*
 * Chooses the device to write a code for: with nothing asked it falls back to the stored device,
 * and while the lock holds the stored device wins.
 */
namespace CalneTo.Core.Policy;

/// Which device an emergency code is written for.
///
/// While the lock holds, the machine the lock was stored for; otherwise the
/// one asked for.
public static class UnlockDevice
{
	/// The device a code should be written for.
	public static string? Bound(string? stored, string? asked, bool lockHolds)
	{
		if (string.IsNullOrEmpty(asked))
			return stored;
		if (stored is null)
			return asked;
		return lockHolds ? stored : asked;
	}
}
