/*
 * Models the three possible outcomes of a policy change request, and the unlock permissions that
 * decide which fields may loosen. Wait and Reject compare their field lists in order, while
 * UnlockScopes compares its keys as an ordinal set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Policy;

public abstract record RatchetDecision
{
    /// <summary>
    /// A private constructor means only the nested records can derive, so the three cases are
    /// fixed.
    /// </summary>
    private RatchetDecision() { }

    /// <summary>
    /// Accept and Wait both carry a Next document, so only Reject leaves the policy unchanged.
    /// </summary>
    public bool ChangesPolicy => this is not Reject;

    public sealed record Accept(PolicyDocument Next) : RatchetDecision;

    public sealed record Wait(PolicyDocument Next, DateTimeOffset Until, IReadOnlyList<PolicyField> Fields) : RatchetDecision
    {
        /// <summary>
        /// Fields compare in order, so the same fields listed differently are unequal.
        /// </summary>
        public bool Equals(Wait? other) =>
            other is not null && Next.Equals(other.Next) && Until == other.Until && Fields.SequenceEqual(other.Fields);

        public override int GetHashCode() => HashCode.Combine(Until, Fields.Count);
    }

    public sealed record Reject(DateTimeOffset LockedUntil, IReadOnlyList<PolicyField> Fields) : RatchetDecision
    {
        public bool Equals(Reject? other) =>
            other is not null && LockedUntil == other.LockedUntil && Fields.SequenceEqual(other.Fields);

        public override int GetHashCode() => HashCode.Combine(LockedUntil, Fields.Count);
    }
}

public sealed record UnlockScopes
{
    public UnlockScopes(bool lockOpen = false, IEnumerable<string>? loosen = null)
    {
        LockOpen = lockOpen;
        // A null loosen yields an empty set.
        Loosen = new HashSet<string>(loosen ?? Array.Empty<string>(), StringComparer.Ordinal);
    }

    public static UnlockScopes None { get; } = new();
    public bool LockOpen { get; }
    public IReadOnlySet<string> Loosen { get; }

    internal bool Covers(PolicyField field)
    {
        // Only LockOpen covers the uninstall lock. For example, Loosen {"*"} with LockOpen false
        // covers every other field but not this one.
        if (field == PolicyField.UninstallLock) return LockOpen;
        return LockOpen || Loosen.Contains("*") || Loosen.Contains(field.Key);
    }

    public bool Equals(UnlockScopes? other) =>
        other is not null && LockOpen == other.LockOpen && Loosen.SetEquals(other.Loosen);

    /// <summary>
    /// Hashing by count stays consistent with set equality, which ignores order.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(LockOpen, Loosen.Count);
}
