/*
 * Labels for following and blocking: the lists, the changes, a follow button's state, the question
 * asked before a change, and why a change was refused.
 */
namespace CalneTo.Core.Community.People;

public enum SocialList { Followers, Following, Blocked }

public enum SocialChange { Follow, Unfollow, RemoveFollower, Block, Unblock }

public enum FollowState { Follow, FollowBack, Following, Friends }

/// <summary>The question asked before a relationship changes.</summary>
public enum PersonAsk { Unfollow, UnfollowFriends, Remove, Block, Unblock }

/// <summary>Why a relationship could not be changed, said by what the member can do about it.</summary>
public enum SocialRefusal
{
    SignIn,
    Unavailable,
    NotFollowable,
    NotBlockable,
    FollowingLimit,
    TooMany,
    Gone,
    Offline,
    Failed,
}
