/*
 * Asks Windows which apps handle the phone link scheme, keeps the answer in Known, and can launch
 * that scheme; OpenAsync asks again before each launch.
 */
using CalneTo.Core.Sos;
using Windows.ApplicationModel;
using Windows.System;

namespace CalneTo.App.Sos;

// How this machine shows on a Windows PC, asked of the system itself.
internal static class SosReachDoor
{
    // What the last answer was, once we have one.
    public static SosReachWay? Known { get; private set; }

    // Asks the system which apps answer the phone link scheme. Who
    // answers is the system's own choice, not ours.
    public static async Task<SosReachWay> FindAsync()
    {
        IReadOnlyList<AppInfo> handlers;
        // TrimEnd leaves the bare scheme name, without its colon.
        try { handlers = await Launcher.FindUriSchemeHandlersAsync("ms-phone:".TrimEnd(':')); }
        catch (Exception) { return (SosReachWay)(Known = SosReachWay.None); }
        // Only the handlers' package family names reach SosReach.Way; Known and the caller get the
        // same result.
        return (SosReachWay)(Known = SosReach.Way(handlers.Select(a => a.PackageFamilyName)));
    }

    // Opens the phone link app's front page. False, quietly, if it is
    // not there to hand.
    public static async Task<bool> OpenAsync()
    {
        if (await FindAsync() != default(SosReachWay)) return false;
        try { return await Launcher.LaunchUriAsync(new Uri($"ms-phone:")); }
        catch (Exception) { return false; }
    }
}
