/*
 * Records time spent per key into a day-based ledger, hands out each limit warning at most once
 * per day, and saves the ledger, the last trusted instant and today's warnings to a JSON file.
 * Every public member takes one lock, and members that need the time go through NowLocked, which
 * uses the trusted clock when it has one and otherwise carries the last trusted instant forward by
 * the machine's uptime. Writes set a flag that Dirty reports until Save runs. Load replaces all of
 * this state at once. The set of warned keys starts over whenever the ledger's day name changes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalneTo.Core.Extension;
using CalneTo.Core.Guard;
using CalneTo.Core.Policy;

namespace CalneTo.Protection.Usage;

/// <summary>
/// The figures the daemon keeps, on its own clock and nobody else's.
/// </summary>
/// <remarks>
/// Time is read from the trusted clock when there is one. Otherwise it is carried forward from the
/// last trusted instant. What is kept is written to disk, so a restart does not clear it.
/// </remarks>
/// <param name="boot">Which session the machine is in.</param>
public sealed class UsageBook(IBootClock boot)
{
    public static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan MostGap = TimeSpan.FromSeconds(10);

    /// <summary>
    /// This one lock guards every field below, so reads never see a write half done.
    /// </summary>
    private readonly object _lock = new();
    private readonly IBootClock _boot = boot;
    private readonly Dictionary<uint, Mark> _marks = [];
    /// <summary>
    /// Keep is set to 2 here and again after every load, so a value read from disk never stays.
    /// </summary>
    private UsageLedger _ledger = new() { Keep = 2 };
    /// <summary>
    /// The last trusted instant, with its boot session and uptime; when null, NowLocked has nothing
    /// to carry forward.
    /// </summary>
    private Instant? _last;
    private bool _dirty;
    /// <summary>
    /// The day name that _warned belongs to, as the ledger names days; the keys are compared
    /// ordinally.
    /// </summary>
    private string? _warnedDay;
    private HashSet<string> _warned = new(StringComparer.Ordinal);

    /// <summary>Whether there is anything to write out that has not been.</summary>
    public bool Dirty
    {
        get
        {
            lock (_lock) { return _dirty; }
        }
    }

    /// <summary>What the daemon makes of the time — the trusted clock's, or its own.</summary>
    /// <param name="trusted">What the time service last said.</param>
    public DateTimeOffset Now(TrustedNow trusted)
    {
        // Members that already hold the lock call NowLocked directly instead of this.
        lock (_lock) { return NowLocked(trusted); }
    }

    // The trusted clock when there is one. Without it, the last trusted instant is carried
    // forward by the machine's uptime while the boot session is still the same one. After a
    // reboot, the later of that instant and the machine's clock is used, so setting the clock
    // back does not move time back.
    private DateTimeOffset NowLocked(TrustedNow trusted)
    {
        if (trusted.IsTrusted)
        {
            return trusted.Date;
        }

        // Example: last.At is 12:00, taken at 1000 s of uptime. In the same session at 1600 s the
        // result is 12:10, and an uptime below 1000 s keeps it at 12:00. In a new session with the
        // machine clock at 11:00, 12:00 is still returned.
        if (_last is not { } last)
        {
            return trusted.Date;
        }

        // Inside the session it was taken in: forward by how far the machine's own clock has gone.
        // After it: the later of the two.
        return last.BootSession == _boot.BootSession()
            ? last.At + TimeSpan.FromSeconds(Math.Max(0, _boot.SecondsSinceBoot() - last.BootSeconds))
            : new[] { last.At, trusted.Date }.Max();
    }

    // Whether a warning for this key is due and has not been given yet today. If it is due, it is
    // noted as given, so it is handed out only once that day.
    public bool Warn(string key, PolicyDocument policy, TrustedNow trusted, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // A null policy throws, but a null key is answered with false and changes nothing.
        if (key is null)
        {
            return false;
        }

        lock (_lock)
        {
            var now = NowLocked(trusted);
            // The day is named in the given zone, so a key warned late one evening can be warned
            // again after local midnight.
            var today = _ledger.Day(now, zone, pin: false).Key;
            // A new day name replaces the set outright, so yesterday's warnings do not carry over.
            if (_warnedDay != today)
            {
                _warnedDay = today;
                _warned = new HashSet<string>(StringComparer.Ordinal);
            }

            // Nothing is recorded when no warning is due, so the same key can be asked about again
            // later that day.
            if (!LimitWarning.Due(key, policy, _ledger, _warned, now, zone))
            {
                return false;
            }

            _warned.Add(key);
            // Marking dirty lets the given warning reach disk, so a restart that loads it back
            // does not repeat it.
            _dirty = true;
            return true;
        }
    }

    /// <summary>One stretch of use on one site, into the ledger.</summary>
    /// <param name="host">The site.</param>
    /// <param name="seconds">How long it went on for.</param>
    /// <param name="trusted">What the time service last said.</param>
    /// <param name="zone">The timezone.</param>
    /// <param name="browser">Which browser it was in, if it was in one.</param>
    public void Site(string host, int seconds, TrustedNow trusted, TimeZoneInfo zone, string? browser = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Zero or negative lengths return before the lock, leaving the ledger and Dirty untouched.
        if (seconds <= 0)
        {
            return;
        }

        lock (_lock)
        {
            var now = NowLocked(trusted);
            // The stretch ends at now and starts the given seconds before it: 90 s at 10:01:30
            // covers 10:00:00 to 10:01:30. With a browser it is recorded a second time under the
            // host-and-browser key, so the host-only total counts every browser.
            _ledger.Record(SiteUsage.LedgerKey(host), now - TimeSpan.FromSeconds(seconds), now, zone);
            if (browser is not null)
            {
                _ledger.Record(SiteUsage.LedgerKey(host, browser), now - TimeSpan.FromSeconds(seconds), now, zone);
            }

            _dirty = true;
        }
    }

    /// <summary>'Today' for each site of interest, against once the day began.</summary>
    /// <param name="policy">The policy.</param>
    /// <param name="trusted">What the time service last said.</param>
    /// <param name="zone">The timezone.</param>
    public SitesToday SitesToday(PolicyDocument policy, TrustedNow trusted, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(policy);
        lock (_lock)
        {
            var now = NowLocked(trusted);
            var (day, start) = _ledger.Day(now, zone, pin: false);
            // Each site's use is read under its host-only key, so a browser-specific entry is not
            // counted twice here.
            return SiteBudget.Today(policy, day, start, host => _ledger.Used(SiteUsage.LedgerKey(host), now, zone).TotalSeconds);
        }
    }

    /// <summary>
    /// The app in front in one session, as its agent reports it. The stretch since that session's
    /// last report goes to the key that was in front then, when the reports came no more than
    /// MostGap apart and the person was not idle past IdleLimit; a trusted time is kept as the
    /// last trusted instant.
    /// </summary>
    /// <param name="session">The session the agent runs in.</param>
    /// <param name="key">What is in front now, or <c>null</c> for nothing counted.</param>
    /// <param name="idle">How long the person has been idle.</param>
    /// <param name="trusted">What the time service last said.</param>
    /// <param name="zone">The timezone.</param>
    public void Front(uint session, string? key, TimeSpan idle, TrustedNow trusted, TimeZoneInfo zone)
    {
        lock (_lock)
        {
            var seconds = _boot.SecondsSinceBoot();
            var now = NowLocked(trusted);
            if (trusted.IsTrusted)
            {
                _last = new Instant(trusted.Date, _boot.BootSession(), seconds);
            }

            // Example: a report at 100 s for "app" and the next at 105 s records 5 s for "app". A
            // gap over MostGap, a reboot in between or an idle person records nothing.
            if (_marks.TryGetValue(session, out var mark)
                && seconds > mark.BootSeconds && seconds - mark.BootSeconds <= MostGap.TotalSeconds
                && idle < IdleLimit)
            {
                _ledger.Record(mark.Key, now - TimeSpan.FromSeconds(seconds - mark.BootSeconds), now, zone);
                _dirty = true;
            }

            if (key is null)
            {
                _marks.Remove(session);
            }
            else
            {
                _marks[session] = new Mark(key, seconds);
            }
        }
    }

    /// <summary>Anything that was about one session, gone with it.</summary>
    /// <param name="session">The session.</param>
    public void Gone(uint session)
    {
        lock (_lock)
        {
            // Removing a session that has no mark does nothing.
            _marks.Remove(session);
        }
    }

    /// <summary>What is read, consistent.</summary>
    /// <param name="read">A read.</param>
    /// <typeparam name="T">What it gives back.</typeparam>
    public T Read<T>(Func<UsageLedger, T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        lock (_lock)
        {
            // The delegate runs while the lock is held, so no Site, Warn or Load can change the
            // ledger during the read.
            return read(_ledger);
        }
    }

    /// <summary>
    /// How long each programme has been used today, read against the day's real start.
    /// </summary>
    /// <param name="ids">The programmes.</param>
    /// <param name="now">The trusted clock's now.</param>
    /// <param name="zone">The tz.</param>
    public Dictionary<string, double> Today(IEnumerable<string> ids, DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(ids);
        lock (_lock)
        {
            // The now given is used as it is, not passed through NowLocked; a repeated id is
            // written twice with the same value.
            var used = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var id in ids)
            {
                used[id] = _ledger.Used(id, now, zone).TotalSeconds;
            }

            return used;
        }
    }

    /// <summary>How many programmes today's entry in the ledger holds.</summary>
    /// <param name="now">The moment the count is read at.</param>
    /// <param name="zone">The timezone the day is read in.</param>
    /// <returns>How many programmes today's entry in the ledger has, or 0 if there is none.</returns>
    public int AppsToday(DateTimeOffset now, TimeZoneInfo zone)
    {
        lock (_lock)
        {
            // The ledger's day name is the key into Days; a day with no entry counts as 0.
            return _ledger.Days.TryGetValue(_ledger.Day(now, zone, pin: false).Key, out var day) ? day.Count : 0;
        }
    }

    /// <summary>
    /// Reads what was kept last time.
    /// </summary>
    /// <remarks>
    /// Missing or unreadable is nothing kept: it starts afresh.
    /// </remarks>
    /// <param name="path">The file.</param>
    /// <returns>Whether anything was read back.</returns>
    public bool Load(string path)
    {
        Saved? saved = null;
        try
        {
            if (File.Exists(path))
            {
                // The serializer uses the UsageJson context; a file holding JSON null also leaves
                // saved as null.
                saved = JsonSerializer.Deserialize(File.ReadAllBytes(path), UsageJson.Default.Saved);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors fall back to a fresh start; any other exception
            // propagates.
            saved = null;
        }

        lock (_lock)
        {
            // A missing or unreadable file resets every field, discarding whatever was held in
            // memory.
            _ledger = saved?.Ledger ?? new UsageLedger();
            _ledger.Keep = 2;
            _last = saved?.Last;
            _warnedDay = saved?.WarnedToday?.Day;
            // A missing list of ids gives an empty set.
            _warned = new HashSet<string>(saved?.WarnedToday?.Ids ?? [], StringComparer.Ordinal);
            _dirty = false;
        }

        // True only when the file parsed to a non-null value.
        return saved is not null;
    }

    // Written to a temporary file first and moved over the old one, so a write cut short leaves
    // the last one whole.
    /// <summary>Writes out what has not been kept.</summary>
    /// <param name="path">The file.</param>
    public void Save(string path)
    {
        byte[] bytes;
        lock (_lock)
        {
            // Warnings are written only when there is a day and at least one key; sorting them
            // ordinally makes the same set produce the same bytes.
            var warnedToday = _warnedDay is { } day && _warned.Count > 0
                ? new Warned(day, [.. _warned.Order(StringComparer.Ordinal)])
                : null;
            // Serializing under the lock captures a consistent state, while the file write below
            // happens outside it and holds no caller up.
            bytes = JsonSerializer.SerializeToUtf8Bytes(new Saved(_ledger, _last, warnedToday), UsageJson.Default.Saved);
            _dirty = false;
        }

        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    // A mark kept for a session: a key, and how far into the boot it was made.
    private readonly record struct Mark(string Key, double BootSeconds);

    /// <summary>
    /// One instant in the daemon, for working out the clock it kept while it could not ask the network.
    /// </summary>
    /// <param name="At">What the trusted clock said there.</param>
    /// <param name="BootSession">Which session that was in.</param>
    /// <param name="BootSeconds">How far into the session the machine had been up.</param>
    public sealed record Instant(
        [property: JsonPropertyName("at")] DateTimeOffset At,
        [property: JsonPropertyName("boot")] string BootSession,
        [property: JsonPropertyName("seconds")] double BootSeconds);

    /// <summary>The warnings that had been handed out on one day.</summary>
    /// <param name="Day">Which day.</param>
    /// <param name="Ids">The keys already warned about that day.</param>
    public sealed record Warned(
        [property: JsonPropertyName("day")] string Day,
        [property: JsonPropertyName("ids")] IReadOnlyList<string> Ids);

    /// <summary>What the daemon keeps, so a restart is not a way out.</summary>
    /// <param name="Ledger">How long today has been.</param>
    /// <param name="Last">The last instant it could trust; <c>null</c> if it has never had one.</param>
    /// <param name="WarnedToday">The warnings it has handed out, so it does not say the same one twice.</param>
    public sealed record Saved(
        [property: JsonPropertyName("ledger")] UsageLedger Ledger,
        [property: JsonPropertyName("last")] Instant? Last,
        [property: JsonPropertyName("warned")] Warned? WarnedToday = null);
}
