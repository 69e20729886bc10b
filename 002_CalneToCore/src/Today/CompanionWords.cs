namespace CalneTo.Core.Today;

using CalneTo.Core.Languages;

/// <summary>
/// The companion's own words and the timings that go with them.
/// </summary>
public static class CompanionWords
{
    /// <summary>
    /// The line he says when woken.
    /// </summary>
    public static string Woken => Lang.T("Mm? Still on guard…");

    /// <summary>
    /// How long a bubble stays up.
    /// </summary>
    public static readonly TimeSpan BubbleFor = TimeSpan.FromSeconds(4);

    /// <summary>
    /// How long the giant has to stay pressed before a press becomes the dress picker.
    /// </summary>
    public static readonly TimeSpan HoldToDress = TimeSpan.FromSeconds(0.45);
}
