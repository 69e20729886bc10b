/*
 * Lists what a slip may be put down to, giving each member a camel-case JSON name.
 */
namespace CalneTo.Core.Journey;

public enum SlipTrigger
{
    /// <summary>
    /// These names apply only through a string enum converter, which this enum does not attach;
    /// without one, System.Text.Json writes the number.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("bored")] Bored,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("stressed")] Stressed,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("lonely")] Lonely,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("lateNight")] LateNight,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("scrolling")] Scrolling,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("noSleep")] NoSleep,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("alcohol")] Alcohol,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("other")] Other,
}
