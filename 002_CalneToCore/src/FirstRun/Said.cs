namespace CalneTo.Core.FirstRun;

/// <summary>A line of words, when it is said and, if set, until when it holds.</summary>
public sealed record Said(string Text, double At, double? Until = null);
