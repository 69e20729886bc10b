/*
 * Keeps one grant per person and locked browser, and answers two questions from it: how much cover
 * is left, and how long until the next grant is allowed. Both answers measure the time since the
 * grant in the same way. When the boot matches, it uses boot seconds. Otherwise it uses the
 * Trusted readings if both sides have one, and the wall clock if not. Grant checks the hourly
 * wait, records the grant and then prunes. Loading from JSON goes through the grants constructor,
 * which drops invalid records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>
/// Who may pass a LockedBrowser, and until when. Deliberately narrow: scoped to one person
/// and one browser, short-lived, and dying with the boot that granted it.
/// </summary>
public sealed class CoverPass
{
    /// <summary>How long one pass lasts.</summary>
    public static readonly TimeSpan Length = TimeSpan.FromMinutes(3);

    /// <summary>The least time between passes for the same (person, browser).</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(1);

    /// <summary>The most records kept; the most recent win.</summary>
    public const int MostKept = 256;

    private readonly Dictionary<(string Person, LockedBrowser Browser), PassGrant> _granted = new();

    /// <summary>A pass with nothing in it.</summary>
    public CoverPass() { }

    /// <summary>A pass from recorded grants — every valid one, the newest wins for each person and browser.</summary>
    public CoverPass(IEnumerable<PassGrant> grants)
    {
        ArgumentNullException.ThrowIfNull(grants);
        foreach (var grant in grants)
        {
            // Skips a record if the person name is invalid, the browser is unknown, the boot is
            // missing or BootSeconds is NaN or infinite.
            if (!IsPerson(grant.Person) || LockedBrowsers.FromWire(grant.Browser) is not { } browser
                || grant.Boot == null || !double.IsFinite(grant.BootSeconds))
                continue;
            var key = (grant.Person, browser);
            // On duplicates the later Wall wins, so the input order does not matter.
            if (!_granted.TryGetValue(key, out var existing) || grant.Wall > existing.Wall)
                _granted[key] = grant;
        }
    }

    /// <summary>The recorded grants, oldest first.</summary>
    public IReadOnlyList<PassGrant> Grants => [.. _granted.Values.OrderBy(g => g.Wall)];

    /// <summary>
    /// Example: a grant at BootSeconds 100 read at 220 in the same boot gives 120 seconds.
    /// </summary>
    private static TimeSpan Elapsed(PassGrant grant, PassNow now) =>
        grant.Boot == now.Boot
            ? TimeSpan.FromSeconds(now.BootSeconds - grant.BootSeconds)
            : grant.Trusted is { } before && now.Trusted is { } after
                ? after - before
                : now.Wall - grant.Wall;

    /// <summary>How long this pass's cover has left at <paramref name="now"/>; <c>null</c> once it has lapsed or came from another boot.</summary>
    public TimeSpan? Closes(string person, LockedBrowser browser, PassNow now)
    {
        // A pass from another boot never gives cover, whatever the clocks say.
        if (!_granted.TryGetValue((person, browser), out var grant) || grant.Boot != now.Boot)
            return null;
        var elapsed = Elapsed(grant, now);
        // A negative elapsed means the clock went backwards, so it gives no cover. Example: 120
        // seconds elapsed leaves 60 of the 180.
        return elapsed >= TimeSpan.Zero && elapsed < Length ? Length - elapsed : null;
    }

    /// <summary>How long until this person may pass this browser again; <c>null</c> if now.</summary>
    public TimeSpan? Again(string person, LockedBrowser browser, PassNow now)
    {
        if (!_granted.TryGetValue((person, browser), out var grant))
            return null;
        var elapsed = Elapsed(grant, now);
        // A negative elapsed gives a wait longer than an hour. Example: 20 minutes elapsed gives
        // 40 to wait.
        return elapsed < TimeSpan.Zero || elapsed < Every ? Every - elapsed : null;
    }

    /// <summary>Record a pass; <c>false</c> if they passed too recently to be passed again.</summary>
    public bool Grant(string person, LockedBrowser browser, PassNow now)
    {
        // Grants made in any boot still count toward the hourly wait.
        if (!IsPerson(person) || Again(person, browser, now) != null)
            return false;
        _granted[(person, browser)] = new PassGrant(person, LockedBrowsers.Wire(browser),
            now.Boot, now.BootSeconds, now.Wall, now.Trusted);
        Prune(now);
        return true;
    }

    /// <summary>Drop the lapsed and the oldest past the cap; how many went.</summary>
    public int Prune(PassNow now)
    {
        var before = _granted.Count;
        // Drops only grants whose hourly wait is over. A grant still inside its wait is kept, so
        // Again can still block it.
        foreach (var pair in _granted.Where(p => Again(p.Key.Person, p.Key.Browser, now) == null).Select(p => p.Key).ToList())
            _granted.Remove(pair);
        // After that, only the 256 newest by Wall survive.
        foreach (var pair in _granted.OrderByDescending(p => p.Value.Wall).Skip(MostKept).Select(p => p.Key).ToList())
            _granted.Remove(pair);
        return before - _granted.Count;
    }

    /// <summary>Whether <paramref name="person"/> is a name this codec keeps — one word of ASCII letters, digits and hyphens.</summary>
    public static bool IsPerson(string? person) =>
        person is { Length: > 0 and <= 184 } && person.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    public string Serialize() => JsonSerializer.Serialize(new CoverPassFile(Grants), CoverPassJson.Default.CoverPassFile);

    /// <summary>The pass in <paramref name="text"/>, or <c>null</c> if it isn't one.</summary>
    public static CoverPass? Deserialize(string text)
    {
        // Returns null when the JSON is malformed or its grants list is missing.
        try { return JsonSerializer.Deserialize(text, CoverPassJson.Default.CoverPassFile)?.Grants is { } grants ? new CoverPass(grants) : null; }
        catch (JsonException) { return null; }
    }
}
