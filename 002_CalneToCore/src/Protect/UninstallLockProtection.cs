/*
 * Enums for removal stage, route and note, and for how a handover ended; None is the default route
 * and note.
 */
namespace CalneTo.Core.Protect;

public enum RemovalStage { Checking, Held, Ready, HandingOver, NotInstalled, Removed }

public enum RemovalRoute { None, Installer, Own }

public enum RemovalNote { None, Cancelled, Failed, Busy, Restart }

public enum HandOverEnd { Cancelled, Removed, Busy, ReadAgain }
