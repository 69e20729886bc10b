/*
 * Holds one sync's result as a small value: one of four kinds plus an offline flag that Failure
 * sets. Updated, Unchanged and Gone are shared ready-made values. LearnLibrary bundles a source, a
 * catalog and progress rows.
 */
namespace CalneTo.Core.Learn;

/// <summary>
/// What a sync did: updated, unchanged, gone, or failed - and, for a failure, whether
/// the device was offline.
/// </summary>
public readonly record struct LearnOutcome(LearnOutcome.Kinds Kind, bool Offline = false)
{
    public enum Kinds
    {
        Updated,
        Unchanged,
        Gone,
        Failed,
    }

    public static readonly LearnOutcome Updated = new(Kinds.Updated);
    public static readonly LearnOutcome Unchanged = new(Kinds.Unchanged);
    public static readonly LearnOutcome Gone = new(Kinds.Gone);

    public static LearnOutcome Failure(bool offline) => new(Kinds.Failed, offline);

    /// <summary>
    /// This checks only the kind, so Failure(true) and Failure(false) both report failed, though as
    /// record values they are unequal.
    /// </summary>
    public bool Failed => Kind is Kinds.Failed;
}

/// <summary>The library as the device holds it: where it came from, and this device's rows.</summary>
public sealed record LearnLibrary(
    LearnSource Source,
    LearnCatalog Catalog,
    IReadOnlyDictionary<string, LearnProgressRow> Rows);
