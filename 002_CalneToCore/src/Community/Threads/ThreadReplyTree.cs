/*
 * Keeps thread replies as one flat list in depth-first order, where a reply's subtree is the run
 * of following rows with greater Depth. SubtreeEnd finds where that run ends, and the insert and
 * branch operations splice rows in at that point. Every operation builds a new list and leaves its
 * input untouched, and most of them drop repeated ids. ThreadTreeItem walks the same order to emit
 * visible rows plus "more" tokens, skipping removed rows that have nothing visible below them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneTo.Core.Community.Threads;

public static class ThreadReplyTree
{
    /// <summary>
    /// Returns the index just past the subtree rooted at index. For depths [0,1,2,1,0], index 0
    /// gives 4 and index 1 gives 3, and a leaf gives index + 1. This only holds if rows are in
    /// parent-then-children order.
    /// </summary>
    public static int SubtreeEnd(int index, IReadOnlyList<ThreadReply> rows)
    {
        int depth = rows[index].Depth;
        int next = index + 1;
        while (next < rows.Count && rows[next].Depth > depth) next++;
        return next;
    }

    public static IReadOnlyList<ThreadReply> Inserting(ThreadReply reply,
        IReadOnlyList<ThreadReply> rows)
    {
        // A reply that is already present is swapped in place instead of being added a second
        // time.
        if (rows.Any(r => r.Id == reply.Id)) return Replacing(reply, rows);
        int? parentIndex = reply.ParentId != null ? IndexOf(rows, reply.ParentId) : null;
        var output = rows.ToList();
        // A top-level reply, or one whose parent isn't loaded, goes at the end. Otherwise it goes
        // after the parent's last descendant, so it becomes the parent's last child.
        if (parentIndex == null) output.Add(reply);
        else output.Insert(SubtreeEnd(parentIndex.Value, rows), reply);
        return output;
    }

    public static IReadOnlyList<ThreadReply> ReplacingBranch(string parentId,
        IReadOnlyList<ThreadReply> branch, IReadOnlyList<ThreadReply> rows)
    {
        int? parentIndex = IndexOf(rows, parentId);
        // If the parent isn't loaded, rows come back unchanged and branch is dropped.
        if (parentIndex == null) return rows;
        int next = SubtreeEnd(parentIndex.Value, rows);
        var output = new List<ThreadReply>();
        // Keeps everything up to and including the parent, puts branch in place of its old
        // descendants, then resumes after the old subtree. Unique keeps first copies, so a branch
        // row that also appears later removes the later one.
        output.AddRange(rows.Take(parentIndex.Value + 1));
        output.AddRange(branch);
        output.AddRange(rows.Skip(next));
        return Unique(output);
    }

    public static IReadOnlyList<ThreadReply> AppendingToBranch(string parentId,
        IReadOnlyList<ThreadReply> more, IReadOnlyList<ThreadReply> rows)
    {
        int? parentIndex = IndexOf(rows, parentId);
        if (parentIndex == null) return rows;
        var have = rows.Select(r => r.Id).ToHashSet();
        var output = rows.ToList();
        int insertAt = SubtreeEnd(parentIndex.Value, rows);
        // Skips rows already in the list, and Unique removes repeats within more, so appending the
        // same rows twice changes nothing.
        var fresh = more.Where(r => !have.Contains(r.Id)).ToList();
        output.InsertRange(insertAt, Unique(fresh));
        return output;
    }

    public static IReadOnlyList<ThreadReply> AppendingPage(
        IReadOnlyList<ThreadReply> page, IReadOnlyList<ThreadReply> rows)
    {
        var have = rows.Select(r => r.Id).ToHashSet();
        // Filters the same way as AppendingToBranch, but new rows go at the very end.
        var fresh = Unique(page.Where(r => !have.Contains(r.Id)).ToList());
        var output = new ThreadReply[rows.Count + fresh.Count];
        int i = 0;
        foreach (var r in rows) { output[i] = r; i++; }
        foreach (var r in fresh) { output[i] = r; i++; }
        return output;
    }

    public static IReadOnlyList<ThreadReply> Replacing(ThreadReply reply, IReadOnlyList<ThreadReply> rows)
    {
        var output = new List<ThreadReply>();
        // Order and length are kept. If no row has reply's id, the output equals rows.
        output.AddRange(rows.Select(r => r.Id == reply.Id ? reply : r));
        return output;
    }

    /// <summary>
    /// Counts only loaded direct children by ParentId, not deeper descendants.
    /// </summary>
    public static int ShownChildren(string id, IReadOnlyList<ThreadReply> rows)
        => rows.Count(r => r.ParentId == id);

    public static IReadOnlyList<ThreadReply> Unique(IReadOnlyList<ThreadReply> rows)
    {
        var seen = new HashSet<string>();
        var output = new List<ThreadReply>();
        // HashSet.Add returns false for a repeat, so the first occurrence wins and order is kept.
        output.AddRange(rows.Where(r => seen.Add(r.Id)));
        return output;
    }

    private static int? IndexOf(IReadOnlyList<ThreadReply> rows, string id)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Id == id) return i;
        }
        return null;
    }
}

// The flat thread order read as one closure token after each subtree that
// kept a hidden child. A removed placeholder folds in its subtree's verdict
// first, so a token never hangs beside nothing visible.
public sealed record ThreadTreeItem(ThreadReply Reply, bool More = false, int? Count = null)
{
    /// <summary>
    /// The prefix keeps a token's id distinct from the row id of the same reply.
    /// </summary>
    public string Id => More ? "more:" + Reply.Id : Reply.Id;

    public static IReadOnlyList<ThreadTreeItem> Items(IReadOnlyList<ThreadReply> replies,
        Func<ThreadReply, bool> hasMoreInBranch)
    {
        var output = new List<ThreadTreeItem>();
        void Close(ThreadReply reply)
        {
            if (!hasMoreInBranch(reply)) return;
            // For example, ChildCount 5 with 2 children loaded gives 3. Zero or less gives a null
            // Count.
            int count = reply.ChildCount - ThreadReplyTree.ShownChildren(reply.Id, replies);
            output.Add(new ThreadTreeItem(reply, More: true,
                Count: count > 0 ? count : null));
        }
        // Holds the chain of open ancestors of the current row, deepest last.
        var stackShows = new List<ThreadReply>();
        var placeholders = EmptyPlaceholders(replies, hasMoreInBranch);
        foreach (var reply in replies)
        {
            // A skipped placeholder is never pushed, which loses no token: it is only hidden when
            // hasMoreInBranch is false for it.
            if (placeholders.Contains(reply.Id)) continue;
            // A row at the same or shallower depth closes every open subtree it isn't inside,
            // deepest first, so each token lands after its whole subtree.
            while (stackShows.Count > 0 && reply.Depth <= stackShows[^1].Depth)
            {
                var closed = stackShows[^1];
                stackShows.RemoveAt(stackShows.Count - 1);
                Close(closed);
            }
            output.Add(new ThreadTreeItem(reply));
            stackShows.Add(reply);
        }
        // Closes subtrees still open at the end, innermost first.
        for (int i = stackShows.Count - 1; i >= 0; i--) Close(stackShows[i]);
        return output;
    }

    // The removed rows whose entire subtree is hidden too, seen from below:
    // the flat order is parent-then-children, so a reverse pass decides each
    // row once with its children settled.
    public static HashSet<string> EmptyPlaceholders(IReadOnlyList<ThreadReply> replies,
        Func<ThreadReply, bool> hasMoreInBranch)
    {
        var shows = Enumerable.Repeat(true, replies.Count).ToArray();
        for (int i = replies.Count - 1; i >= 0; i--)
        {
            if (!replies[i].Removed) continue;
            int end = ThreadReplyTree.SubtreeEnd(i, replies);
            bool showsInside = false;
            for (int child = i + 1; child < end; child++)
            {
                if (shows[child]) { showsInside = true; break; }
            }
            // A removed row stays visible if its branch has more or any descendant is visible. For
            // a removed A with one removed child B and no more, B is hidden first and then A.
            shows[i] = hasMoreInBranch(replies[i]) | showsInside;
        }
        var result = new HashSet<string>();
        foreach (var id in replies.Where((_, i) => !shows[i]).Select(r => r.Id)) result.Add(id);
        return result;
    }
}
