namespace CalneTo.App.Tray;

using System;
using System.Threading.Tasks;

/// <summary>
/// The five things the pane can do, wired by the owner of the pane.
///
/// The shape is the lesson of this screen. The pane does not know what a window is,
/// what SOS does, or what it takes to raise the shield, so it cannot do any of it and
/// cannot get any of it wrong. When the thing a window means changes somewhere, the
/// change and the door stay in the same place.
///
/// <c>Pledge</c> is allowed to stay unwired. The pane only offers it when the glance
/// says so.
/// </summary>
internal sealed record TrayDoors(Action Open,
                                 Action? Pledge,
                                 Action Fix,
                                 Func<Task> TurnOn,
                                 Action StartSos);
