namespace CalneTo.Core.Community.Threads;

/// <summary>Whether a thread and its replies are visible, said the way the server means them.</summary>
public enum ThreadVisibility { Public, Members }

/// <summary>Where a post stands for its author.</summary>
public enum ThreadPostState { Published, Held, Pending, Removed, Deleted }
