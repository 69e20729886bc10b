/*
 * Decides on each call to Look whether the popup shows the cover, a guide for the browser in
 * front, or nothing, from the foreground browser and cover passed in. Fixing opens a five-minute
 * window in which that browser's cover gives way to a guide. Look prunes lapsed windows, marks a
 * guide done once its browser returns to the front, and keeps a finished guide showing for DoneFor
 * before clearing it. All of this state lives in the instance.
 */
namespace CalneTo.Core.Extension;

/// <summary>Decides what the popup shows: the cover, its own drawing, or nothing.</summary>
public sealed class DoorFront
{
    /// <summary>
    /// Per-browser deadline for setting the cover aside; a deadline equal to now already counts as
    /// lapsed.
    /// </summary>
    private readonly Dictionary<LockedBrowser, DateTimeOffset> _visiting = new();
    private (LockedBrowser Browser, DoorGuideState State)? _guiding;
    private DateTimeOffset _doneUntil;

    public static readonly TimeSpan Visit = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan DoneFor = TimeSpan.FromMilliseconds(2500);

    /// <summary>A guide is being talked through right now.</summary>
    public bool Guiding => _guiding is { State.IsDone: false };

    /// <summary>Opening the browser's own settings silences its cover for a while.</summary>
    public void Fixing(LockedBrowser browser, DateTimeOffset now) => _visiting[browser] = now + Visit;

    /// <summary>
    /// Only reads; lapsed entries are removed in Look, not here.
    /// </summary>
    public bool IsAside(LockedBrowser browser, DateTimeOffset now) =>
        _visiting.TryGetValue(browser, out var until) && until > now;

    public DoorShow Look(LockedBrowser? front, DoorCoverState? door, DateTimeOffset now)
    {
        // Drop what has lapsed, so the dictionary never holds every browser that ever opened.
        foreach (var gone in _visiting.Where(v => v.Value <= now).Select(v => v.Key).ToList())
            _visiting.Remove(gone);

        if (door != null && front == door.Browser)
        {
            if (IsAside(door.Browser, now))
            {
                // While aside, a fresh guide built from the cover's Ask replaces the cover on
                // every call.
                _guiding = (door.Browser, DoorGuideState.Shut(door.Ask));
                return new DoorShow(null, door.Browser, _guiding.Value.State);
            }
            if (_guiding is { State.IsDone: false })
                _guiding = null;   // ours to teach, but not now
            return new DoorShow(door, Finishing(now)?.Browser, Finishing(now)?.State);
        }

        if (front is { } shown)
        {
            _visiting.Remove(shown);   // back from its settings page: that one hiding is over
            // A guide counts as done only when its own browser comes back to the front, then shows
            // for 2.5 seconds.
            if (_guiding is { } g && !g.State.IsDone && g.Browser == shown)
            {
                _guiding = (shown, DoorGuideState.Done);
                _doneUntil = now + DoneFor;
            }
        }

        if (Finishing(now) is { } m)
            return new DoorShow(null, m.Browser, m.State);

        // With nothing left to show, an unfinished guide is dropped too.
        _guiding = null;
        return DoorShow.Nothing;
    }

    /// <summary>
    /// Returns a done guide until _doneUntil, then clears it; an unfinished guide always yields
    /// null.
    /// </summary>
    private (LockedBrowser Browser, DoorGuideState State)? Finishing(DateTimeOffset now)
    {
        if (_guiding is { State.IsDone: true } g)
        {
            if (now < _doneUntil)
                return g;
            _guiding = null;
        }
        return null;
    }
}
