/*
 * Friends launch states, the results of sending a spark, and IFriendsKeep, a contract for getting
 * and setting string values by string key.
 */
namespace CalneTo.Core.Journey.Friends;

/// <summary>The four soft-launch facts; only On ever connects (§14.6.5).</summary>
public enum FriendsKind { Off, Unknown, Guest, On }

public enum SparkSent { Sent, Already, NoneLeft, NotFriend, Failed }

public interface IFriendsKeep
{
    string Get(string key);
    void Set(string key, string value);
}
