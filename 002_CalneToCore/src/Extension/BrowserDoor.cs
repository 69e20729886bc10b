/*
 * Decides the Door for one locked browser from what the extension has said and what the browser
 * holds: open while CalneTo is not required, protecting or kept out by the browser's own settings;
 * settling while a just-started browser is given time to connect; otherwise shut with the one thing
 * to ask of the person. Name and FromName carry the ask on the wire as its camel-case name.
 */
using System.Text.Json;

namespace CalneTo.Core.Extension;

/// <summary>The Door of a locked browser: whether it stands open, settles or is shut, and what it asks.</summary>
public static class BrowserDoor
{
    /// <summary>How long a browser that has just started is given for CalneTo to speak up.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(20);

    /// <summary>How long a browser already running when the watch began is given, since its copy has to find this PC again.</summary>
    public static readonly TimeSpan SettleRunning = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The Door for one browser. Not required, or kept out by the browser's own settings while
    /// nothing talks: open. A live, protecting beat: open, unless it has no site access while the
    /// adult blocker is on. Otherwise, within the settling time from <paramref name="since"/>:
    /// settling. After it: shut, asking for what is missing, in the order the extension rows use.
    /// </summary>
    public static DoorState Decide(bool requireCalneTo, bool adultOn, DateTimeOffset since,
        IReadOnlyList<Beat> beats, IReadOnlyList<CalneToCopy>? copies, bool keptOut,
        DateTimeOffset now, bool recentProcess)
    {
        if (!requireCalneTo) return DoorState.Open;

        // A live beat is one NativeMessage does not count as silent and that has not said bye.
        var live = beats.Where(b => !NativeMessage.IsSilent(b, now) && b.ClosedAt is null).ToList();
        if (live.Any(b => b.Protecting))
            return adultOn && live.All(b => b.SiteAccess == false) ? DoorState.Shut(DoorAsk.SiteAccess) : DoorState.Open;
        if (live.Count > 0) return DoorState.Shut(DoorAsk.SwitchedOff);
        if (keptOut) return DoorState.Open;

        var settled = since + (recentProcess ? SettleRunning : Settle);
        if (now < settled) return DoorState.Settling(settled);

        if (copies is { Count: 0 }) return DoorState.Shut(DoorAsk.Add);
        if (copies is { Count: > 0 } && !copies.Any(c => c.Enabled))
            return DoorState.Shut(copies.Any(c => c.PausedForPermissions) ? DoorAsk.AllowPermission : DoorAsk.SwitchedOff);
        // Heard once and silent now, or installed and never heard.
        return DoorState.Shut(beats.Count > 0 ? DoorAsk.NotAnswering : DoorAsk.Connect);
    }

    /// <summary>The ask's wire name: its member name in camel case ("notAnswering").</summary>
    public static string Name(DoorAsk ask) => JsonNamingPolicy.CamelCase.ConvertName(ask.ToString());

    /// <summary>The ask a wire name stands for, or null for none or one not known.</summary>
    public static DoorAsk? FromName(string? name) =>
        Enum.GetValues<DoorAsk>().Where(a => Name(a) == name).Select(a => (DoorAsk?)a).FirstOrDefault();
}
