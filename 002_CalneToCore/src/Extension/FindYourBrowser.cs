/*
 * Labels for finding a browser: the named browsers, step marks, and the note under the options.
 */
namespace CalneTo.Core.Extension;

public enum LockedBrowser { Chrome, Edge, Brave, Firefox }

public enum DoorStepMark { Later, Current, Done }

/// <summary>The row under the options.</summary>
public enum OtherBrowsersNote { Closed, TorOnly, Unknown }
