namespace CalneTo.Core.Journey.Friends;

/// <summary>ストーンに出す連れの面。あふれた分は数字で言う。</summary>
public sealed record StoneFriends(int Day, IReadOnlyList<TrailFriend> Shown, int More)
{
    /// <summary>その日に連れている友達の数。</summary>
    public int All => Shown.Count + More;
}

/// <summary>ゲート下の 1 人。</summary>
public sealed record EdgeFriend(TrailFriend Friend, int Day, int More);

/// <summary>道に出ている連れ。名前は出さない。</summary>
public sealed record Crew(IReadOnlyList<TrailFriend> Faces, int Walking);
