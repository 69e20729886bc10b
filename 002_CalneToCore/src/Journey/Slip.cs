/*
 * Holds when a slip happened and which of three reductions a slip may bring, with camel-case JSON
 * names for the timing.
 */
namespace CalneTo.Core.Journey;

/// <summary>Today's In the past carries the moment when it happened.</summary>
public enum SlipWhen
{
    /// <summary>
    /// Each JSON name differs from its member only in case. Edit the attribute, not the member, to
    /// change the wire text; the JSON name applies only through a string enum converter.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("justNow")] JustNow,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("earlierToday")] EarlierToday,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("yesterday")] Yesterday,
}

/// <summary>
/// Reduction, added after the shipped shape. The three slots line up with SlipWriting.HELPS
/// on Android, and every reduction is last-value-wins. The server's closed enum also holds learned
/// and relapse-prevention as a transition kept; reducing does not return blocking, which still lives
/// in the policy authority and the separate recovery stage, so this fix never writes those rows.
/// </summary>
public enum SlipFix { Sleep, ShortVideos, AutoSos }
