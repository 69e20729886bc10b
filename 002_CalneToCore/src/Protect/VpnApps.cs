/*
 * Handles the switch that cuts VPN apps off the internet: its wording, finding VPN apps on this
 * PC, and two rules that act on a proposed policy. HoldBack strips a switch-on from a proposal
 * while Held is true, and RejectsProposal turns one down while a VPN is connected. Both look only
 * at the off-to-on change between the current and the proposed policy. Found builds the list that
 * AskLine names, and Spec gives the protection rows the same switch as a reader and two setters.
 */
using CalneTo.Core.Guard;
using CalneTo.Core.Languages;
using CalneTo.Core.Policy;

namespace CalneTo.Core.Protect;

/// <summary>One VPN app found on a PC.</summary>
/// <param name="Name">The name the app is known by.</param>
public sealed record FoundVpn(string Name);

/// <summary>One row of the machine's own uninstall list.</summary>
/// <param name="DisplayName">The name the entry carries.</param>
/// <param name="Publisher">The publisher behind it, when there is one.</param>
public sealed record InstalledEntry(string? DisplayName, string? Publisher);

/// <summary>
/// VPN apps, held while the Uninstall lock holds.
///
/// <para>Shape: <c>p.Workarounds.VpnApps</c>.</para>
/// </summary>
public static class VpnApps
{
    /// <summary>Turning this on is refused while a VPN is connected.</summary>
    public const bool RefuseWhileConnected = true;

    /// <summary>Whether the lock is holding.</summary>
    public static bool Held => true;

    /// <summary>Whether <paramref name="policy"/> has VPN apps blocked and that is not held.</summary>
    public static bool Enforced(PolicyDocument? policy) =>
        policy?.Workarounds.VpnApps == true && !Held;

    /// <summary>
    /// Takes back a proposal to turn VPN apps on while it is held. Only the switch-on is
    /// held back; <c>true</c> when it was.
    /// </summary>
    public static bool HoldBack(PolicyDocument current, PolicyDocument proposed)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(proposed);
        // Returns false without touching proposed when the switch is already on in current or the
        // proposal leaves it off; only the off-to-on case is changed, and that change is made in
        // place on proposed.
        if (!Held || current.Workarounds.VpnApps || !proposed.Workarounds.VpnApps)
            return false;
        proposed.Workarounds.VpnApps = false;
        return true;
    }

    /// <summary>
    /// Title and the other texts go through Lang on each read, but Spec takes Title once, when the
    /// class is first initialized, and keeps that string.
    /// </summary>
    public static string Title => Lang.T("VPN apps");
    public static string OnLine => Lang.T("No internet for them");
    public static string OffLine => Lang.T("VPN apps lose the internet");
    /// <summary>The row's subject for the page that carries it, as one statement.</summary>
    public static string PageLine => Lang.T("VPN apps get no internet while this is on.");
    public static string Footnote => Lang.T("Work VPNs keep working.");

    public static string OnThisPc => Lang.T("On this PC");
    public static string Reading => Lang.T("Looking for VPN apps on this PC…");
    public static string NoneFound => Lang.T("No VPN apps on this PC");
    public static string NoInternet => Lang.T("No internet");
    public static string WouldLose => Lang.T("Loses the internet when this is on");
    public static string ConnectedNow => Lang.T("Connected now");

    public static string AskTitle => Lang.T("Turn on VPN apps?");
    /// <summary>The question's line when no VPN app is on this PC.</summary>
    public static string AskNoneLine => Lang.T(
        "No VPN apps on this PC. Any you add won’t connect. Work VPNs keep working.");
    /// <summary>The kill switch warning.</summary>
    public static string KillSwitchLine => Lang.T(
        "If a VPN app is set to block the internet when it isn’t connected, turn that off first, or this PC may have no internet.");
    /// <summary>The warning for a VPN that is connected when this is turned on.</summary>
    public static string ConnectedWarning => Lang.T(
        "If a VPN is connected when you turn this on, disconnect it, or this PC may have no internet until you do.");
    public static string NotNow => Lang.T("Not now");
    public static string TurnOn => Lang.T("Turn on");
    public static string Ok => Lang.T("OK");

    /// <summary>No extra warning is asked for here.</summary>
    public static string? AskWarning => null;

    /// <summary>The row's line for the state <paramref name="p"/> holds.</summary>
    public static string RowLine(PolicyDocument? p) =>
        p?.Workarounds.VpnApps == true ? OnLine : OffLine;

    /// <summary>The question's line, naming the VPN apps found on this PC.</summary>
    public static string AskLine(IReadOnlyList<FoundVpn> found)
    {
        ArgumentNullException.ThrowIfNull(found);
        // An empty list gets AskNoneLine; otherwise the names go to OtherBrowsers.Names in the
        // order Found returned them.
        return found.Count == 0
            ? AskNoneLine
            : Lang.F(
                "VPN apps won’t connect while this is on: {0} on this PC, and any other you add. Work VPNs keep working.",
                OtherBrowsers.Names([.. found.Select(f => f.Name)]));
    }

    public static IReadOnlyList<FoundVpn> Found(
        IEnumerable<InstalledEntry> installed, string? connected = null)
    {
        ArgumentNullException.ThrowIfNull(installed);
        // Several entries under one name read as one.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries that VpnIdentity.Installed does not name give null and are skipped, and the name
        // added is the one it returns.
        foreach (var (name, publisher) in installed)
            if (VpnIdentity.Installed(name, publisher) is { } found)
                names.Add(found);
        // The connected one counts too.
        if (connected is not null)
            names.Add(connected);
        return names.Select(n => new FoundVpn(n)).ToList();
    }

    /// <summary>The refusal as the reader words it: who is connected, and the way out.</summary>
    public static string RefusedTitle(string connected) =>
        Lang.F("Disconnect {0} first", connected);
    /// <summary>
    /// The connected name fills both {0} slots.
    /// </summary>
    public static string RefusedLine(string connected) => Lang.F(
        "{0} is connected. Disconnect it in {0}, then turn this on.", connected);

    /// <summary>Whether something is connected, which is what the refusal turns on.</summary>
    public static bool Refused(string? connected) => connected is not null;

    /// <summary>Whether a proposal is refused: it turns this on while a VPN is connected.</summary>
    public static bool RejectsProposal(
        PolicyDocument current, PolicyDocument proposed, string? connected)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(proposed);
        // Turning the switch off, or keeping it on, is never refused here, even with a VPN
        // connected.
        return !current.Workarounds.VpnApps && proposed.Workarounds.VpnApps && Refused(connected);
    }

    /// <summary>The switch as the protection rows read and write it.</summary>
    public static PowerSpec Spec { get; } = new PowerSpec(
        Title,
        PolicyField.VpnApps,
        p => p.Workarounds.VpnApps,
        p => p.Workarounds.VpnApps = true,
        p => p.Workarounds.VpnApps = false,
        null);
}
