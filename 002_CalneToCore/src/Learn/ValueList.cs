/*
 * Wraps an array as a read-only list whose equality and hash come from its elements, so two lists
 * built separately from the same items compare equal and can serve as dictionary keys or record
 * members. The static ValueList class is the builder that collection literals call, and it also
 * turns any sequence into a list. Empty input always yields the one shared Empty instance.
 */
namespace CalneTo.Core.Learn;

/// <summary>
/// A read-only list value. Unlike <c>ImmutableArray&lt;T&gt;</c> this compares by contents.
/// </summary>
/// <remarks>
/// The collection literal is the reason to use this at all: <c>ValueList&lt;T&gt; ids = [a, b];</c>
/// replaces <c>new[] { a, b }</c>.
/// </remarks>
[System.Runtime.CompilerServices.CollectionBuilder(typeof(ValueList), nameof(ValueList.Create))]
public sealed class ValueList<T> : System.Collections.Generic.IReadOnlyList<T>, System.IEquatable<ValueList<T>>
{
    /// <summary>
    /// Never handed out, so nothing outside can change the contents; the constructor keeps the
    /// array it is given as it is.
    /// </summary>
    private readonly T[] _items;

    internal ValueList(T[] items) => _items = items;

    public static readonly ValueList<T> Empty = new([]);

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public System.Collections.Generic.IEnumerator<T> GetEnumerator()
        => ((System.Collections.Generic.IEnumerable<T>)_items).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();

    /// <summary>
    /// Compares element by element with the default comparer: [1, 2] equals another [1, 2] but not
    /// [2, 1] or [1, 2, 3], and null is never equal.
    /// </summary>
    public bool Equals(ValueList<T> other) => other is not null
        && (ReferenceEquals(this, other) || _items.AsSpan().SequenceEqual(other._items, System.Collections.Generic.EqualityComparer<T>.Default));

    public override bool Equals(object obj) => obj is ValueList<T> other && Equals(other);

    public override int GetHashCode()
    {
        // Folds every element in order, so lists that Equals calls equal always get the same hash.
        System.HashCode hash = default;
        foreach (T item in _items) hash.Add(item);
        return hash.ToHashCode();
    }

    public static bool operator ==(ValueList<T> a, ValueList<T> b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ValueList<T> a, ValueList<T> b) => !(a == b);

    public override string ToString() => "[" + string.Join(", ", _items) + "]";
}

/// <summary>
/// <c>[CollectionBuilder]</c> target: <c>ValueList&lt;int&gt; empty = [];</c> and
/// <c>ValueList&lt;int&gt; two = [1, 2];</c>.
/// </summary>
public static class ValueList
{
    public static ValueList<T> Create<T>(System.ReadOnlySpan<T> items)
        => items.IsEmpty ? ValueList<T>.Empty : new(items.ToArray());

    public static ValueList<T> ToValueList<T>(this System.Collections.Generic.IEnumerable<T> items)
    {
        // Materialising first lets an empty sequence map to the shared Empty instance.
        T[] array = System.Linq.Enumerable.ToArray(items);
        return array is null || array.Length == 0 ? ValueList<T>.Empty : new(array);
    }
}
