/*
 * Decides whether a typed channel may join the YouTube list, and builds the changes that add it,
 * remove it or switch the mode. Add only checks and writes nothing. When it returns a handle, the
 * caller applies Adding(handle) through its own change. When it returns a refusal, Refusal gives
 * the words to show. Shown and FirstShown cut the visible list to its first five names until the
 * person asks for all of them.
 */
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>
/// The YouTube channel list, as the choosing screen asks it the same question
/// twice.
///
/// <para>The card, and the screen the card opens, both read the same document;
/// and the line after a change is computed by the same rule as the line the
/// next time you open the screen. If those two drift, the check could say one
/// thing right now and another after a restart.</para>
///
/// <para>A list cap applies to what the person is <b>adding</b> — never
/// to a list the disk already holds.</para>
/// </summary>
public static class ChannelList
{
    /// <summary>How many names are shown before the list is cut off with a button.</summary>
    public const int FirstShown = 5;

    /// <summary>
    /// Why a channel cannot be added — or <c>null</c> with the name taken from
    /// it. Nothing is written: the caller adds through a change.
    /// </summary>
    public static (string? Handle, ChannelRefusal? Why) Add(string? typed, PolicyDocument policy, bool warrior)
    {
        // A null policy throws. Null typed text is treated as "" and then refused as not a handle.
        ArgumentNullException.ThrowIfNull(policy);
        // The handle that YouTube.Handle parses, not the raw text, is what later checks compare
        // and what gets stored.
        var handle = YouTube.Handle(typed ?? "");
        if (handle is null)
            return (null, ChannelRefusal.NotAHandle);
        // List Contains compares exactly, with case, so only an identical handle counts as already
        // there.
        if (policy.YouTube.Channels.Contains(handle))
            return (null, ChannelRefusal.Already);
        // Checks run in order: not a handle, then already there, then full. The cap only blocks
        // new additions, so a saved list already over the cap stays as it is.
        if (WarriorCaps.RefusalFor(WarriorCaps.ListKind.Channels, policy.YouTube.Channels.Count, warrior) is not null)
            return (null, ChannelRefusal.Full);
        return (handle, null);
    }

    /// <summary>
    /// Any refusal other than NotAHandle or Already shows the "full" words.
    /// </summary>
    public static string Refusal(ChannelRefusal refusal) => refusal switch
    {
        ChannelRefusal.NotAHandle => BrowsingWords.NotAHandle,
        ChannelRefusal.Already    => BrowsingWords.AlreadyThere,
        _                         => BrowsingWords.Full,
    };

    /// <summary>A change that adds a channel at the end, once.</summary>
    public static Action<PolicyDocument> Adding(string handle) => policy =>
    {
        // Checking again inside the change means applying it twice, or after another add of the
        // same handle, still leaves one entry.
        if (!policy.YouTube.Channels.Contains(handle))
            policy.YouTube.Channels.Add(handle);
    };

    /// <summary>A change that takes one back out.</summary>
    public static Action<PolicyDocument> Removing(string handle) => policy =>
        policy.YouTube.Channels.RemoveAll(h => h == handle);

    /// <summary>
    /// Only the mode changes and the names stay, so switching Allow to Block keeps the same list.
    /// </summary>
    public static Action<PolicyDocument> Setting(ChannelMode mode) => policy =>
        policy.YouTube.ChannelMode = mode;

    /// <summary>
    /// True when the choice is an allow list with nothing on it — which ends
    /// YouTube, so the screen must say so before the person leaves.
    /// </summary>
    public static bool AllowEmpty(YouTube youtube) =>
        youtube.ChannelMode == ChannelMode.Allow && youtube.Channels.Count == 0;

    /// <summary>
    /// The names the screen shows, from the front of the disk's order.
    /// </summary>
    public static IReadOnlyList<string> Shown(IReadOnlyList<string> channels, bool all)
    {
        // With 7 channels and all false, a new list of the first 5 is returned. With 5 or fewer,
        // or with all true, the same list object comes back.
        return !all && channels.Count > FirstShown
            ? ((IReadOnlyList<string>)channels.Take(FirstShown).ToList())
            : channels;
    }

    /// <summary>Whether there is anything left for the "all" button to reveal.</summary>
    public static bool OffersShowAll(int count, bool all) => !all && count > FirstShown;

    /// <summary>
    /// Whether the list can be changed now: there is one, nothing is being
    /// saved, and the service carries it.
    /// </summary>
    public static bool CanChange(YouTube youtube, bool busy, bool carried) => youtube != null && !busy && carried;

    /// <summary>The three settings the picker offers, in the order it lists them.</summary>
    public static IReadOnlyList<ChannelMode> Modes { get; } = new[]
    {
        ChannelMode.Off, ChannelMode.Allow, ChannelMode.Block,
    };
}
