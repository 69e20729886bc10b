/*
 * Holds the filter rules currently in force and stamps them with the current minute and the set of
 * resting sites. Writers take a lock, while readers get the current reference without one. Replace
 * and ReplaceBundle swap in new rules and bump the generation. Tick and Rest only re-stamp the
 * same rules as the clock or the resting set changes, and they leave the generation alone.
 */
using CalneTo.Core.Rules;

namespace CalneTo.Protection.Rules;

/// <summary>
/// The rules in force, swapped as one reference under a lock and read without
/// one. They are stamped with the current minute and the sites resting, so
/// that what they resolve to follows the wall clock rather than the moment
/// they were installed.
/// </summary>
public sealed class RulesStore
{
    /// <summary>
    /// The lock orders writers only; Current never takes it.
    /// </summary>
    private readonly Lock _swap = new();
    private FilterRules _current;
    private long _generation;
    private readonly Func<int>? _minuteNow;
    /// <summary>
    /// Starts empty, and Stamped passes null instead of an empty set.
    /// </summary>
    private IReadOnlySet<string> _resting = new HashSet<string>(StringComparer.Ordinal);

    public RulesStore(FilterRules initial, Func<int>? minuteNow = null)
    {
        _minuteNow = minuteNow;
        // _resting already holds its empty set here, because field initializers run before the
        // constructor body.
        _current = Stamped(initial);
    }

    /// <summary>
    /// The rules in force right now: off the lock, and safe to call while
    /// another thread swaps them.
    /// </summary>
    public FilterRules Current => Volatile.Read(ref _current);

    /// <summary>
    /// Bumped per swap, so that whoever holds a copy of the rules can tell
    /// whether it is still the one in force.
    /// </summary>
    public long Generation => Interlocked.Read(ref _generation);

    /// <summary>
    /// Fires after each swap, off the lock.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Swaps the rules. Whoever read the old ones keeps them; the next reader
    /// holds the new ones.
    /// </summary>
    public void Replace(FilterRules next)
    {
        lock (_swap) Swap(next);
        // Handlers run after the lock is released, so a slow handler never holds up other writers.
        Changed?.Invoke();
    }

    /// <summary>
    /// Installs a downloaded bundle into the rules in force and swaps them.
    /// </summary>
    public void ReplaceBundle(RuleBundle bundle)
    {
        // Reading Current inside the lock means two concurrent bundle installs can't both start
        // from the same old rules and lose one of the bundles.
        lock (_swap) Swap(Current.WithBundle(bundle));
        Changed?.Invoke();
    }

    /// <summary>
    /// Checks the wall clock: when the minute has changed since the rules were
    /// stamped, the same rules are re-stamped — no swap, no generation bump —
    /// so that time windows answer the computer's time. A store with no clock
    /// is never touched.
    /// </summary>
    public bool Tick()
    {
        if (_minuteNow is null) return false;
        lock (_swap)
        {
            var current = Current;
            int now = _minuteNow();
            if (now == current.Minute) return false;
            // The write happens under the lock so that it cannot overwrite a concurrent swap with
            // stale rules.
            Volatile.Write(ref _current, current.At(now, null));
            return true;
        }
    }

    /// <summary>
    /// Takes the set of sites currently resting and re-stamps the rules
    /// whenever the set actually moved — no swap, no generation bump. Returns
    /// whether it did.
    /// </summary>
    public bool Rest(IReadOnlySet<string> sites)
    {
        ArgumentNullException.ThrowIfNull(sites);
        lock (_swap)
        {
            if (sites.SetEquals(_resting)) return false;
            // Copying the set means later changes the caller makes to its own set can't alter the
            // stored one.
            _resting = new HashSet<string>(sites, StringComparer.Ordinal);
            var current = Current;
            Volatile.Write(ref _current, current.At(current.Minute, _resting));
            return true;
        }
    }

    /// <summary>Lock held.</summary>
    private void Swap(FilterRules next)
    {
        Volatile.Write(ref _current, Stamped(next));
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// Without a clock, the rules keep the minute they already carry.
    /// </summary>
    private FilterRules Stamped(FilterRules rules) => rules.At(_minuteNow?.Invoke() ?? rules.Minute, _resting.Count == 0 ? null : _resting);
}
