namespace CalneTo.Core.Journey.Friends;

/// <summary>One planned move of the stone.</summary>
public sealed record PlannedMotion(Motion Motion, FriendsRead? Read, int MyDay, FriendSeen Seen);

/// <summary>What the server said about a spark that was sent.</summary>
public sealed record SparkResult(string Id, SparkSent Sent);
