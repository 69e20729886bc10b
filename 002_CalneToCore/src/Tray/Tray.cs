/*
 * Tray enums: the door offered, the tray state, and its tone.
 */
namespace CalneTo.Core.Tray;

public enum TrayDoor { None, Fix, TurnOn, OpenCalneToInstead }

public enum TrayState { Loading, SettingUp, OnGuard, NeedsFix, Off, Unreachable }

public enum TrayTone { Good, Problem, Quiet }
