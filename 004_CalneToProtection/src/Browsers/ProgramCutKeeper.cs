/*
 * Decides, pass by pass, which programs stay blocked from the network, and writes that set through
 * the block filter. Pass merges the running, registered and restored paths. It reuses a cached
 * verdict while the file stamp and registration still match, and otherwise reads the file and asks
 * the judge. The cached verdicts, the set seen on the last pass and the restored paths all persist
 * between passes, so Restore seeds paths that later passes keep judging. Write skips the filter
 * when the set is unchanged, and after a failed write it forgets what was in force so the next
 * pass tries again.
 */
using CalneTo.Core.Guard;

namespace CalneTo.Protection.Browsers;

/// <summary>
/// Keeps programs cut off while they are judged to need it. On each pass it takes the running
/// programs and the registered ones and judges each by its file. It then hands the block filter the
/// set that now needs cutting.
/// </summary>
/// <remarks>
/// A program is read and judged only when it is new to the previous pass, its file stamp has
/// changed, its registration has changed, or a periodic sweep reaches it. Only a change of the set
/// is written.
/// </remarks>
public class ProgramCutKeeper
{
    private readonly IProgramReader _reader;
    private readonly IAppCut _cut;
    private readonly AppCutSet _set;
    /// <summary>
    /// Takes the facts read from a file and whether the program is registered, and returns whether
    /// it is to be cut.
    /// </summary>
    private readonly Func<ProgramFacts, bool, bool> _judge;
    private readonly string _installFolder;
    private readonly string _windowsFolder;
    /// <summary>
    /// False until a write succeeds and again after one fails, so Write then always calls the
    /// filter, even for an empty or unchanged set.
    /// </summary>
    private bool _written;
    /// <summary>
    /// Counts only passes that are on, because the off branch returns before the increment.
    /// </summary>
    private int _passes;

    // What each program was judged to be, with the file stamp it was judged by: while the stamp
    // holds and the registration is unchanged, the verdict stands.
    private readonly Dictionary<string, Judged> _judged = new(StringComparer.OrdinalIgnoreCase);

