/*
 * Lets SOS code start and end the device lock and read the facts it needs.
 */
namespace CalneTo.Core.Sos;

/// <summary>The writer half of the cry, on the device that held the rest.</summary>
public interface ISosLock
{
    /// <summary>Returns only once the lock is down — the exhale may not start until then.</summary>
    bool StartSos(DateTimeOffset until);

    /// <summary>False means the device would not let go yet; the wait holds a beat and asks again.</summary>
    bool EndSos();

    /// <summary>
    /// StreakStart is nullable, so a device without a recorded start can answer null.
    /// </summary>
    bool CanLockApps { get; }

    int BestDays { get; }

    DateTimeOffset? StreakStart { get; }

    bool AdultBlockerOn { get; }
}
