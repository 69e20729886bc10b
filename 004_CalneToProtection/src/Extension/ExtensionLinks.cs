/*
 * Holds the latest reports from each locked browser's extension: beats keyed by session, browser
 * and profile, and per session the whole last copies report with its instant. A single lock guards
 * all state. CopiesOf treats a report older than CopiesFreshFor, or more than a minute in the
 * future, as absent. Prune drops gone sessions and beats idle past KeepBeats. Bump and WaitAsync
 * form a signal: each Bump completes the task current waiters hold and installs a fresh one for
 * later waiters.
 */
using CalneTo.Core.Extension;

namespace CalneTo.Protection.Extension;

/// <summary>
/// What each locked browser's extension last reported: its latest beat per profile, and the copies its last copies
/// report claimed and when.
/// </summary>
public sealed class ExtensionLinks
{
  private readonly Lock _gate = new();

  /// <summary>
  /// Each inner dictionary maps a profile name to its latest beat and is kept to at most 32
  /// profiles by Record.
  /// </summary>
  private readonly Dictionary<(uint Session, LockedBrowser Browser), Dictionary<string, Beat>> _beats = [];

  /// <summary>Per session: the newest report's instant and its claims by browser, replaced whole.</summary>
  private readonly Dictionary<uint, (DateTimeOffset At, Dictionary<LockedBrowser, IReadOnlyList<CalneToCopy>?> By)>
    _copies = [];

  /// <summary>
  /// Continuations run asynchronously, so completing this task in Bump does not run waiters' code
  /// inline on the bumping thread.
  /// </summary>
  private TaskCompletionSource _changed =
    new(TaskCreationOptions.RunContinuationsAsynchronously);

  /// <summary>Record that a browser's extension spoke, keeping only the latest beat per profile.</summary>
  public void Record(uint session, LockedBrowser browser, Beat beat)
  {
    ArgumentNullException.ThrowIfNull(beat);
    // A beat without a profile shares the slot of a profile named "default".
    string profile = beat.Profile ?? "default";
    using (_gate.EnterScope())
    {
      if (!_beats.TryGetValue((session, browser), out Dictionary<string, Beat>? beats))
      {
        _beats[(session, browser)] = beats = [];
      }

      // Eviction happens only when a new profile arrives at a full set; updating a known profile
      // never evicts.
      if (!beats.ContainsKey(profile) && beats.Count >= 32)
      {
        // A full set makes room for a new profile by dropping the one heard from longest ago.
        string oldest = beats.MinBy(p => p.Value.At).Key;
        beats.Remove(oldest);
      }

      // The stored copy has its Browser set from the key, whatever the beat itself carried.
      beats[profile] = beat with { Browser = LockedBrowsers.Wire(browser) };
    }
  }

  /// <summary>The latest beat per profile last seen for a browser, or nothing when the extension never spoke.</summary>
  public IReadOnlyList<Beat> Beats(uint session, LockedBrowser browser)
  {
    using Lock.Scope _ = _gate.EnterScope();
    // The values are copied into an array, so later records do not change a list already returned.
    return !_beats.TryGetValue((session, browser), out Dictionary<string, Beat>? beats)
      ? []
      : new SealedArray<Beat>(beats.Values.ToArray());
  }

  /// <summary>
  /// Record what a copies report claimed for each browser it names, at most 64 copies per browser. Replaces everything
  /// held before for the session: the report is the extension's full say.
  /// </summary>
  public void Copies(uint session, CopiesReport report, DateTimeOffset now)
  {
    ArgumentNullException.ThrowIfNull(report);
    Dictionary<LockedBrowser, IReadOnlyList<CalneToCopy>?> claimed = new();
    foreach (BrowserCopiesEntry entry in report.Browsers)
    {
      // Entries whose wire name maps to no locked browser are dropped. A browser named twice keeps
      // its last entry, and a missing copies list is kept as a null claim.
      if (LockedBrowsers.FromWire(entry.Browser) is { } browser)
      {
        claimed[browser] = entry.Copies is { } copies
          ? new SealedList<CalneToCopy>(copies.Take(64).ToList())
          : null;
      }
    }

    using (_gate.EnterScope())
    {
      // The new map replaces the old one, so a browser left out of this report loses its earlier
      // claim.
      _copies[session] = (now, claimed);
    }
  }

