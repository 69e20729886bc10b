using CalneTo.Core.Extension;
using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Today;

/// <summary>
/// Live values the today state is derived from: the status snapshot and policy, together with
/// the answered, installed, streak, warrior and on-guard flags and the browsers already
/// dismissed. <see cref="Now"/> and <see cref="Zone"/> are the clock. Immutable.
/// </summary>
public sealed record TodayInputs(ProtectionStatus Status, bool Asked,
    bool AnsweredBefore, bool Installed, PolicyDocument Policy, bool StreakKept,
    bool Warrior, bool OnGuardReached,
    DateTimeOffset Now, TimeZoneInfo? Zone = null,
    IReadOnlySet<LockedBrowser>? DismissedBrowsers = null);
