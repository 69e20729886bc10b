/*
 * Decides, for each running locked browser grouped by session and family, whether its door is open
 * or shut. It also keeps a guard that reopens every door when all of them asked to close within a
 * minute of each other. Each Pass filters the world's running browsers, asks BrowserDoor.Decide
 * for a door per group, and updates the per-key instant each door began asking to close. It then
 * trips or clears the guard, opens shut doors the world reports as passing, and lists the program
 * paths to shut. The results are kept so DoorFor, RawDoorFor and IsPassing answer from the last
 * pass, and so the next pass can report whether anything changed.
 */
using CalneTo.Core.Extension;
using CalneTo.Core.Guard;

namespace CalneTo.Protection.Extension;

/// <summary>
/// Decides the door for every running locked browser, keyed by session and family. It also holds the guard that stands
/// the doors down when every family has been shut together.
///
/// <para>Nothing in this class touches a firewall, a process, a session or the world's clock, so the whole of it runs
/// cross-platform against synthetic inputs.</para>
/// </summary>
public sealed class DoorKeeper
{
  private readonly string _installFolder;

  private readonly string _windowsFolder;

  /// <summary>
  /// The instant each key began its current run of asking to close; Trips compares these to see
  /// whether the doors closed together.
  /// </summary>
  private readonly Dictionary<(uint Session, LockedBrowser Browser), DateTimeOffset> _quietSince = [];

  /// <summary>
  /// This field and the three below hold the last pass's results; Pass compares the new ones
  /// against them to set the changed flag.
  /// </summary>
  private IReadOnlyDictionary<(uint Session, LockedBrowser Browser), DoorState> _doors =
    new Dictionary<(uint Session, LockedBrowser Browser), DoorState>();

  private IReadOnlyDictionary<(uint Session, LockedBrowser Browser), DoorState> _raw =
    new Dictionary<(uint Session, LockedBrowser Browser), DoorState>();

  private IReadOnlySet<(uint Session, LockedBrowser Browser)> _passing =
    new HashSet<(uint Session, LockedBrowser Browser)>();

  private IReadOnlyList<string> _shut = [];

  /// <summary>
  /// The RequireCalneTo value seen at the last pass, null before the first; it lets the guard
  /// survive only while the requirement stays the same.
  /// </summary>
  private bool? _guardFor;

  /// <param name="installFolder">This install's folder; programs in it are never locked.</param>
  /// <param name="windowsFolder">Windows' folder; programs in it are never locked.</param>
  public DoorKeeper(string installFolder, string windowsFolder)
  {
    _installFolder = installFolder;
    _windowsFolder = windowsFolder;
  }

  /// <summary>
  /// True while the guard holds: every family asked to be closed at nearly the same moment while each still held an
  /// enabled copy and none was shadowed. While it holds, every door reads open and no program is shut.
  /// </summary>
  public bool Guard { get; private set; }

  /// <summary>How many times the guard has tripped.</summary>
  public int GuardTrips { get; private set; }

  /// <summary>
  /// The door the last pass decided for a locked browser in a session; open when none was decided or while the guard
  /// holds.
  /// </summary>
  public DoorState DoorFor(uint session, LockedBrowser browser)
  {
    return Guard ? DoorState.Open : _doors.GetValueOrDefault((session, browser), DoorState.Open);
  }

  /// <summary>
  /// The door the last pass decided before shut doors on passing families were opened; open when none was decided or
  /// while the guard holds.
  /// </summary>
  public DoorState RawDoorFor(uint session, LockedBrowser browser)
  {
    return Guard ? DoorState.Open : _raw.GetValueOrDefault((session, browser), DoorState.Open);
  }

  /// <summary>
  /// True when the last pass opened this family's shut door because the world reported it as passing, and the guard
  /// does not hold.
  /// </summary>
  public bool IsPassing(uint session, LockedBrowser browser)
  {
    return !Guard && _passing.Contains((session, browser));
  }

