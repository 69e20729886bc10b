/*
 * Wraps Core's StreakKeeper as the PC's single streak. Its state is rewritten whole to
 * streak-kept.json on every keeper change. On a first run, when that file is absent or unreadable,
 * it is seeded from the old streak.json or the on-guard instant. Follow feeds protection readings
 * in. Keeper changes re-raise Changed, except during Adopt, which raises Adopted instead. BestDays
 * and PastDays are derived on each read from LocalStreak.
 */
namespace CalneTo.App.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CalneTo.Core.Policy;
using CalneTo.Core.Streak;

using System.Text.Json.Nodes;

/// The one streak every surface reads: the PC keeper, kept in the profile and seeded on its first run from the old local file or the on-guard moment.
public sealed class PcStreak : IStreakHost {
    private readonly StreakKeeper _keeper;
    /// <summary>
    /// Set only for the length of Adopt, so the keeper's change notice from an adoption does not
    /// also raise Changed.
    /// </summary>
    private bool _adopting;

    private static string KeptFile => Path.Combine(AppInfo.DataFolder, "streak-kept.json");
    /// The one the fact used to live in alone — kept so a profile that had a clock before the keeper keeps it after.
    private static string OldFile => Path.Combine(AppInfo.DataFolder, "streak.json");

    public PcStreak() {
        // The kept file wins; Seed runs only when it gives nothing. The write result is ignored,
        // so the in-memory keeper stays ahead if the disk write fails.
        _keeper = new StreakKeeper(ReadKept() ?? Seed(), kept => Files.WriteWhole(KeptFile, kept.ToJson()));
        _keeper.Changed += () => { if (!_adopting) Changed?.Invoke(); };
        // Noting the on-guard instant raises Changed, since Follow only starts acting once that
        // instant exists.
        OnGuardMemory.Noted += () => Changed?.Invoke();
    }

    public LocalStreak LocalStreak => _keeper.LocalStreak;

    /// The one instant everyone asks for — the keeper's start, in local time.
    public DateTimeOffset? Start => LocalStreak.StartMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime() : null;

    public bool Adopt(LocalStreak next) {
        _adopting = true;
        // The flag is cleared even if Adopt throws. A false from the keeper returns without
        // raising Adopted.
        try { if (!_keeper.Adopt(next)) return false; } finally { _adopting = false; }
        Adopted?.Invoke();
        return true;
    }

    /// A reset only exists once the app is set up; otherwise there is nothing to reset.
    public StreakReset? Reset() => AppInfo.Installed ? _keeper.ResetStreak() : null;

    /// <summary>
    /// When the app is not installed, the result is false without consulting the keeper.
    /// </summary>
    public bool Undo(StreakReset reset) => AppInfo.Installed && _keeper.UndoReset(reset);

    public event Action? Changed;
    public event Action? Adopted;

    /// The best the timer has ever been — the live run counts as best until something beats it, so the answer is never behind.
    public int BestDays {
        get {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            LocalStreak local = this.LocalStreak;
            // If StreakMath.Days gives 3 for the live run and one past run gives 5, the loop
            // leaves best at 5. With no start and no past runs, best is 0.
            int best = local.StartMs is { } startMs ? StreakMath.Days(now - startMs) : 0;
            foreach (PastStreak past in local.Past) best = Math.Max(best, StreakMath.Days(past.EndMs - past.StartMs));
            return best;
        }
    }

    /// Past runs in days, most recent first.
    public IReadOnlyList<int> PastDays {
        get {
            var days = new List<int>();
            // Sorted by EndMs descending, so the run that ended last comes first.
            days.AddRange(LocalStreak.Past.OrderByDescending(p => p.EndMs).Select(p => StreakMath.Days(p.EndMs - p.StartMs)));
            return days;
        }
    }

    /// Move the streak from how this device reads its policy: the keeper receives only a reading and the policy version. Off-setup, or before the on-guard moment, this is a no-op.
    public void Follow(bool answering, PolicyDocument? policy) {
        if (!AppInfo.Installed || OnGuardMemory.Reached() is null) return;
        // Not answering, or no policy, is reported as Unknown with no version.
        if (!answering || policy is null) _keeper.Protection(ProtectionReading.Unknown);
        else _keeper.Protection(policy.Blocker.Adult ? ProtectionReading.On : ProtectionReading.Off, policy.Version);
    }

    private static StreakKept? ReadKept() {
        // A missing or unreadable kept file returns null, which makes the constructor fall back to
        // Seed.
        try { return File.Exists(KeptFile) ? StreakKept.FromJson(File.ReadAllText(KeptFile)) : null; } catch (Exception caught) when (caught is IOException or UnauthorizedAccessException) { return null; }
    }

    /// Carry the device’s own local history forward — the start when there was one, otherwise the on-guard moment — so nothing the PC knows about itself is lost.
    private static StreakKept? Seed() {
        (long? startMs, List<PastStreak> past) = ReadOld();
        // The old file's start wins; the on-guard instant is used only when the old file has none.
        startMs ??= OnGuardMemory.Reached()?.ToUnixTimeMilliseconds();
        // With neither a start nor past runs, there is no seed at all. AdultBlockerOn is true only
        // when a start exists, and past runs carry over even without one.
        return startMs is null && past.Count == 0 ? null : new StreakKept { State = new StreakState { AdultBlockerOn = startMs is not null, StreakStartMs = startMs, PastStreaks = past } };
    }

    private static (long? StartMs, List<PastStreak> Past) ReadOld() {
        var past = new List<PastStreak>();
        try {
            if (!File.Exists(OldFile)) return (null, past);
            JsonNode? root = JsonNode.Parse(File.ReadAllText(OldFile));
            // The start must be a JSON number that fits a long; anything else gives no start.
            long? start = root?["startMs"] is JsonValue s && s.TryGetValue<long>(out long sv) ? sv : null;
            if (root?["past"] is JsonArray array) {
                foreach (JsonNode? slot in array) {
                    // An entry missing either field, or holding a non-integer value, is skipped on
                    // its own without dropping the rest.
                    if (slot?["startMs"] is not JsonValue b || !b.TryGetValue<long>(out long bv)) continue;
                    if (slot["endMs"] is not JsonValue e || !e.TryGetValue<long>(out long ev)) continue;
                    past.Add(new PastStreak(bv, ev));
                }
            }
            return (start, past);
        } catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return (null, past); }
    }
}
