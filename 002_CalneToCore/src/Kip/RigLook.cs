/*
 * Models the mascot's outfit as an immutable map from slot to piece id, with equality and hashing
 * taken from a sorted "slot=id" key string, and converts saved looks and shop items into that map.
 * Engine then strips the trick slot and renames ids for rendering. RigTurntable keeps a ring's
 * spin: drag events set it directly, and each call to Value moves it with a damped spring toward
 * the nearest whole turn from Rest. ShopWords builds one savings line from KipWords.
 */
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Kip;

/// <summary>What the Ember is wearing: one piece per slot, plus the face
/// colour. Absent is fine; With both puts a piece on and takes it off.</summary>
public sealed record RigLook
{
    /// <summary>The slots a look can fill. The trick slot is never rigged.</summary>
    public static readonly IReadOnlyList<string> Slots =
        ["head", "eyes", "neck", "back", "hold", "aura", "colour", "trick"];

    /// <summary>
    /// Ordinal sorting keeps Key in a fixed order, so two looks with the same pieces added in
    /// different orders produce the same key and compare equal.
    /// </summary>
    readonly SortedDictionary<string, string> _pieces;

    public RigLook() : this(new SortedDictionary<string, string>(System.StringComparer.Ordinal)) { }

    RigLook(SortedDictionary<string, string> pieces) => _pieces = pieces;

    public string? this[string slot] =>
        _pieces.TryGetValue(slot, out var id) ? id : null;

    public IReadOnlyDictionary<string, string> Pieces => _pieces;

    /// <summary>
    /// Each call copies the map, so the original look never changes and can be shared. A null id
    /// removes the slot.
    /// </summary>
    public RigLook With(string slot, string? id)
    {
        // An unknown slot name returns this same instance unchanged.
        if (!Slots.Contains(slot)) return this;
        var pieces = new SortedDictionary<string, string>(_pieces, System.StringComparer.Ordinal);
        if (id is null) pieces.Remove(slot);
        else pieces[slot] = id;
        return new RigLook(pieces);
    }

    /// <summary>The Dress view of a saved look, for one-way conversion
    /// comparisons only. It loses where each piece sits and what the wings
    /// were doing, so the rig must never round-trip through it.</summary>
    public static RigLook From(KipLook? look)
    {
        var rig = new RigLook();
        if (look is null) return rig;
        foreach (var slot in EmberWardrobe.PieceSlots)
            if (look[slot] is { } id) rig = rig.With(slot, id);
        // The grape skin is stored as no colour entry, the same rule Plus follows, so looks built
        // either way compare equal.
        if (look.Skin != "grape") rig = rig.With("colour", look.Skin);
        return rig;
    }

    /// <summary>One shop item folded onto a look: a clothing piece goes on
    /// its slot; the grape skin is the absence of a face colour.</summary>
    public static RigLook Plus(RigLook look, KipItem item) =>
        item.Slot == "colour"
            ? item.Id == "grape" ? look : look.With("colour", item.Id)
            : look.With(item.Slot, item.Id);

    /// <summary>The cosmetic id the engine fits: the beanie piece stands in
    /// for "earmuffs".</summary>
    public static string EngineId(string id) => id == "beanie" ? "earmuffs" : id;

    /// <summary>
    /// Drops the trick slot and applies EngineId. For example, {head=beanie, trick=x} becomes
    /// {head=earmuffs}.
    /// </summary>
    public IReadOnlyDictionary<string, string> Engine() =>
        _pieces.Where(p => p.Key != "trick").ToDictionary(p => p.Key, p => EngineId(p.Value));

    /// <summary>The backpack's own trick. Never rendered.</summary>
    public string? Trick => this["trick"];

    /// <summary>
    /// For example, pieces eyes=a and head=b give the key "eyes=a,head=b".
    /// </summary>
    public string Key => string.Join(",",
        _pieces.Select(p => $"{p.Key}={p.Value}"));

    public bool Equals(RigLook? other) => other is not null && Key == other.Key;
    public override int GetHashCode() => Key.GetHashCode(System.StringComparison.Ordinal);

    /// <summary>The resting spin for a piece's place: the back piece is
    /// turned so it shows; everything else faces front.</summary>
    public static double StillSpin(string place) => place == "back" ? 2.4504422698000385 : 0;
}

/// <summary>The ring's spin. A drag adds motion when it lets go; otherwise
/// the spin eases toward the nearest whole turn from its rest, which is why
/// an idle ring always rests on a whole turn.</summary>
public sealed class RigTurntable
{
    /// <summary>Radians of spin per point of drag: a full turn is about 450
    /// points.</summary>
    public const double PerPoint = 0.014;

    /// <summary>
    /// _from is the spin when the drag began. _last is the previous frame time used to work out dt.
    /// </summary>
    double _spin, _velocity, _from;
    System.DateTimeOffset? _last;

    public double Rest { get; set; }
    public bool Touching { get; private set; }

    public void Began() { Touching = true; _from = _spin; _velocity = 0; }

    public void Moved(double dx)
    {
        if (!Touching) Began();
        // dx is the total drag since Began, not a per-event delta. At 0.014 rad per point, 450
        // points gives 6.3 rad, about one turn.
        _spin = _from + dx * PerPoint;
    }

    public void Ended(double speed)
    {
        Touching = false;
        // The release speed is converted to radians per second and clamped to ±24.
        _velocity = System.Math.Clamp(speed * PerPoint, -24, 24);
    }

    public void Push(double by) => _velocity += by;

    public double Value(System.DateTimeOffset now, bool reduced)
    {
        // dt is capped at 0.05 s so a long gap between frames cannot make the spring overshoot. On
        // the first call dt is 0.
        var dt = System.Math.Min(1.0 / 20, (now - (_last ?? now)).TotalSeconds);
        _last = now;
        if (Touching) return _spin;
        // Picks the whole turn nearest the current spin. With Rest 0 and spin 4, 4/6.283 is 0.64,
        // which rounds to 1, so the target is 6.283.
        var target = Rest + 2 * System.Math.PI *
            System.Math.Round((_spin - Rest) / (2 * System.Math.PI),
                System.MidpointRounding.AwayFromZero);
        // When motion is reduced, the spin snaps to the target and any remaining velocity is
        // discarded.
        if (reduced) { _spin = target; _velocity = 0; return _spin; }
        // A spring with stiffness 24 and damping 8. Velocity is updated before position.
        _velocity += ((target - _spin) * 24 - _velocity * 8) * dt;
        _spin += _velocity * dt;
        return _spin;
    }

    /// <summary>
    /// Uses the same nearest-turn target as Value, with a 0.001 tolerance on both velocity and
    /// offset.
    /// </summary>
    public bool Moving => Touching || System.Math.Abs(_velocity) > 0.001 ||
        System.Math.Abs(_spin - (Rest + 2 * System.Math.PI *
            System.Math.Round((_spin - Rest) / (2 * System.Math.PI),
                System.MidpointRounding.AwayFromZero))) > 0.001;
}

/// <summary>One shop thought, in the house voice.</summary>
public static class ShopWords
{
    public static string SaveLine(int toGo, int? pace)
    {
        var when = Journey.KipWords.Estimate(toGo, pace);
        // Leaves out the time estimate when Estimate returns null.
        return when is null ? Journey.KipWords.ToGo(toGo) : Journey.KipWords.ToGo(toGo, when);
    }
}