    // The programs the previous pass looked at: one not among them has its stamp read afresh.
    private HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);

    // Programs a previous run set the cut for. Each stays in the pass until it is found gone or is
    // judged free of the cut.
    private readonly HashSet<string> _restored = new(StringComparer.OrdinalIgnoreCase);

    // The programs the cut is written for.
    private IReadOnlyList<string> _inForce = Array.Empty<string>();

    public ProgramCutKeeper(IProgramReader reader, IAppCut cut, AppCutSet set, Func<ProgramFacts, bool, bool> judge, string installFolder, string windowsFolder)
    {
        _reader = reader;
        _cut = cut;
        _set = set;
        _judge = judge;
        _installFolder = installFolder;
        _windowsFolder = windowsFolder;
    }

    /// <summary>The programs the cut is written for now.</summary>
    public IReadOnlyList<string> InForce => _inForce;

    /// <summary>
    /// Seeds the programs a previous run is known to have set the cut for. They are looked at on
    /// the following passes even when they are neither running nor registered.
    /// </summary>
    public void Restore(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Paths are normalised by the same call Pass uses, so a restored path matches the
                // same program when it is running or registered.
                _restored.Add(BrowserIdentity.NormalPath(path));
            }
        }
    }

    /// <summary>
    /// One pass. When it is off, the cut is cleared. Otherwise the running, registered and restored
    /// programs are judged, and the set that needs cutting is written if it has changed.
    /// </summary>
    /// <param name="on">Whether the set must be blocked now.</param>
    /// <param name="running">The programs running now, by their file path.</param>
    /// <param name="registered">The programs registered as browsers, by their file path.</param>
    public BrowserPass Pass(bool on, IEnumerable<string> running, IEnumerable<string> registered)
    {
        ArgumentNullException.ThrowIfNull(running);
        ArgumentNullException.ThrowIfNull(registered);
        if (!on)
        {
            // Nothing is trusted from before: the next pass that is on stamps every program afresh.
            _seen.Clear();
            // Write returns null when nothing was written, false when the filter took the set, and
            // true when it threw. The last two values report whether a write was tried and whether
            // it failed.
            bool? cleared = Write(Array.Empty<string>());
            return new BrowserPass(0, 0, cleared is not null, cleared == true);
        }

        // Registration is the judge's second input and part of each cached verdict, so it is kept
        // as a set for lookups below.
        HashSet<string> registeredPaths = new(registered.Select(BrowserIdentity.NormalPath), StringComparer.OrdinalIgnoreCase);
        List<string> order = new();
        HashSet<string> added = new(StringComparer.OrdinalIgnoreCase);
        // Running programs come first, then registered, then restored. A path met twice keeps its
        // first place, so a browser that is both running and registered is judged once.
        foreach (string path in running.Select(BrowserIdentity.NormalPath).Concat(registeredPaths).Concat(_restored))
        {
            if (added.Add(path))
            {
                order.Add(path);
            }
        }
        // For example, passes 15, 30 and 45 are sweeps.
        int pass = ++_passes;
        // Every fifteenth pass stamps every program afresh.
        bool sweep = pass % 15 == 0;

        // A program is stamped again when it is new, was not seen on the previous pass, changed its
        // registration, or the sweep reaches it. It is judged again only when the stamp or the
        // registration differs from what it was judged by. A program without a stamp is forgotten.
        int reads = 0;
        List<string> cutting = new();
        foreach (string path in order)
        {
            bool isRegistered = registeredPaths.Contains(path);
            _judged.TryGetValue(path, out Judged? remembered);
            if (remembered is null || sweep || !_seen.Contains(path) || remembered.Registered != isRegistered)
            {
                FileStamp? stamp = _reader.Stamp(path);
                if (stamp is null)
                {
                    // A program whose file yields no stamp loses its verdict and its restore. It
                    // is neither cut nor held on later passes until it yields a stamp again.
                    _judged.Remove(path);
                    _restored.Remove(path);
                    continue;
                }
                if (remembered is null || remembered.Stamp != stamp.Value || remembered.Registered != isRegistered)
                {
                    ProgramFacts? read = _reader.Read(path);
                    // An unreadable file is judged not to be cut. The judge sees the normalised
                    // path in place of whatever path the reader put in the facts.
                    bool cut = read is not null && _judge(read with { Path = path }, isRegistered);
                    remembered = new(stamp.Value, cut, isRegistered);
                    // Once 4096 verdicts are held, those for programs outside this pass are
                    // dropped before the new one is stored.
                    if (_judged.Count >= 4096)
                    {
                        Forget(added);
                    }
                    _judged[path] = remembered;
                    reads++;
                }
            }
            if (remembered.Cut)
            {
                cutting.Add(path);
            }
            else
            {
                // A program judged free of the cut is no longer held by a restore.
                _restored.Remove(path);
            }
        }
        // This pass's paths become the previous-pass set, so a program missing from it is stamped
        // afresh when it next appears.
        _seen = added;

        // _inForce holds what the AppCutSet returns for the judged list and the two folders, not
        // the judged list itself.
        IReadOnlyList<string> programs = _set.Programs(cutting, _installFolder, _windowsFolder);
        bool? written = Write(programs);
        return new BrowserPass(_inForce.Count, reads, written is not null, written == true);
    }

    private bool? Write(IReadOnlyList<string> programs)
    {
        // The comparison ignores order and case, so a reordered set is not written again.
        if (_written && SameSet(programs, _inForce))
        {
            return null;
        }
        try
        {
            _cut.Set(programs);
            _inForce = programs;
            _written = true;
            return false;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // After a failure the in-force set is empty and _written is false, so the next call
            // writes even the same set.
            _inForce = Array.Empty<string>();
            _written = false;
            return true;
        }
    }

    private void Forget(HashSet<string> keep)
    {
        foreach (string path in _judged.Keys.Where(p => !keep.Contains(p)).ToList())
        {
            _judged.Remove(path);
        }
    }

    /// <summary>
    /// The comparison is case-insensitive and ignores order: {A, b} equals {B, a}.
    /// </summary>
    private static bool SameSet(IReadOnlyList<string> a, IReadOnlyList<string> b)
        => a.Count == b.Count && new HashSet<string>(a, StringComparer.OrdinalIgnoreCase).SetEquals(b);

    /// <summary>What a program was judged to be, with the file stamp and registration it was judged by.</summary>
    private sealed record Judged(FileStamp Stamp, bool Cut, bool Registered);
}
