namespace CalneTo.Core.Updates;

/// <summary>
/// The one door an update card gets out the front. Today reaches its own Setup
/// progress dialog this way; a host with nowhere correct to go returns false
/// and the card's own door opens instead.
/// </summary>
public interface IUpdateDoor
{
    /// <summary>Whether the correct door may be opened right now (never while a proof sheet stands).</summary>
    bool IsOpen();

    /// <summary>False leaves the caller standing where it is — the host's own "try again later" card.</summary>
    Task<bool> GoAsync();
}
