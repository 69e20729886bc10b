/*
 * Labels for the browser-extension page: what the member is asked to do, the status line shown,
 * and the actions its buttons take.
 */
namespace CalneTo.Core.Extension;

public enum DoorAsk
{
    Add,
    Connect,
    NotAnswering,
    SwitchedOff,
    AllowPermission,
    SiteAccess,
}

public enum ExtensionLine
{
    Checking,
    NotConnected,
    AddAndConnect,
    Quiet,
    SwitchedOff,
    AllowPermission,
    SiteAccess,
    KeptOut,
    Paused,
    PrivateWindows,
    Connected,
    OlderCalneTo,
    TwoCopies,
    Shadowed,
    ReopenToFinish,
    SettingsPending,
}

public enum ExtensionAction { AddFromStore, Connect, OpenExtensions, Reopen }
