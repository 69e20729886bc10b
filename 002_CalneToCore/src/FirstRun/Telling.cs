/*
 * Gives Kip a short upward breath just before each line after the first. It reads only the lines'
 * start times, which Sentences provides.
 */
using System;
using System.Collections.Generic;

namespace CalneTo.Core.FirstRun;

/// <summary>A telling's lines and how far Kip lifts as one line hands over to the next:
/// a short breath up and back down, starting a little before each new line is said.</summary>
public sealed class Telling(IReadOnlyList<Said> said)
{
	/// <summary>The lines, in the order they are said.</summary>
	public IReadOnlyList<Said> Said { get; } = said;

	/// <summary>How long before a new line is said the breath starts.</summary>
	public const double BreathLead = SayTimes.LeaveMs;

	/// <summary>How long a breath lasts.</summary>
	public const double BreathMs = 240;

	/// <summary>How far Kip lifts at the top of a breath.</summary>
	public const double Breath = 3.5;

	/// <summary>How far Kip has lifted at a moment: up and back down over each breath
	/// before a line past the first, and nothing otherwise.</summary>
	public double Lift(double t)
	{
		for (var i = 1; i < Said.Count; i++)
		{
			// The breath starts 200ms before the line and runs 240ms. For a line at 1580, it runs
			// from 1380 to 1620 and peaks at -3.5 at 1500. If breaths overlap, the earliest line's
			// breath wins.
			var first = Said[i].At - BreathLead;
			if (t >= first && t < first + BreathMs)
			{
				return -Breath * Math.Sin(Math.PI * (t - first) / BreathMs);
			}
		}
		return 0;
	}
}
