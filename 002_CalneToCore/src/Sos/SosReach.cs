namespace CalneTo.Core.Sos;

/// <summary>
/// The shortest way back to the computer once a sit has locked them out.
/// </summary>
/// <remarks>
/// The way is Phone Link: Microsoft's app for reaching your own phone from
/// the computer. Windows registers for the address "ms-phone:" only when the
/// app that owns it is installed, so the association is read from what
/// Windows says about the address.
/// </remarks>
public static class SosReach
{
    /// <summary>
    /// The address Windows resolves to whichever app owns it.
    /// </summary>
    public const string PhoneLinkUri = "ms-phone:";

    /// <summary>
    /// Phone Link's package family name, the exact case the association is
    /// filed under.
    /// </summary>
    public static string PhoneLinkFamily => "Microsoft.YourPhone_8wekyb3d8bbwe";

    /// <summary>
    /// Which way is on offer, from what Windows says about the address:
    /// Phone Link when it owns it, and the phone itself when it does not.
    /// </summary>
    public static SosReachWay Way(IEnumerable<string>? handlers) =>
        handlers != null && handlers.Any(h =>
            string.Equals(h, PhoneLinkFamily, StringComparison.OrdinalIgnoreCase))
            ? SosReachWay.PhoneLink : SosReachWay.Phone;

    /// <summary>
    /// The small line under the Begin button: what starting the sit will do,
    /// said before it rather than in the notice after.
    /// </summary>
    public static string StartNote(bool canLock, SosReachWay? way) =>
        !canLock ? SosWords.Unlocked :
        way == SosReachWay.Phone ? SosWords.AllowedPhone :
        SosWords.Allowed;
}
