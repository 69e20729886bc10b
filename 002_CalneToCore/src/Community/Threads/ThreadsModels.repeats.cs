/*
 * Repeat of ThreadSort (the one built is in ThreadSortAndFeed.cs), cut from ThreadsModels.cs so the
 * type is declared once; kept in the tree, out of the build (README).
 */
namespace CalneTo.Core.Community.Threads;

/// <summary>Which single sortable axis a listing uses — the For You feed runs on its own
/// server-side ranking and ignores this.</summary>
public enum ThreadSort
{
    /// <summary>Newest first.</summary>
    Recent,
    /// <summary>Most helpful first.</summary>
    Helpful,
}
