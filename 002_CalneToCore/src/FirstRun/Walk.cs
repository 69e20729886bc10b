/*
 * Describes one step of the dot along a rail, with an eased position from From to To and an arch
 * above it, both over the same StepMs span.
 */
using System;

namespace CalneTo.Core.FirstRun;

/// <summary>A step the dot takes along one rail: where it stood until the step, where it stands from it, the moment the step falls, the distance at which the step's lift is at its full height, and that full height.</summary>
public sealed record Walk(double From, double To, double At, double Reach, double Arc = Walk.DefaultArc)
{
	/// <summary>None of the step before its moment and all of it after, eased in and out across its duration.</summary>
	public double Along(double t) => Curve.InOut[Time.Span(t, At, At + StepMs)];
	public double Place(double t) => Time.Lerp(From, To, Along(t));
	/// <summary>How far the dot lifts during the step: an arch up and back down, at full height when the step covers the reach or more and lower for shorter steps; nothing when there is no reach or no step.</summary>
	public double Lift(double t)
	{
		if (Reach <= 0 || From == To) return 0;
		var s = Time.Span(t, At, At + StepMs);
		// The arch scales with the step's share of Reach, capped at 1. With Reach 100, a 50-long
		// step peaks at -16 × 0.5 = -8 midway, and any step of 100 or more peaks at -16.
		return -Arc * Math.Min(Math.Abs(To - From) / Reach, 1) * Math.Sin(Math.PI * s);
	}

	public const double StepAfter = 60;
	/// <summary>How long the step runs once its moment comes.</summary>
	public const double StepMs = 480;
	/// <summary>How high the dot lifts on a full step.</summary>
	public const double DefaultArc = 16;
}
