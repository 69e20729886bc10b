/*
 * Labels for how quickly first-run words are meant to be read, and the help beats.
 */
namespace CalneTo.Core.FirstRun;

/// <summary>How quickly the words are meant to be taken in.</summary>
public enum SayPace { Read, Skim, Glance }

public enum HelpBeat { Block, Grow }