  /// <summary>Decide every door from this moment's running browsers and what was seen of each.</summary>
  public DoorPass Pass(DoorWorld world)
  {
    ArgumentNullException.ThrowIfNull(world);
    Dictionary<(uint Session, LockedBrowser Browser), DoorState> doors = [];
    // Programs that BrowserIdentity.IsNever rejects for the install and Windows folders are
    // dropped before grouping, so they never get a door.
    List<IGrouping<(uint Session, LockedBrowser Browser), RunningBrowser>> groups
      =
      world.Running
        .Where(r => !BrowserIdentity.IsNever(new ProgramFacts(r.Path, null, null, null, false, default, 0, false),
          _installFolder, _windowsFolder))
        .GroupBy(r => (r.Session, r.Browser)).ToList();

    foreach (var group in groups)
    {
      (uint session, LockedBrowser browser) = group.Key;
      DateTimeOffset start = group.Min(r => r.Started);
      // The door counts from the later of the group's earliest start and world.Since; for example,
      // world.Since 10:00 and earliest start 10:05 gives 10:05.
      DateTimeOffset since = start > world.Since ? start : world.Since;
      // Holds true when the group's earliest process started no later than world.Since; in the
      // example above it is false.
      bool recentProcess = start <= world.Since;
      doors[group.Key] = BrowserDoor.Decide(
        world.RequireCalneTo, world.AdultOn, since, world.Beats(session, browser), world.Copies(session, browser),
        world.KeptOut(browser), world.Now, recentProcess);
    }

    // A door that no longer asks to close forgets when it was shut; one that newly asks to close starts its clock.
    foreach ((uint Session, LockedBrowser Browser) key in _quietSince.Keys
               .Where(k => !doors.TryGetValue(k, out DoorState door) || door.Ask != DoorAsk.NotAnswering).ToList())
    {
      _quietSince.Remove(key);
    }

    foreach (KeyValuePair<(uint Session, LockedBrowser Browser), DoorState> pair in doors)
    {
      (uint Session, LockedBrowser Browser) began = pair.Key;
      DoorState door = pair.Value;
      if (door.Ask == DoorAsk.NotAnswering && !_quietSince.ContainsKey(began))
      {
        _quietSince[began] = world.Now;
      }
    }

    // The guard only survives while CalneTo stays required and the requirement has not changed since the last pass.
    if (!world.RequireCalneTo || _guardFor is not { } forGuard || forGuard != world.RequireCalneTo)
    {
      Guard = false;
    }

    _guardFor = world.RequireCalneTo;
    if (Guard)
    {
      // Once any door stops asking to close, the guard has nothing left to hold.
      if (doors.Values.Any(d => d.Ask != DoorAsk.NotAnswering))
      {
        Guard = false;
      }
    }

    // The guard trips only from a cleared state, so GuardTrips counts transitions into the guard,
    // not passes spent holding it.
    if (!Guard && world.RequireCalneTo && Trips(doors, world))
    {
      Guard = true;
      GuardTrips++;
    }

    // Raw keeps the undisturbed decisions; the copy made below keeps the passing overrides out of
    // it.
    Dictionary<(uint Session, LockedBrowser Browser), DoorState> raw = doors;

    // A shut door on a family the world reports as passing is opened, and the family is remembered as passing.
    HashSet<(uint Session, LockedBrowser Browser)> passing = [];
    if (world.Passing is { } passingNow)
    {
      doors = new Dictionary<(uint, LockedBrowser), DoorState>(raw);
      foreach (KeyValuePair<(uint Session, LockedBrowser Browser), DoorState> pair in raw)
      {
        (uint Session, LockedBrowser Browser) key = pair.Key;
        DoorState door = pair.Value;
        // Only shut doors are opened for a passing family, and only those keys are remembered as
        // passing.
        if (door.IsShut && passingNow(key.Session, key.Browser))
        {
          doors[key] = DoorState.Open;
          passing.Add(key);
        }
      }
    }

    // Grouped by program across every session of the same path: a program is shut only if it is shut in every one.
    List<string> shut = [];
    if (!Guard)
    {
      // Paths are normalised and compared ignoring case, so one program running in sessions 1 and
      // 2 is shut only when both doors are shut. Every key looked up here comes from the same
      // groups that filled doors, so the indexer always finds it.
      foreach (IGrouping<string, RunningBrowser> path in groups.SelectMany(p => p)
                 .GroupBy(r => BrowserIdentity.NormalPath(r.Path), StringComparer.OrdinalIgnoreCase))
      {
        if (path.All(r => doors[(r.Session, r.Browser)].IsShut))
        {
          shut.Add(path.Key);
        }
      }
    }

    // Sorting makes the comparison with the previous list independent of enumeration order.
    shut.Sort(StringComparer.OrdinalIgnoreCase);

    // Door changes are judged only by kind and ask, through SameDoors.
    bool changed = !shut.SequenceEqual(_shut, StringComparer.OrdinalIgnoreCase) || !SameDoors(doors, this._doors) ||
                   !SameDoors(raw, this._raw);
    _doors = doors;
    _raw = raw;
    _passing = passing;
    _shut = shut;
    return new DoorPass(doors, shut, Guard, changed);
  }

  /// <summary>
  /// Whether the guard trips: every door asks to close, every family still holds an enabled copy and is not shadowed,
  /// and the doors were shut within <see cref="TogetherWithin"/> of each other.
  /// </summary>
  /// <param name="doors">This pass's doors.</param>
  private bool Trips(Dictionary<(uint Session, LockedBrowser Browser), DoorState> doors, DoorWorld world)
  {
    if (doors.Count == 0)
    {
      return false;
    }

    if (doors.Any(d => d.Value.Ask != DoorAsk.NotAnswering))
    {
      return false;
    }

    // A family with no copies report, no enabled copy, or a shadowed state blocks the trip.
    if (doors.Keys.Any(k => world.Copies(k.Session, k.Browser) is not
                              { } copies ||
                            !copies.Any(c => c.Enabled) ||
                            world.Shadowed(k.Session, k.Browser)))
    {
      return false;
    }

    // Every key has a clock here because every door asks to close and was given one earlier in
    // this pass. For example, instants 10:00:00 and 10:00:45 are 45 seconds apart and trip; 10:00
    // and 10:02 do not.
    List<DateTimeOffset> since = doors.Keys.Select(k => _quietSince[k]).ToList();
    return since.Max() - since.Min() <= TogetherWithin;
  }

  /// <summary>The same keys, each with the same kind and the same ask.</summary>
  private static bool SameDoors(IReadOnlyDictionary<(uint Session, LockedBrowser Browser), DoorState> a,
    IReadOnlyDictionary<(uint Session, LockedBrowser Browser), DoorState> b)
  {
    return a.Count == b.Count && a.All(p =>
      b.TryGetValue(p.Key, out DoorState other) && other.Kind == p.Value.Kind && other.Ask == p.Value.Ask);
  }

  /// <summary>How close together the doors must have been shut for the guard to trip.</summary>
  public static readonly TimeSpan TogetherWithin = TimeSpan.FromSeconds(60);
}
