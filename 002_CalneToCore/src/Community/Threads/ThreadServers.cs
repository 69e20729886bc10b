/*
 * Labels for reading and changing threads: whether a reply can be made, how a list or a single
 * thread ended, whether the member's own post is a thread or a reply, where a route leads, and
 * every refusal reason. A list can end Empty, where a single thread can end Gone.
 */
namespace CalneTo.Core.Community.Threads;

/// <summary>Why a reply might not be — said the same way at every place one is decided.</summary>
public enum ReplyStateKind { Open, Locked, Closed, Waiting }

/// <summary>How a screen of threads ended.</summary>
public enum ThreadsPhase { Loading, Ready, Empty, Failed, Off }

/// <summary>How one thread ended.</summary>
public enum ThreadPhase { Loading, Ready, Failed, Gone, Off }

/// <summary>Whether one of the member's own posts is a thread or a reply.</summary>
public enum ThreadMineKind { Thread, Reply }
