/*
 * Holds the moment switches; a null kind set becomes every MomentKind value, so Kinds is never
 * null.
 */
namespace CalneTo.Core.Moments;

/// <summary>
/// Whether moments are switched on, whether the player is in the holdout group, and which kinds are allowed.
/// A null <c>Kinds</c> allows every kind.
/// </summary>
public sealed record MomentGates(bool Enabled, bool Holdout = false, IReadOnlySet<MomentKind>? Kinds = null)
{
    public IReadOnlySet<MomentKind> Kinds { get; init; } = Kinds ?? Enum.GetValues<MomentKind>().ToHashSet();

    public bool Open => Enabled;
}
