namespace CalneTo.Core.Challenges;

/// <summary>Which out-rows the screen shows.</summary>
public enum ResultsFilter { All, Held, Made }

/// <summary>The route's tab on the iPhone.</summary>
public enum LeadKind { Challenge, Results, Longest, Create, Join }

/// <summary>The destinations one push can carry — what a tap arrives at.</summary>
public enum TargetKind { Challenge, Results, Longest, Create, Join }
