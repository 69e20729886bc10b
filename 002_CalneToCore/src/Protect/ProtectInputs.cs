using CalneTo.Core.Ipc;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>Everything the Protect page's rows are drawn from: the live status of
/// the filter, whether it's installed, the policy, the Warrior plan, whether the
/// app finished its own work and the clock now.</summary>
/// <param name="Status">The live status of the filter an answer was got from, or
/// null when none was.</param>
/// <param name="Asked">Whether the app has asked for the status at all. Before
/// that is <see cref="ProtectReach.Loading"/>. Comparing <c>Status</c> against null
/// can't separate these 2 states, because it's null both before the ask and when
/// the ask came back with nothing.</param>
/// <param name="Installed">Whether the filter is installed here.</param>
/// <param name="Policy">The policy the rows are drawn from, or null while it's
/// still loading.</param>
/// <param name="Warrior">Whether the Warrior plan is on.</param>
/// <param name="OnGuardReached">Whether the app finished its own work, so "not
/// quite right" is worth saying.</param>
/// <param name="Now">The clock now — the lock rows word themselves against it.</param>
public sealed record ProtectInputs(
    ProtectionStatus? Status,
    bool Asked,
    bool Installed,
    PolicyDocument? Policy,
    bool Warrior,
    bool OnGuardReached,
    DateTimeOffset Now)
{
    /// <summary>Where the rows stand: still loading, unable to read the filter,
    /// unable to reach it, or ready.</summary>
    public ProtectReach Reach => !Asked
        ? ProtectReach.Loading
        : Status is null
            ? !Installed ? ProtectReach.CantRead : ProtectReach.Unreachable
            : Policy is null ? ProtectReach.Loading : ProtectReach.Ready;
}