  /// <summary>
  /// What a browser's extension claimed in its last copies report, or <c>null</c> when the report is too old to mean
  /// anything — or more than a minute ahead of this moment's clock — or there is no report or no claim at all.
  /// </summary>
  public IReadOnlyList<CalneToCopy>? CopiesOf(uint session, LockedBrowser browser, DateTimeOffset now)
  {
    using (_gate.EnterScope())
    {
      // For a report at 10:00, now 10:03 is still fresh and 10:03:01 is not. For a report at
      // 10:05, any now before 10:04 is refused as ahead of the clock.
      if (!_copies.TryGetValue(session, out (DateTimeOffset At, Dictionary<LockedBrowser, IReadOnlyList<CalneToCopy>?> By)
            held) ||
          now - held.At > CopiesFreshFor || now < held.At - TimeSpan.FromMinutes(1))
      {
        return null;
      }

      return held.By.TryGetValue(browser, out IReadOnlyList<CalneToCopy>? claim) ? claim : null;
    }
  }

  /// <summary>Forget sessions that are gone and beats that are too old.</summary>
  public void Prune(DateTimeOffset now, IReadOnlyCollection<uint> sessions)
  {
    ArgumentNullException.ThrowIfNull(sessions);
    using (_gate.EnterScope())
    {
      // The keys are copied to a list so entries can be removed while iterating.
      foreach ((uint Session, LockedBrowser Browser) key in _beats.Keys.ToList())
      {
        if (!sessions.Contains(key.Session))
        {
          _beats.Remove(key);
          continue;
        }

        Dictionary<string, Beat> beats = _beats[key];
        foreach (string profile in beats.Where(p => now - p.Value.At > KeepBeats).Select(p => p.Key).ToList())
        {
          beats.Remove(profile);
        }

        // A key left with no beats is removed, so Beats then returns an empty list for it.
        if (beats.Count == 0)
        {
          _beats.Remove(key);
        }
      }

      // A session that is gone keeps no copies report either.
      foreach (uint session in _copies.Keys.Where(s => !sessions.Contains(s)).ToList())
      {
        _copies.Remove(session);
      }
    }
  }

  /// <summary>Wake whoever is waiting in <see cref="WaitAsync"/>: an extension's state moved.</summary>
  public void Bump()
  {
    TaskCompletionSource waiting;
    using (_gate.EnterScope())
    {
      // The task is swapped under the lock and completed outside it, so waiters that captured the
      // old task wake and later waiters wait for the next Bump.
      waiting = _changed;
      _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    waiting.TrySetResult();
  }

  /// <summary>Wait until the next <see cref="Bump"/>, or until the timeout passes.</summary>
  /// <param name="timeout">The backstop: returns after it even silent, so callers cannot wedge.</param>
  public async Task WaitAsync(TimeSpan timeout, CancellationToken cancellation)
  {
    Task waiting;
    using (_gate.EnterScope())
    {
      // The task is captured under the lock, so any Bump after this point wakes this wait.
      waiting = _changed.Task;
    }

    try
    {
      // A timeout ends the wait quietly, but cancellation still surfaces to the caller as an
      // exception.
      await waiting.WaitAsync(timeout, cancellation).ConfigureAwait(false);
    }
    catch (TimeoutException)
    {
    }
  }

  /// <summary>How long a copies report is an honest claim; past it the report claims nothing.</summary>
  public static readonly TimeSpan CopiesFreshFor = TimeSpan.FromMinutes(3);

  /// <summary>How long an idle profile's beat is kept before it is pruned.</summary>
  public static readonly TimeSpan KeepBeats = TimeSpan.FromDays(1);
}
