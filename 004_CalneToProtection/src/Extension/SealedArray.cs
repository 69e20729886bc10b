/*
 * A read-only view over an array that its maker keeps to itself, for the door lists handed out.
 */
using System.Collections.ObjectModel;

namespace CalneTo.Protection.Extension;

/// <summary>An array handed out that no one can change: it wraps an array its maker owns alone.</summary>
public sealed class SealedArray<T>(T[] items) : ReadOnlyCollection<T>(items);
