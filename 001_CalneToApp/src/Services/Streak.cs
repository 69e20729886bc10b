/*
 * The account's running streak as the app counts it: the moment it started, and how many whole
 * days have passed since.
 */
using System;
using CalneTo.Core.Streak;

namespace CalneTo.App.Services;

/// <summary>A running streak that began at Start.</summary>
public sealed record Streak(DateTimeOffset Start)
{
    /// <summary>Whole days from Start to now; never below zero.</summary>
    public int Days(DateTimeOffset now) => StreakMath.Days((now - Start).Ticks / TimeSpan.TicksPerMillisecond);
}
