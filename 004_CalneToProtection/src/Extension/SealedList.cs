/*
 * A read-only copy of a sequence, taken once, for the door lists handed out.
 */
using System.Collections.ObjectModel;

namespace CalneTo.Protection.Extension;

/// <summary>A list handed out that no one can change: a copy of the items taken when it is made.</summary>
public sealed class SealedList<T>(IEnumerable<T> items) : ReadOnlyCollection<T>([.. items]);
