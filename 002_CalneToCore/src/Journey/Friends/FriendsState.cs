/*
 * The results of sending a spark, and IFriendsKeep, a contract for getting
 * and setting string values by string key.
 */
namespace CalneTo.Core.Journey.Friends;

public enum SparkSent { Sent, Already, NoneLeft, NotFriend, Failed }

public interface IFriendsKeep
{
    string Get(string key);
    void Set(string key, string value);
}
