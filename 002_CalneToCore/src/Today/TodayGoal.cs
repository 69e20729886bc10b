namespace CalneTo.Core.Today;

/// <summary>A goal shown on the Today card.</summary>
public sealed record TodayGoal(string Name, int Have, int Price);
