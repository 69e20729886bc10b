/*
 * Labels for the help page's guide actions, button styles and cover actions.
 */
namespace CalneTo.Core.Extension;

public enum DoorGuideAction { OpenStore, OpenPage, OpenExtensions }

public enum DoorGuideButtonKind { Primary, Secondary, Link }

public enum DoorCoverAction { Fix, WayIn, Help }
