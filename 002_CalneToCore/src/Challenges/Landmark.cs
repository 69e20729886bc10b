namespace CalneTo.Core.Challenges;

/// <summary>A pick on a Challenge's first day.</summary>
public enum Landmark { Week, Half, LastWeek }
